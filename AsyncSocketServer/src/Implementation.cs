/*
 * Formats the reply text for a remote Foo call from its three arguments.
 */
using TestObjectLib;

namespace AsyncSocketServer
{
  static class Implementation
  {
    public static string Foo(string s, double d, Test test)
    {
      return $"\"Foo()\": Echo from Server: {s} {d}, {test.Str} {test.Num}";
    }
  }
}
