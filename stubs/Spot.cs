// Stand-in for Microsoft.SPOT (.NET Micro Framework core): Debug and ResourceUtility,
// and the stand-in board's settings, read from environment variables (NETMF_*).
using System;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text) { Console.WriteLine(text); }

        public static void GC(bool force) { if (force) System.GC.Collect(); }
    }

    public static class ResourceUtility
    {
        public static object GetObject(ResourceManager manager, Enum id) { return manager.GetObject(id.ToString()); }
    }

    internal static class Settings
    {
        public static string Get(string name) { return Environment.GetEnvironmentVariable(name); }
    }
}
