using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler only needs it to exist.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace JalsaNex.Tests
{
    /// <summary>Folders of the tests' own, in the temp folder.</summary>
    static class Temp
    {
        /// <summary>Before any test: the launcher's per-user data goes to a temp home, not the real one.</summary>
        [ModuleInitializer]
        internal static void KeepUserDataAway()
        {
            string home = Folder();
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        }

        public static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "jalsanex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A game folder: igi2.exe and whatever files are given, as name and text.</summary>
        public static string Game(params string[] files)
        {
            string game = Folder();
            File.WriteAllText(Path.Combine(game, "igi2.exe"), "");
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                string path = Path.Combine(game, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            return game;
        }

        public static string Read(string game, string name)
        {
            return File.ReadAllText(Path.Combine(game, name));
        }
    }
}
