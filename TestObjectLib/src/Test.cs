using System;

namespace TestObjectLib
{
    /// <summary>
    /// Plain holder; a new instance has Num 0 and Str null.
    /// </summary>
    public class Test
    {
        // Number property
        public int Num { get; set; }

        // String property
        public string Str { get; set; }

        // Test Class constructor
        public Test() { }
    }
}
