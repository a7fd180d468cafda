// Stand-in for BepInEx's Paths (the loader's folders); a plain stand-in, not the real loader. The root is set by the host or tests.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;

        public static string BepInExRootPath
        {
            get => _root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => _root = value;
        }

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
