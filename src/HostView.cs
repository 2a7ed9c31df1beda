using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace JalsaNex
{
    // My server: the dedicated server's settings, and starting and stopping it from the game folder. The server outlives
    // the launcher, so each time the page shows it looks for one left running.
    internal sealed class HostView
    {
        const int StopWaitMs = 10000;
        public readonly FrameworkElement Root;

        readonly Launcher launcher;
        readonly ClanDirectory clans;
        readonly TextBox nameBox, passwordBox, portBox, playersBox;
        readonly CheckBox publicBox;
        readonly Button startButton, stopButton;
        readonly TextBlock stateText, addressText;
        /// <summary>
        /// The running server, found or started here; null when it is off.
        /// </summary>
        Process server;
        string serverFor;
        /// <summary>
        /// The folder whose settings the boxes show. A value no folder and no null can equal until
        /// the first read.
        /// </summary>
        string loadedFor = "\0";
        /// <summary>
        /// Raised by every read, start and stop, so a result that comes back after a newer one
        /// started is dropped.
        /// </summary>
        int turn;
        bool busy;

        public HostView(Launcher launcher, ClanDirectory clans)
        {
            this.launcher = launcher;
            this.clans = clans;
            Root = Xaml.Load<FrameworkElement>("HostView.xaml");
            nameBox = Xaml.Find<TextBox>(Root, "ServerNameBox");
            passwordBox = Xaml.Find<TextBox>(Root, "ServerPasswordBox");
            portBox = Xaml.Find<TextBox>(Root, "PortBox");
            playersBox = Xaml.Find<TextBox>(Root, "PlayersBox");
            publicBox = Xaml.Find<CheckBox>(Root, "PublicBox");
            startButton = Xaml.Find<Button>(Root, "StartButton");
            stopButton = Xaml.Find<Button>(Root, "StopButton");
            stateText = Xaml.Find<TextBlock>(Root, "StateText");
            addressText = Xaml.Find<TextBlock>(Root, "AddressText");
            nameBox.MaxLength = ServerSettings.MaxNameLength;
            passwordBox.MaxLength = 8;
            startButton.Click += delegate { Start(); };
            stopButton.Click += delegate { Stop(); };
            UpdateButtons();
        }

        public void Activate()
        {
            Refresh();
        }

        // Also with no game: the page then shows the defaults and that there is nothing to run.
        public void GameFolderChanged()
        {
            Refresh();
        }

        string Folder
        {
            get { return launcher.HasGame ? launcher.GameFolder : null; }
        }

        void Refresh()
        {
            // A start or stop under way shows the server itself when it is done.
            if (busy) return;
            int read = ++turn;
            string game = Folder;
            bool load = game != loadedFor;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ServerSettings settings = load ? Load(game) : null;
                Process found = game == null ? null : ServerProcess.Find(game);
                string address = found == null ? null : Address(game);
                launcher.OnUi(delegate
                {
                    if (read != turn)
                    {
                        if (found != null) found.Dispose();
                        return;
                    }
                    if (load)
                    {
                        loadedFor = game;
                        ShowSettings(settings);
                    }
                    ShowServer(found, game, address);
                });
            });
        }

        // A config that cannot be read shows the defaults.
        static ServerSettings Load(string game)
        {
            if (game == null) return new ServerSettings();
            try { return ServerSetup.Load(game); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            return new ServerSettings();
        }

        static string Address(string game)
        {
            IPEndPoint bound;
            try { bound = ServerSetup.BoundAddress(game); }
            catch (UnauthorizedAccessException) { bound = null; }
            // The game logs the address only once it has bound its port, a moment after it starts.
            return bound == null ? "Address not known yet" : "Bound to " + bound;
        }

        void Start()
        {
            if (busy || !launcher.EnsureGameFolder()) return;
            string game = launcher.GameFolder;
            // A folder chosen just now has settings of its own to show first; the boxes would
            // otherwise overwrite them.
            if (game != loadedFor)
            {
                launcher.Status("Check your server's settings for this game folder, then start it.");
                return;
            }
            ServerSettings settings = Typed();
            if (settings == null) return;
            Busy();
            launcher.Status("Starting your server...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                Process started = null;
                bool refused = false;
                string error = null;
                try
                {
                    started = ServerProcess.Find(game);
                    refused = started != null;
                    if (!refused)
                    {
                        IPAddress adapter;
                        ServerSetup.Save(game, settings, ServerSetup.AdapterIndex(out adapter));
                        if (ServerSetup.HasPanel(game))
                        {
                            int port;
                            string password;
                            ServerSetup.PreparePanel(game, out port, out password);
                        }
                        started = ServerProcess.Start(game, ServerSetup.Arguments(game, settings));
                        ServerProcess.Remember(game, started);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Win32Exception
                                          || e is InvalidOperationException || e is ArgumentException)
                {
                    // A server that started but could not be noted down still runs, and is shown.
                    error = e.Message;
                }
                string address = refused ? Address(game) : null;
                launcher.OnUi(delegate
                {
                    Finish(started, game, address);
                    if (error != null) launcher.Error("Could not start your server", error);
                    else if (refused) launcher.Error("Your server is running", "Your server is already running. Stop it first.");
                    else launcher.Status("Your server is starting on port " + settings.Port.ToString(CultureInfo.InvariantCulture) + ".");
                });
            });
        }

        void Stop()
        {
            if (busy || server == null) return;
            Process running = server;
            string game = serverFor;
            Busy();
            launcher.Status("Stopping your server...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool closed = ServerProcess.Stop(running, StopWaitMs);
                ServerProcess.Forget(game);
                launcher.OnUi(delegate
                {
                    Finish(null, game, null);
                    launcher.Status(closed ? "Your server stopped." : "Your server did not close in time and was ended.");
                });
            });
        }

        void Busy()
        {
            busy = true;
            turn++;
            UpdateButtons();
        }

        // A start or stop ends here. When the folder changed meanwhile, the new one is read instead.
        void Finish(Process found, string game, string address)
        {
            busy = false;
            if (game != Folder)
            {
                if (found != null && found != server) found.Dispose();
                UpdateButtons();
                Refresh();
                return;
            }
            ShowServer(found, game, address);
        }

        // The boxes as settings, or null after telling the player what is wrong.
        ServerSettings Typed()
        {
            int port, players;
            if (!Number(portBox, 1, 65535, out port))
            {
                launcher.Error("Port", "The port is a number from 1 to 65535.");
                return null;
            }
            if (!Number(playersBox, ServerSetup.MinPlayers, ServerSetup.MaxPlayers, out players))
            {
                launcher.Error("Max players", "Max players is a number from " + ServerSetup.MinPlayers + " to " + ServerSetup.MaxPlayers + ".");
                return null;
            }
            return new ServerSettings
            {
                Name = nameBox.Text, Password = passwordBox.Text, Port = port, MaxPlayers = players,
                Public = publicBox.IsChecked == true
            };
        }

        static bool Number(TextBox box, int min, int max, out int value)
        {
            return int.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }

        void ShowSettings(ServerSettings settings)
        {
            nameBox.Text = settings.Name;
            passwordBox.Text = settings.Password;
            portBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
            playersBox.Text = settings.MaxPlayers.ToString(CultureInfo.InvariantCulture);
            publicBox.IsChecked = settings.Public;
        }

        void ShowServer(Process found, string game, string address)
        {
            if (server != null && server != found) server.Dispose();
            server = found;
            serverFor = game;
            if (game == null) stateText.Text = "No game folder. Pick igi2.exe in Settings, Game.";
            else if (found == null) stateText.Text = "Your server is off.";
            else stateText.Text = "Your server is running (process " + found.Id.ToString(CultureInfo.InvariantCulture) + ").";
            addressText.Text = found == null ? "" : address ?? "Address not known yet";
            UpdateButtons();
        }

        void UpdateButtons()
        {
            startButton.IsEnabled = !busy && server == null;
            stopButton.IsEnabled = !busy && server != null;
        }
    }
}
