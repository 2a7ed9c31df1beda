using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JalsaNex
{
    // Starting the dedicated server, finding it again and stopping it. The launcher asks the game to close through its
    // windows' message queue.

public static class ServerProcess
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcess(string application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string directory, ref STARTUPINFO startup, out PROCESS_INFORMATION information);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    static extern bool EnumDesktopWindows(IntPtr desktop, EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenDesktop(string name, int flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    static extern bool CloseDesktop(IntPtr desktop);

    [DllImport("user32.dll")]
    static extern int GetWindowThreadProcessId(IntPtr window, out int process);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);

    const int STARTF_USESHOWWINDOW = 1;
    /// <summary>
    /// Shown, minimised to the taskbar and without taking the focus.
    /// </summary>
    const short SW_SHOWMINNOACTIVE = 7;          // Shown, minimised to the taskbar and without taking the focus.
    const uint WM_CLOSE = 0x0010;

    // The desktop the server is started on and its windows are looked for on; null for the current one.
    public static string Desktop;

    const uint DESKTOP_READOBJECTS = 0x0001;
    const uint DESKTOP_ENUMERATE = 0x0040;

    delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    // CreateProcess, not Process.Start: Start gives no way to keep the window from taking the focus when it appears.
    public static Process Start(string folder, string arguments)
    {
        string executable = Path.Combine(folder, Game.ExeName);
        STARTUPINFO startup = new STARTUPINFO();
        // cb must hold the marshalled size of the structure or CreateProcess rejects it.
        startup.cb = Marshal.SizeOf(typeof(STARTUPINFO));
        startup.lpDesktop = Desktop;
        startup.dwFlags = STARTF_USESHOWWINDOW;
        startup.wShowWindow = SW_SHOWMINNOACTIVE;

        PROCESS_INFORMATION information;
        // CreateProcess may write into the command line buffer, so it is passed as a StringBuilder
        // rather than a string. The executable path is quoted so that a folder with spaces stays
        // one argument.
        StringBuilder commandLine = new StringBuilder("\"" + executable + "\" " + arguments);
        if (!CreateProcess(executable, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, folder, ref startup, out information))
            throw new Win32Exception();
        // The handles from CreateProcess are closed in every case; the returned Process object
        // opens its own by id.
        try
        {
            return Process.GetProcessById(information.dwProcessId);
        }
        finally
        {
            CloseHandle(information.hThread);
            CloseHandle(information.hProcess);
        }
    }

    // Asks the game to shut down and waits for it.
    public static bool Stop(Process process, int waitMs)
    {
        try
        {
            if (process.HasExited)
                return true;
            // Every window of the game is asked to close.
            foreach (IntPtr window in Windows(process))
                PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            // A WM_CLOSE is only a request; waitMs bounds how long the game gets to act on it
            // before it is killed.
            if (process.WaitForExit(waitMs))
                return true;

            // Not closed in time, so it is ended by force.
            process.Kill();
            process.WaitForExit(5000);
            // false tells the caller the game did not close on its own, even though it has been
            // ended.
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (Win32Exception)
        {
            return true;
        }
    }

    public static List<IntPtr> Windows(Process process)
    {
        List<IntPtr> found = new List<IntPtr>();
        int id = process.Id;
        // Windows are matched by owning process id, so every top-level window of the game is
        // collected, hidden ones included.
        EnumWindowsProc callback = delegate(IntPtr window, IntPtr unused)
        {
            int owner;
            GetWindowThreadProcessId(window, out owner);
            if (owner == id)
                found.Add(window);
            return true;
        };
        if (Desktop == null)
            EnumWindows(callback, IntPtr.Zero);
        else
        {
            // With a named desktop, windows are enumerated there; a desktop that cannot be opened
            // yields an empty list.
            IntPtr desktop = OpenDesktop(Desktop, 0, false, DESKTOP_READOBJECTS | DESKTOP_ENUMERATE);
            if (desktop != IntPtr.Zero)
            {
                EnumDesktopWindows(desktop, callback, IntPtr.Zero);
                CloseDesktop(desktop);
            }
        }
        // Keeps the delegate alive until enumeration has returned, so the collector cannot free it
        // while native code still calls it.
        GC.KeepAlive(callback);
        return found;
    }

    public static void Remember(string folder, Process process)
    {
        string file = PidFile(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The note holds the id and the UTC start time in ticks, separated by a space, so that a
        // reused id can be told apart. An example note is "4120 638400000000000000".
        File.WriteAllText(file, process.Id.ToString(CultureInfo.InvariantCulture) + " " + process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
    }

    public static void Forget(string folder)
    {
        // A note that cannot be deleted is left in place; Find rejects it once the process is
        // gone.
        try { File.Delete(PidFile(folder)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // The server keeps running after the launcher closes, so the next start has to find it by itself, from the launcher's own
    // note. A note is only believed while its process is exactly the one it was made for, because process ids are reused.
    public static Process Find(string folder)
    {
        string file = folder == null ? null : PidFile(folder);
        if (file == null || !File.Exists(file))
            return null;
        try
        {
            string[] pair = File.ReadAllText(file).Trim().Split(' ');
            int id;
            long started;
            // A note that is not exactly two numbers is ignored rather than trusted.
            if (pair.Length != 2 || !int.TryParse(pair[0], out id) || !long.TryParse(pair[1], out started))
                return null;

            Process process = Process.GetProcessById(id);
            // A different start time means the id now belongs to another process.
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != started)
            {
                process.Dispose();
                return null;
            }
            return process;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (Win32Exception)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static bool IsRunning(string folder)
    {
        // Only the answer is kept; the found process is disposed at once.
        using (Process process = Find(folder))
            return process != null;
    }

    static string PidFile(string folder)
    {
        return Path.Combine(ServerSetup.SessionFolder(folder), "launcher.pid");
    }
}

}
