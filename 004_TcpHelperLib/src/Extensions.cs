using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TcpHelperLib
{
    public static class Extensions
    {
        public static string ToStr(this List<byte> bytes) => Encoding.UTF8.GetString(bytes.ToArray());

        public static T V<T>(this JObject obj, string name) => obj.Value<T>(name);
    }
}
