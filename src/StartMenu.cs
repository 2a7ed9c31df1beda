/*
 * Puts a launcher shortcut in a Start menu folder through the shell's link object. Ensure creates
 * that object and uses it both as IShellLinkW and as IPersistFile. When a link file is already
 * there, it is loaded and its target compared with exe; a match ends the call without writing.
 * Otherwise the target and working folder are set and the link is saved over the file. The COM
 * object is released on every way out.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace JalsaNex
{
    /// <summary>
    /// The launcher's shortcut in the user's Start menu, written through the shell's own link
    /// object.
    /// </summary>
    public static class StartMenu
    {
        const string Name = "IGI 2 JalsaNex.lnk";

        /// <summary>
        /// The shell's link class; "new ShellLink()" creates that COM object.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        // The slots up to SetPath, in the shell's order; only GetPath, SetWorkingDirectory and
        // SetPath are called.
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, int flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int show);
            void SetShowCmd(int show);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr window, int flags);
            /// <summary>
            /// COM calls go by slot position, so reordering or dropping any method above would send
            /// SetPath to another slot. Slots after it can be left off, since none are called.
            /// </summary>
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>The user's Start menu Programs folder.</summary>
        public static string Folder
        {
            // The Programs folder of the current user's Start menu.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); }
        }

        /// <summary>
        /// Makes the shortcut to exe in the folder, or points it there again; false when it
        /// already leads to exe.
        /// </summary>
        public static bool Ensure(string folder, string exe)
        {
            string path = Path.Combine(folder, Name);
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try
            {
                IPersistFile file = (IPersistFile)link;
                if (File.Exists(path))
                {
                    // Mode 0 opens the link for reading only. Loading it is what lets GetPath
                    // return its current target.
                    file.Load(path, 0);
                    // 260 characters is the classic Windows path limit; a longer target would come
                    // back cut short.
                    StringBuilder target = new StringBuilder(260);
                    link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
                    // Windows paths ignore case, so a target differing only in case counts as the
                    // same, and nothing is saved.
                    if (string.Equals(target.ToString(), exe, StringComparison.OrdinalIgnoreCase)) return false;
                }
                link.SetPath(exe);
                link.SetWorkingDirectory(Path.GetDirectoryName(exe));
                // Passing true makes this path the link's current file. Save writes over any older
                // link with the same name.
                file.Save(path, true);
                return true;
            }
            finally
            {
                // Runs on the early return and when Load or Save throws.
                Marshal.ReleaseComObject(link);
            }
        }
    }
}
