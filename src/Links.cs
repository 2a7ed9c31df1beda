using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JalsaNex {
	// igi2:// links: what a click on a server address does, and the address a
	// server button gives out instead of one you type.
	//
	// Registered under HKCU rather than by an installer because the launcher
	// is not installed at all. The entry points at wherever this build runs
	// from, so starting a newer launcher reclaims the scheme from whatever an
	// old one left behind.
	public static class Links {
		// Where an invite link points; the address follows.
		public const string InviteRoot = "https://invite.example/join/";

		public const string Scheme = "igi2";

		// A link opened while a launcher already runs is passed to it as
		// WM_COPYDATA.
		private const int WmCopyData = 0x4A;
		/// <summary>
		/// The tag lets Received ignore WM_COPYDATA sent by anything else.
		/// </summary>
		public const int CopyDataTag = unchecked((int)0x49474932);	// "IGI2"

		[StructLayout(LayoutKind.Sequential)]
		private struct CopyData {
			public IntPtr Tag;
			public int Bytes;
			public IntPtr Data;
		}

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref CopyData lParam);
		[DllImport("user32.dll")]
		private static extern bool AllowSetForegroundWindow(int process);

		// The address a link names, or null when it names nothing playable.
		public static string Address(string link) {
			// The scheme match ignores case, so IGI2: also works.
			if (string.IsNullOrEmpty(link) || !link.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) { return null; }
			var rest = link.Substring(Scheme.Length + 1).TrimStart('/');
			var cut = rest.IndexOfAny(new[] { '/', '?', '#' });
			if (cut >= 0) { rest = rest.Substring(0, cut); }
			// Unescaped after cutting, so an escaped slash or question mark inside the address is
			// kept.
			rest = Uri.UnescapeDataString(rest);
			// The raw text is returned, not ParseAddress's result, so callers get the address as
			// written.
			return Game.ParseAddress(rest) == null ? null : rest;
		}

		public static string Invite(string address) {
			return InviteRoot + address;
		}

		public static string Make(string address) {
			return Scheme + "://" + address;
		}

		public static void Register(string exe) {
			var command = "\"" + exe + "\" \"%1\"";
			using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme)) {
				if (key == null) { return; }
				using (var open = key.CreateSubKey(@"shell\open\command")) {
					// An unchanged command leaves the registry alone, so a normal start writes
					// nothing.
					if (open != null && command.Equals(open.GetValue("") as string, StringComparison.OrdinalIgnoreCase)) { return; }
					key.SetValue("", "URL:IGI 2 server");
					key.SetValue("URL Protocol", "");
					using (var icon = key.CreateSubKey("DefaultIcon")) {
						if (icon != null) { icon.SetValue("", "\"" + exe + "\",0"); }
					}
					if (open != null) { open.SetValue("", command); }
				}
			}
		}

		// True when another launcher instance took the link - then this one
		// has nothing of its own to show. The link is handed across as a
		// message rather than written to disk.
		public static bool HandOver(string link) {
			var me = Process.GetCurrentProcess().Id;
			foreach (var other in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)) {
				using (other) {
					// An instance with no main window cannot receive the message and is skipped.
					if (other.Id == me || other.MainWindowHandle == IntPtr.Zero) { continue; }
					var data = Marshal.StringToHGlobalUni(link);
					try {
						// Byte count covers the UTF-16 text plus its terminating null, e.g. 10
						// chars give 22 bytes.
						var message = new CopyData { Tag = new IntPtr(CopyDataTag), Bytes = (link.Length + 1) * 2, Data = data };
						// Lets the other instance bring itself to the front.
						AllowSetForegroundWindow(other.Id);
						// SendMessage waits for the other window to handle it, so freeing the
						// buffer afterwards is in order; a nonzero reply means it took the link.
						if (SendMessage(other.MainWindowHandle, WmCopyData, IntPtr.Zero, ref message) != IntPtr.Zero) { return true; }
					} finally {
						Marshal.FreeHGlobal(data);
					}
				}
			}
			return false;
		}

		// What a WM_COPYDATA message carries, when it is one of ours.
		public static string Received(int message, IntPtr lParam) {
			if (message != WmCopyData || lParam == IntPtr.Zero) { return null; }
			var data = (CopyData)Marshal.PtrToStructure(lParam, typeof(CopyData));
			// The 4096-byte cap bounds what a foreign sender can make this read, at most 2048
			// chars.
			if (data.Tag.ToInt64() != CopyDataTag || data.Data == IntPtr.Zero || data.Bytes <= 0 || data.Bytes > 4096) { return null; }
			return Marshal.PtrToStringUni(data.Data, data.Bytes / 2).TrimEnd('\0');
		}
	}
}
