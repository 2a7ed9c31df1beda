using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JalsaNex {
	// The bit every button shares: where the game is, and how to run it.
	internal sealed class Launcher {
		private readonly Dispatcher dispatcher;
		public readonly Settings Settings;
		public readonly Window Owner;
		public string GameFolder { get; private set; }

		// The folder changed, by someone else. Whoever cares listens to this,
		// whoever decides asks HasGame, and neither knows the other exists.
		public event Action FolderChanged;

		// The watched game exited and CrashInfo found a crash in what it left.
		// On the UI thread.
		public event Action<CrashInfo> GameCrashed;

		// The game itself, not a dedicated server, is about to be started from here.
		public event Action GameStarting;

		// Status prints into the window's line. Every screen writes this and
		// never sees which window it is writing to.
		public Action<string> Status = delegate { };

		public Launcher(Settings settings, Window owner) {
			this.Settings = settings;
			this.Owner = owner;
			this.dispatcher = owner.Dispatcher;
		}

		// Runs the action later on the thread that owns the window, unless the
		// dispatcher is already shutting down.
		public void OnUi(Action action) {
			if (!dispatcher.HasShutdownStarted) {
				dispatcher.BeginInvoke(action);
			}
		}

		public void Error(string title, string message) {
			Dialog.Show(Owner, title, message);
		}

		// Where a game could come from. HasGame says the one it has is real.
		public void FindGameFolder() {
			if (Game.IsGameFolder(Settings.LauncherFolder)) { SetGameFolder(Settings.LauncherFolder); return; }
			if (Game.IsGameFolder(Settings.GameFolder)) { SetGameFolder(Settings.GameFolder); return; }
			if (FolderChanged != null) { FolderChanged(); }
		}

		public bool HasGame {
			get { return Game.IsGameFolder(GameFolder); }
		}

		public void SetGameFolder(string folder) {
			GameFolder = folder;
			Settings.GameFolder = folder;
			if (FolderChanged != null) { FolderChanged(); }
		}

		// Asks, and whatever comes back is not trusted.
		public bool ChooseGameFolder() {
			var dialog = new OpenFileDialog {
				Title = "Where is igi2.exe?",
				Filter = "IGI 2 (igi2.exe)|igi2.exe",
				FileName = Game.ExeName,
			};
			// Only a folder that really holds the game is offered as the start.
			if (HasGame) { dialog.InitialDirectory = GameFolder; }
			if (dialog.ShowDialog(Owner) != true) { return false; }
			SetGameFolder(Path.GetDirectoryName(dialog.FileName));
			return true;
		}

		public bool EnsureGameFolder() {
			return HasGame || (ChooseGameFolder() && HasGame);
		}

		// Starts a program from the game folder - the game or a dedicated
		// server. True when it started.
		public bool Start(string program, string arguments, string done, bool onlyOnce) {
			// EnsureGameFolder may open a file dialog, so this check comes before anything is
			// saved or written into the folder.
			if (!EnsureGameFolder()) { return false; }
			// With onlyOnce false a second copy is allowed, as a dedicated server beside the game
			// would need.
			if (onlyOnce && Game.IsRunning()) {
				Error("IGI 2 is running", "IGI 2 is already running. Close it first.");
				return false;
			}
			// Saved before the launch so the chosen folder and options survive even if the game
			// takes the machine down.
			Settings.Save();
			// Both helpers return an empty string for a dedicated server, so extra is then empty.
			var extra = PrepareGraphics(program, arguments) + PrepareFrameLimit(program, arguments);
			if (GameStarting != null && IsGame(program, arguments)) { GameStarting(); }

			Process process;
			// Before the start: the clock a crash's age is measured against
			// must be earlier than anything the game could then write.
			var started = DateTime.Now;
			try {
				process = Game.Start(GameFolder, program, arguments);
			} catch (Win32Exception ex) {
				// 1223: the admin dialog itself was cancelled.
				if (ex.NativeErrorCode != 1223) {
					Error("Could not start", Path.Combine(GameFolder, program) + "\n\n" + ex.Message);
				}
				return false;
			}
			// The status note comes only after a successful start; a cancelled elevation returns
			// above without touching the line.
			Status(done + extra);

			// Only the game itself is watched for crashes.
			if (process != null && IsGame(program, arguments)) {
				Watch(process, started, GameFolder);
			} else if (process != null) {
				// A started program that is not watched still holds a process handle, released
				// here at once.
				process.Dispose();
			}
			return true;
		}

		// Before each launch of the game (not a dedicated server): writes the
		// chosen renderer beside igi2.exe and applies or removes the graphics
		// fix. Returns a note for the status line.
		private string PrepareGraphics(string program, string arguments) {
			// The same test as IsGame, written out; a dedicated server never gets its renderer or
			// fix touched.
			if (!program.Equals(Game.ExeName, StringComparison.OrdinalIgnoreCase) || (arguments ?? "").IndexOf("serverdedicated", StringComparison.OrdinalIgnoreCase) >= 0) { return ""; }
			var kind = Renderer.Of(Settings.Renderer, Settings.GraphicsFix);
			var extra = "";
			try {
				Renderer.WriteMode(GameFolder, kind);
				if (kind == Renderer.Kind.Sachal) {
					Renderer.WriteVSyncDefault(GameFolder);
				}
			} catch (IOException) {
				// The save lands in the game folder itself, and that is not
				// always writable. Do not let it refuse the launch.
			} catch (UnauthorizedAccessException) {}
			// The renderer mode is still written in this case; the launch goes ahead and only the
			// note warns.
			if (kind == Renderer.Kind.Sachal && !Renderer.Supported(GameFolder)) {
				extra = " (Direct3D 8: Jordan's DX11 needs a newer Seltavo DLL)";
			}
			if (!Settings.GraphicsFix) {
				try {
					// Only the fix this launcher put there is taken out.
					if (GraphicsFix.Current(GameFolder) == GraphicsFix.Kind.Ours) { GraphicsFix.Remove(GameFolder); }
				} catch (IOException) {
				} catch (UnauthorizedAccessException) {}
				return extra;
			}
			string error;
			// On success the renderer note is dropped, so a working fix leaves the status line
			// clean.
			if (GraphicsFix.Apply(GameFolder, out error)) { return ""; }
			// A missed apply with nothing cached starts a download for the next launch; this
			// launch is not held up for it.
			if (!GraphicsFix.Cached) { DownloadGraphicsFix(null); }
			// A kept own d3d8.dll is not reported, since the user placed it there on purpose.
			return error != null && error != "own d3d8.dll kept" ? " (" + error + ")" : "";
		}

		public void DownloadGraphicsFix(Action<string> done) {
			ThreadPool.QueueUserWorkItem(delegate {
				var error = GraphicsFix.Download();
				// With no callback the download still runs and its error is dropped.
				if (done != null) { OnUi(delegate { done(error); }); }
			});
		}

		// The game itself, not a dedicated server.
		private static bool IsGame(string program, string arguments) {
			return program.Equals(Game.ExeName, StringComparison.OrdinalIgnoreCase) && (arguments ?? "").IndexOf("serverdedicated", StringComparison.OrdinalIgnoreCase) < 0;
		}

		private string PrepareFrameLimit(string program, string arguments) {
			if (!program.Equals(Game.ExeName, StringComparison.OrdinalIgnoreCase) || (arguments ?? "").IndexOf("serverdedicated", StringComparison.OrdinalIgnoreCase) >= 0) { return ""; }
			var note = FrameLimit.Prepare(GameFolder, Settings.UnlimitedFrames) ? " (frame limit: monitor rate)" : "";
			var refresh = FrameLimit.PrepareRefresh(GameFolder, KeyNames.RefreshRates(), Settings.UnlimitedFrames);
			// A refresh note, when there is one, replaces the frame-limit note rather than adding
			// to it.
			return refresh == null ? note : " (" + refresh + ")";
		}

		// Waits in the background for the game to exit, and reports a crash
		// when CrashInfo finds one.
		private void Watch(Process process, DateTime started, string folder) {
			new Thread(delegate () {
				using (process) {
					int code, id;
					try {
						// WaitForExit blocks this thread for the whole session, hence a dedicated
						// background thread rather than the pool.
						process.WaitForExit();
						code = process.ExitCode;
						// Exit code and id are read before the using block disposes the process;
						// after that they are gone.
						id = process.Id;
					} catch (InvalidOperationException) {
						// If the process can no longer be queried, nothing is reported, neither a
						// crash nor a close.
						return;
					} catch (Win32Exception) {
						return;
					}
					var crash = CrashInfo.AfterExit(folder, started, id, code);
					// CrashInfo runs off the UI thread; only the result is marshalled back, and
					// dropped if the window is shutting down.
					OnUi(delegate {
						if (crash == null) {
							Status("IGI 2 closed.");
						} else if (GameCrashed != null) {
							GameCrashed(crash);
						}
					});
				}
			}) { IsBackground = true }.Start();
		}
	}
}
