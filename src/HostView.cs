/*
 * Runs a dedicated game server from the launcher's game folder and shows its state. Reads, starts,
 * stops and network calls run on the thread pool on copies of the fields, and their results come
 * back through launcher.OnUi, so only the UI thread changes this object. Two counters decide
 * whether a result still counts: turn for reads, starts and stops, and run for what one server
 * holds. Start and Stop set busy until Finish hands the result to ShowServer. ShowServer compares
 * the process Id with the shown one to keep or release the panel session, router port and relay.
 * Once ShowBound has the bound address, the router port, the relay and the periodic Check follow
 * it, and the three-second Tick starts Poll and Check without overlapping either.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JalsaNex
{
    // My server: the dedicated server's settings, and starting and stopping it from the game folder. The server outlives
    // the launcher, so each time the page shows it looks for one left running. While it runs and the page shows, its
    // panel is polled; the router port, the relay and the master listing follow its bound address.
    internal sealed class HostView
    {
        /// <summary>
        /// How long ServerProcess.Stop may wait, in milliseconds; its answer picks between the
        /// "stopped" and the "did not close in time" message.
        /// </summary>
        const int StopWaitMs = 10000;
        /// <summary>
        /// How long UpnpGateway.Find waits for a router to answer, in milliseconds.
        /// </summary>
        const int RouterWaitMs = 3000;
        /// <summary>
        /// The router lease asked for, one day in seconds; Check renews it about once a minute
        /// while the page polls, so it is renewed long before it runs out.
        /// </summary>
        const int LeaseSeconds = 86400;
        /// <summary>
        /// How long RelayTunnel.Open may take, in milliseconds.
        /// </summary>
        const int RelayWaitMs = 5000;
        /// <summary>
        /// How long a probe of the server's port through the relay may take, both right after
        /// opening and in each Check.
        /// </summary>
        const int ProbeWaitMs = 3000;
        /// <summary>
        /// The gap between two Checks; ShowBound, OpenRouter and OpenRelay set nextCheck to now, so
        /// the next tick checks at once.
        /// </summary>
        static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);
        /// <summary>
        /// The page loaded from HostView.xaml; Tick stops polling while it is not visible.
        /// </summary>
        public readonly FrameworkElement Root;

        readonly Launcher launcher;
        readonly ClanDirectory clans;
        readonly TextBox nameBox, passwordBox, portBox, playersBox, relayAddressBox, banTokenBox, consoleBox;
        readonly CheckBox publicBox, routerBox, relayBox;
        readonly Button startButton, stopButton;
        readonly TextBlock stateText, addressText, listingText, routerText, relayText, mapText, chatText, eventText, banText;
        readonly ItemsControl playerList;
        /// <summary>
        /// Runs on the UI thread every three seconds; ShowServer starts it for a running server,
        /// and Release, Tick and Unloaded stop it.
        /// </summary>
        readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Turns the panel's player names into status lines through Update; it is reset whenever
        /// the server or the game folder changes, so names from before count as new.
        /// </summary>
        readonly ClanArrivals arrivals = new ClanArrivals();
        /// <summary>
        /// The running server, found or started here; null when it is off.
        /// </summary>
        Process server;
        /// <summary>
        /// The game folder that the shown server, or the shown off state, belongs to; Finish and
        /// ShowServer compare it, and Stop, Poll, OpenRelay and Check pass it on.
        /// </summary>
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
        /// <summary>
        /// True from Busy until Finish; it disables both buttons and makes Refresh, Start and Stop
        /// return at once.
        /// </summary>
        bool busy;
        /// <summary>
        /// Raised each time what the running server holds is let go, so pool work for a server
        /// that is gone is dropped, and what it opened is closed.
        /// </summary>
        int run;
        /// <summary>
        /// Keep Tick from starting a second Poll or Check while one is on the pool; each is cleared
        /// on the UI thread as soon as its result arrives, even when run says the result is
        /// dropped.
        /// </summary>
        bool polling, checking;
        /// <summary>
        /// The UTC time from which Tick may start the next Check.
        /// </summary>
        DateTime nextCheck;
        /// <summary>
        /// Where the running server bound its port; null until its log says.
        /// </summary>
        IPEndPoint bound;
        /// <summary>
        /// The client for the running server's panel on loopback, null when there is none;
        /// panelPassword is kept beside it so Poll can log in again.
        /// </summary>
        PanelClient panel;
        string panelPassword;
        /// <summary>
        /// Where the console was read up to; Poll passes it to Console and stores the position
        /// handed back, so each poll appends only new lines.
        /// </summary>
        int consoleSince;
        /// <summary>
        /// The row text last built in ShowPanel; unchanged text keeps the current rows.
        /// </summary>
        string shownPlayers;
        /// <summary>
        /// The router holding the server's port mapping, null when none is open.
        /// </summary>
        UpnpGateway gateway;
        /// <summary>
        /// The port mapped on that router, 0 without a mapping; kept so the same port is closed or
        /// renewed.
        /// </summary>
        int routerPort;
        /// <summary>
        /// The public address the router reported; JoinAt prefers it to publicAt.
        /// </summary>
        IPAddress external;
        RelayTunnel relay;
        /// <summary>
        /// A sentence about the last probe through the relay, with a leading space so it can be
        /// appended; "" without a relay.
        /// </summary>
        string reach = "";
        /// <summary>
        /// The public address the master check looked up, for a server with no router or relay.
        /// </summary>
        IPEndPoint publicAt;

        /// <summary>
        /// Finds every control by name, wires its events and sets the buttons for no server, before
        /// any folder has been read.
        /// </summary>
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
            listingText = Xaml.Find<TextBlock>(Root, "ListingText");
            routerBox = Xaml.Find<CheckBox>(Root, "RouterBox");
            routerText = Xaml.Find<TextBlock>(Root, "RouterText");
            relayAddressBox = Xaml.Find<TextBox>(Root, "RelayAddressBox");
            relayBox = Xaml.Find<CheckBox>(Root, "RelayBox");
            relayText = Xaml.Find<TextBlock>(Root, "RelayText");
            mapText = Xaml.Find<TextBlock>(Root, "MapText");
            playerList = Xaml.Find<ItemsControl>(Root, "PlayerList");
            chatText = Xaml.Find<TextBlock>(Root, "ChatText");
            eventText = Xaml.Find<TextBlock>(Root, "EventText");
            banText = Xaml.Find<TextBlock>(Root, "BanText");
            consoleBox = Xaml.Find<TextBox>(Root, "ConsoleBox");
            banTokenBox = Xaml.Find<TextBox>(Root, "BanTokenBox");
            // Limits the boxes to the lengths the server settings and the game take.
            nameBox.MaxLength = ServerSettings.MaxNameLength;
            passwordBox.MaxLength = Game.MaxPasswordLength;
            relayAddressBox.Text = launcher.Settings.RelayAddress;
            banTokenBox.Text = launcher.Settings.BanToken;
            // The relay address and the ban token are saved to the launcher's settings when their
            // boxes lose focus.
            relayAddressBox.LostFocus += delegate { Keep(); };
            banTokenBox.LostFocus += delegate { Keep(); };
            startButton.Click += delegate { Start(); };
            stopButton.Click += delegate { Stop(); };
            routerBox.Click += delegate { RouterClicked(); };
            relayBox.Click += delegate { RelayClicked(); };
            Xaml.Find<Button>(Root, "CopyLinkButton").Click += delegate { CopyLink(); };
            poll.Tick += delegate { Tick(); };
            // A page taken off screen stops polling; the next Activate reaches ShowServer through
            // Refresh, and ShowServer starts the timer again.
            Root.Unloaded += delegate { poll.Stop(); };
            UpdateButtons();
        }

        public void Activate()
        {
            // Looks for the server again; the boxes are read from disk only when the folder
            // differs from loadedFor.
            Refresh();
        }

        // Also with no game: the page then shows the defaults and that there is nothing to run.
        public void GameFolderChanged()
        {
            // Names seen on the old folder's server must not stop arrivals from being told on the
            // new one.
            arrivals.Reset();
            Refresh();
        }

        string Folder
        {
            // Null without a game, so Refresh reads the defaults and Finish can tell that a folder
            // went away.
            get { return launcher.HasGame ? launcher.GameFolder : null; }
        }

        void Refresh()
        {
            // A start or stop under way shows the server itself when it is done.
            if (busy) return;
            // Each read takes a new turn: when Refresh runs twice and gets 5 and 6, the answer for
            // 5 finds turn at 6 and is dropped.
            int read = ++turn;
            string game = Folder;
            // The same folder's file is not read again, so what the player typed into the boxes
            // stays across visits.
            bool load = game != loadedFor;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ServerSettings settings = load ? Load(game) : null;
                Process found = game == null ? null : ServerProcess.Find(game);
                // The bound address is asked for only for a running server; before the log gives
                // it this is null, and Poll keeps asking.
                IPEndPoint address = found == null ? null : Bound(game);
                PanelClient client = null;
                string password = null;
                if (found != null)
                {
                    // A panel whose settings cannot be read is left out; the server still shows.
                    try { client = PanelOf(game, out password); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                }
                launcher.OnUi(delegate
                {
                    if (read != turn)
                    {
                        // Nothing else holds the process found by a dropped read, so it is
                        // disposed here.
                        if (found != null) found.Dispose();
                        return;
                    }
                    if (load)
                    {
                        // loadedFor changes only with a current answer on the UI thread, so Start
                        // sees the folder whose settings the boxes show.
                        loadedFor = game;
                        ShowSettings(settings);
                    }
                    ShowServer(found, game, address, client, password);
                });
            });
        }

        // A config that cannot be read shows the defaults.
        static ServerSettings Load(string game)
        {
            // Without a game folder the defaults are shown, and there is nothing to start.
            if (game == null) return new ServerSettings();
            try { return ServerSetup.Load(game); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            return new ServerSettings();
        }

        // The game logs the address only once it has bound its port, a moment after it starts.
        static IPEndPoint Bound(string game)
        {
            // Returns null also when the log may not be read, like a log that has not told the
            // address yet, so Poll tries again on its next tick.
            try { return ServerSetup.BoundAddress(game); }
            catch (UnauthorizedAccessException) { return null; }
        }

        // The panel of the server in this folder, on this machine; null when its plugin has none.
        static PanelClient PanelOf(string game, out string password)
        {
            password = null;
            // No panel leaves the password null, and the server shows without one.
            if (!ServerSetup.HasPanel(game)) return null;
            int port;
            // PreparePanel gives the panel's port and password; the client then talks to that port
            // on the loopback address.
            ServerSetup.PreparePanel(game, out port, out password);
            return new PanelClient(IPAddress.Loopback.ToString(), port);
        }

        void Start()
        {
            // EnsureGameFolder returning false means the start is dropped.
            if (busy || !launcher.EnsureGameFolder()) return;
            string game = launcher.GameFolder;
            // A folder chosen just now has settings of its own to show first; the boxes would
            // otherwise overwrite them.
            if (game != loadedFor)
            {
                launcher.Status("Check your server's settings for this game folder, then start it.");
                return;
            }
            // Null means Typed has already shown the player what is wrong.
            ServerSettings settings = Typed();
            if (settings == null) return;
            // Busy moves turn, so a Refresh still on the pool is dropped when it comes back.
            Busy();
            launcher.Status("Starting your server...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                Process started = null;
                PanelClient client = null;
                string password = null;
                bool refused = false;
                string error = null;
                try
                {
                    // A server found already running in the folder is not started a second time;
                    // refused is then true and it is shown instead.
                    started = ServerProcess.Find(game);
                    refused = started != null;
                    if (!refused)
                    {
                        IPAddress adapter;
                        // The typed settings are saved to the folder before the panel is prepared
                        // and the process is started.
                        ServerSetup.Save(game, settings, ServerSetup.AdapterIndex(out adapter));
                        client = PanelOf(game, out password);
                        started = ServerProcess.Start(game, ServerSetup.Arguments(game, settings));
                        // The started process is noted for the folder; Stop calls Forget for it
                        // once it has ended.
                        ServerProcess.Remember(game, started);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Win32Exception
                                          || e is InvalidOperationException || e is ArgumentException)
                {
                    // A server that started but could not be noted down still runs, and is shown.
                    error = e.Message;
                }
                // Only a server that was already running can have logged its address; a new one
                // has not yet, and Poll finds it later.
                IPEndPoint address = refused ? Bound(game) : null;
                launcher.OnUi(delegate
                {
                    // Finish shows whatever process there is before the message, also after an
                    // error, since a process may have started anyway.
                    Finish(started, game, address, client, password);
                    if (error != null) launcher.Error("Could not start your server", error);
                    else if (refused) launcher.Error("Your server is running", "Your server is already running. Stop it first.");
                    else launcher.Status("Your server is starting on port " + settings.Port.ToString(CultureInfo.InvariantCulture) + ".");
                });
            });
        }

        // ended: the server quit by itself, and what it held is let go the same way.
        void Stop(bool ended = false)
        {
            // With no server, or with a start or stop under way, there is nothing to do.
            if (busy || server == null) return;
            Process running = server;
            string game = serverFor;
            // The fields are cleared now, on the UI thread; the closing work it hands back runs on
            // the pool.
            Action release = Release();
            Busy();
            launcher.Status(ended ? "Your server has ended." : "Stopping your server...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The panel logout, the router close and the relay close run before the process is
                // stopped.
                release();
                bool closed = ServerProcess.Stop(running, StopWaitMs);
                // The process noted by Start is forgotten after it has ended or been ended.
                ServerProcess.Forget(game);
                launcher.OnUi(delegate
                {
                    // Finish with no process: ShowServer sees a process different from the shown
                    // one, lets go of nothing left, disposes the old process and shows the server
                    // as off.
                    Finish(null, game, null, null, null);
                    launcher.Status(ended ? "Your server has ended." : closed ? "Your server stopped." : "Your server did not close in time and was ended.");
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
        void Finish(Process found, string game, IPEndPoint address, PanelClient client, string password)
        {
            // busy is cleared first, so the Refresh below, or a later Activate, is not refused.
            busy = false;
            // When the folder changed during the start, the process is disposed unless it is the
            // one already shown, and the new folder is read instead.
            if (game != Folder)
            {
                if (found != null && found != server) found.Dispose();
                UpdateButtons();
                Refresh();
                return;
            }
            ShowServer(found, game, address, client, password);
        }

        // The boxes as settings, or null after telling the player what is wrong.
        ServerSettings Typed()
        {
            int port, players;
            // The port must be a whole number from 1 to 65535; anything else stops the start with
            // a message.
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
            // A third state of the checkbox counts as not public, since only true is taken.
            return new ServerSettings
            {
                Name = nameBox.Text, Password = passwordBox.Text, Port = port, MaxPlayers = players,
                Public = publicBox.IsChecked == true
            };
        }

        static bool Number(TextBox box, int min, int max, out int value)
        {
            // NumberStyles.None takes digits only: "  7777 " passes after Trim, while "+7777",
            // "7,777" and "-1" fail.
            return int.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }

        /// <summary>
        /// Fills the boxes from settings read from disk or from the defaults.
        /// </summary>
        void ShowSettings(ServerSettings settings)
        {
            nameBox.Text = settings.Name;
            passwordBox.Text = settings.Password;
            portBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
            playersBox.Text = settings.MaxPlayers.ToString(CultureInfo.InvariantCulture);
            publicBox.IsChecked = settings.Public;
        }

        // The same process seen again keeps its panel session, router port and relay; another one, or none, lets
        // them go.
        void ShowServer(Process found, string game, IPEndPoint address, PanelClient client, string password)
        {
            // The same folder and the same process Id count as the same server, even as a new
            // Process object; the panel client made by this read is then not used.
            bool same = found != null && server != null && game == serverFor && found.Id == server.Id;
            if (!same)
            {
                Action release = Release();
                // What the previous server held is closed on the pool, since logging out of a
                // panel and closing a router port are network calls.
                ThreadPool.QueueUserWorkItem(delegate { release(); });
                panel = client;
                panelPassword = password;
            }
            // The old Process object is disposed unless it is the very object just found.
            if (server != null && server != found) server.Dispose();
            server = found;
            serverFor = game;
            if (game == null) stateText.Text = "No game folder. Pick igi2.exe in Settings, Game.";
            else if (found == null) stateText.Text = "Your server is off.";
            else stateText.Text = "Your server is running (process " + found.Id.ToString(CultureInfo.InvariantCulture) + ").";
            // After a release bound is null, so a new server shows "Address not known yet" until
            // ShowBound.
            addressText.Text = found == null ? "" : bound == null ? "Address not known yet" : "Bound to " + bound;
            if (found != null)
            {
                // ShowBound runs once per server, when bound is still empty; it also opens the
                // router port and the relay when their boxes are checked.
                if (bound == null && address != null) ShowBound(address);
                poll.Start();
            }
            UpdateButtons();
        }

        void UpdateButtons()
        {
            // Start is enabled only when nothing runs and nothing is under way, and Stop only when
            // a server is shown.
            startButton.IsEnabled = !busy && server == null;
            stopButton.IsEnabled = !busy && server != null;
        }

        // Lets go of what the running server holds and clears what it showed. The panel's log out, the router's port
        // and the relay are closed by the work handed back, on the pool.
        Action Release()
        {
            // Copies are taken before the fields are cleared, so the work handed back closes
            // exactly what this server held.
            PanelClient oldPanel = panel;
            UpnpGateway oldGateway = gateway;
            int oldPort = routerPort;
            RelayTunnel oldRelay = relay;
            // A new run makes every Poll, Check, OpenRouter and OpenRelay still on the pool drop
            // its result and close what it opened.
            run++;
            poll.Stop();
            arrivals.Reset();
            panel = null;
            panelPassword = null;
            consoleSince = 0;
            shownPlayers = null;
            gateway = null;
            routerPort = 0;
            external = null;
            relay = null;
            reach = "";
            bound = null;
            publicAt = null;
            foreach (TextBlock text in new[] { listingText, routerText, relayText, mapText, chatText, eventText, banText })
                text.Text = "";
            playerList.ItemsSource = null;
            consoleBox.Text = "";
            // The caller picks the thread for this work: Stop runs it on its own pool item before
            // the process is stopped, and ShowServer queues it.
            return delegate
            {
                if (oldPanel != null) oldPanel.Logout();
                if (oldGateway != null) CloseRouter(oldGateway, oldPort);
                if (oldRelay != null) oldRelay.Dispose();
            };
        }

        void Keep()
        {
            // The relay address and the ban token are trimmed and saved with the launcher's other
            // settings.
            launcher.Settings.RelayAddress = relayAddressBox.Text.Trim();
            launcher.Settings.BanToken = banTokenBox.Text.Trim();
            launcher.Settings.Save();
        }

        // Only while the page shows a running server; the next Activate starts it again. The tick only starts work.
        void Tick()
        {
            if (server == null || !Root.IsVisible)
            {
                poll.Stop();
                return;
            }
            // A server gone by itself is handled as a stop, and what it held is let go the same
            // way.
            if (server.HasExited)
            {
                Stop(true);
                return;
            }
            if (!polling) Poll();
            // A Check needs the bound address, no Check under way, its time come, and something to
            // check: a public listing, a relay or a router port.
            if (bound != null && !checking && DateTime.UtcNow >= nextCheck && (publicBox.IsChecked == true || relay != null || gateway != null)) Check();
        }

        // The bound address until the log gives it, then the panel's state and new console lines.
        void Poll()
        {
            polling = true;
            // held records the run this poll belongs to; a release before the answer comes back
            // makes it drop.
            int held = run;
            string game = serverFor;
            bool find = bound == null;
            // The bound IP, which RealAddress compares with what the panel shows to find relayed
            // players.
            IPAddress local = bound == null ? null : bound.Address;
            PanelClient client = panel;
            string password = panelPassword;
            int since = consoleSince;
            RelayTunnel tunnel = relay;
            ThreadPool.QueueUserWorkItem(delegate
            {
                IPEndPoint found = find ? Bound(game) : null;
                PanelState state = null;
                List<ConsoleLine> lines = null;
                int last = since;
                string error = null;
                if (client != null)
                {
                    try
                    {
                        // A 401 logged the client out, so it logs in again here.
                        if (!client.LoggedIn) client.Login(password);
                        // The state is read before the console, and a PanelException from either
                        // leaves only its message.
                        state = client.State();
                        lines = client.Console(since, out last);
                    }
                    catch (PanelException e)
                    {
                        error = e.Message;
                    }
                }
                // One entry for each panel player, in the same order, null when the player does
                // not come through the relay; ShowPanel reads real[i] beside Players[i].
                List<IPEndPoint> real = new List<IPEndPoint>();
                if (state != null)
                    foreach (PanelPlayer player in state.Players) real.Add(RealAddress(tunnel, local, player.Address));
                launcher.OnUi(delegate
                {
                    polling = false;
                    // A server released meanwhile makes this answer drop, but polling was cleared
                    // above so Tick can poll again.
                    if (held != run) return;
                    if (found != null) ShowBound(found);
                    if (error != null) launcher.Status(error);
                    if (state != null) ShowPanel(state, real);
                    if (lines != null)
                    {
                        // consoleSince moves only when the console was read, so lines missed after
                        // an error are asked for again.
                        consoleSince = last;
                        foreach (ConsoleLine line in lines) consoleBox.AppendText(line.Text + "\n");
                        if (lines.Count > 0) consoleBox.ScrollToEnd();
                    }
                    // The relay's counters change without a Check, so its text is refreshed on
                    // each poll.
                    if (relay != null) ShowRelay();
                });
            });
        }

        // A player through the relay reaches the server from a socket of the tunnel's own, on the bound address; the
        // panel shows that socket, and the tunnel knows the player behind it.
        static IPEndPoint RealAddress(RelayTunnel tunnel, IPAddress local, string address)
        {
            if (tunnel == null) return null;
            IPEndPoint seen = Game.ParseAddress(address);
            // A player whose panel address has the bound IP and port 50123 is looked up as
            // PlayerAt(50123); any other address, or an address that cannot be parsed, gives null.
            return seen == null || !seen.Address.Equals(local) ? null : tunnel.PlayerAt(seen.Port);
        }

        void ShowPanel(PanelState state, List<IPEndPoint> real)
        {
            // Maps are named from the rotation; an Id missing from it shows as its number.
            mapText.Text = "Map " + MapName(state, state.Map) + ", next " + MapName(state, state.NextMap) + ". "
                + state.Players.Count + " playing.";
            List<string> names = new List<string>();
            List<string> rows = new List<string>();
            for (int i = 0; i < state.Players.Count; i++)
            {
                PanelPlayer player = state.Players[i];
                names.Add(player.Name);
                // The key holds the row text, ping and score included, with Id, Hwid and ban
                // state, so a new ping also builds the rows again.
                rows.Add(PlayerText(player, real[i]) + "|" + player.Id + "|" + player.Hwid + "|" + player.HwBanned);
            }
            // Rows are built again only when they changed, so a button is not swapped from under the mouse.
            string shown = string.Join("\n", rows);
            if (shown != shownPlayers)
            {
                shownPlayers = shown;
                List<FrameworkElement> built = new List<FrameworkElement>();
                for (int i = 0; i < state.Players.Count; i++) built.Add(PlayerRow(state.Players[i], real[i]));
                playerList.ItemsSource = built;
            }
            chatText.Text = string.Join("\n", state.Chat.ConvertAll(delegate(PanelChat chat) { return chat.Name + ": " + chat.Text; }));
            eventText.Text = string.Join("\n", state.Events);
            banText.Text = string.Join("\n", state.Bans.ConvertAll(delegate(PanelBan ban) { return ban.Address + "  " + ban.Name + "  " + ban.Reason; }));
            // Arrivals are judged against the user's own clan, or none outside a clan, and each
            // line it returns becomes a status message.
            foreach (string words in arrivals.Update(clans.Mine == null ? null : clans.Mine.Clan, names, DateTime.Now))
                launcher.Status(words);
        }

        static string MapName(PanelState state, int id)
        {
            PanelMap map = state.Rotation.Find(delegate(PanelMap candidate) { return candidate.Id == id; });
            return map == null ? id.ToString(CultureInfo.InvariantCulture) : map.Name;
        }

        static string PlayerText(PanelPlayer player, IPEndPoint real)
        {
            return player.Name + "   team " + player.Team + "   " + player.Ping + " ms   " + player.Kills + "/" + player.Deaths
                + "   " + (real != null ? real.ToString() : player.Address);
        }

        FrameworkElement PlayerRow(PanelPlayer player, IPEndPoint real)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock
            {
                Text = PlayerText(player, real), Foreground = Xaml.Brush("Text1"), Width = 330,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            });
            Button kick = new Button { Content = "Kick", Margin = new Thickness(8, 0, 0, 0) };
            kick.Click += delegate { Kick(player, real); };
            row.Children.Add(kick);
            // Without a hardware id there is nothing to ban everywhere, so only Kick is offered.
            if (player.Hwid.Length > 0)
            {
                // The button's word and the action BanEverywhere takes both follow HwBanned as the
                // row was built.
                Button ban = new Button { Content = player.HwBanned ? "Unban everywhere" : "Ban everywhere", Margin = new Thickness(8, 0, 0, 0) };
                ban.Click += delegate { BanEverywhere(player); };
                row.Children.Add(ban);
            }
            return row;
        }

        // A player through the relay is also shut out at the tunnel, since the panel sees only the tunnel's socket.
        void Kick(PanelPlayer player, IPEndPoint real)
        {
            // Copies taken now, so a release while the kick runs does not change which panel or
            // tunnel it uses.
            PanelClient client = panel;
            RelayTunnel tunnel = relay;
            if (client == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try
                {
                    client.Command("kick", "1", "player", player.Id.ToString(CultureInfo.InvariantCulture));
                    // The tunnel ban needs the player's real address and a relay, and runs only
                    // after the panel took the kick.
                    if (real != null && tunnel != null) tunnel.Ban(real.Address);
                }
                catch (PanelException e)
                {
                    error = e.Message;
                }
                // The error message when there is one, else the player's name with "was kicked."
                launcher.OnUi(delegate { launcher.Status(error ?? player.Name + " was kicked."); });
            });
        }

        void BanEverywhere(PanelPlayer player)
        {
            string token = banTokenBox.Text.Trim(), url = launcher.Settings.BanUrl;
            // The full hardware hash is sent when the panel gave one, else the short Hwid.
            string hash = player.HwFull.Length > 0 ? player.HwFull : player.Hwid;
            string reason = "Banned on " + nameBox.Text;
            bool unban = player.HwBanned;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // A null answer from the ban service is reported as "done", anything else as its
                // own words.
                string answer = unban ? SeltavoBans.Remove(url, token, hash) : SeltavoBans.Add(url, token, hash, reason);
                launcher.OnUi(delegate { launcher.Status(player.Name + ": " + (answer ?? "done")); });
            });
        }

        // The address is known: the master is asked at once, and the router and relay asked for open now.
        void ShowBound(IPEndPoint address)
        {
            bound = address;
            addressText.Text = "Bound to " + address;
            // The master check is due at once, not a minute later.
            nextCheck = DateTime.UtcNow;
            if (routerBox.IsChecked == true) OpenRouter();
            if (relayBox.IsChecked == true) OpenRelay();
        }

        void RouterClicked()
        {
            // Unticked: the fields are cleared at once, and a port that was open is closed on the
            // pool, with the router's words or a confirmation as the status.
            if (routerBox.IsChecked != true)
            {
                UpnpGateway old = gateway;
                int port = routerPort;
                gateway = null;
                routerPort = 0;
                external = null;
                routerText.Text = "";
                if (old != null)
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        string error = CloseRouter(old, port);
                        launcher.OnUi(delegate { launcher.Status(error ?? "The port is closed on the router."); });
                    });
            }
            else if (bound != null) OpenRouter();
            else launcher.Status("The port is opened on the router once your server runs and has bound it.");
        }

        // Another PC holding the port keeps it: that is said, not overwritten.
        void OpenRouter()
        {
            // held makes an answer for a server let go meanwhile close the mapping it just made.
            int held = run;
            IPEndPoint at = bound;
            // The box stays disabled until the answer, so a second click cannot start another
            // open.
            routerBox.IsEnabled = false;
            launcher.Status("Opening port " + at.Port + " on the router...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpnpGateway found = null;
                IPAddress address = null;
                bool opened = false;
                string error = null;
                try
                {
                    found = UpnpGateway.Find(at.Address, RouterWaitMs);
                    // A port mapped to nobody, or already to this PC's bound address, may be
                    // opened; a port mapped to another address is left as it is.
                    string holder = found == null ? null : found.MappedTo(at.Port);
                    if (found == null) error = "No router answered.";
                    else if (!string.IsNullOrEmpty(holder) && holder != at.Address.ToString())
                        error = "Port " + at.Port + " on the router already goes to " + holder + ".";
                    else
                    {
                        found.Open(at.Port, at.Address, LeaseSeconds);
                        opened = true;
                        // The external address is asked for only after the port opened; routerText
                        // mentions it only when one came back.
                        address = found.ExternalAddress();
                    }
                }
                catch (Exception e) when (e is UpnpException || e is SocketException)
                {
                    error = e.Message;
                }
                launcher.OnUi(delegate
                {
                    routerBox.IsEnabled = true;
                    if (held != run)
                    {
                        // The mapping made for a server that is gone is closed again at once, on
                        // the pool.
                        if (opened) ThreadPool.QueueUserWorkItem(delegate { CloseRouter(found, at.Port); });
                        return;
                    }
                    if (opened)
                    {
                        gateway = found;
                        routerPort = at.Port;
                        external = address;
                        routerText.Text = "Port " + at.Port + " is open on " + (found.Model.Length > 0 ? found.Model : "the router")
                            + (address != null ? "; your public address is " + address + "." : ".");
                        // A fresh router address changes the join address, so the master is asked
                        // again at once.
                        nextCheck = DateTime.UtcNow;
                    }
                    else routerBox.IsChecked = false;
                    launcher.Status(error ?? "The port is open on the router.");
                });
            });
        }

        // Null when the port closed, else the router's words.
        static string CloseRouter(UpnpGateway router, int port)
        {
            try
            {
                router.Close(port);
                return null;
            }
            catch (UpnpException e)
            {
                return e.Message;
            }
        }

        void RelayClicked()
        {
            // The typed relay address is saved first, also when the relay is being turned off.
            Keep();
            if (relayBox.IsChecked != true)
            {
                RelayTunnel old = relay;
                relay = null;
                reach = "";
                relayText.Text = "";
                // The old tunnel is closed on the pool; a tunnel still opening is closed by
                // OpenRelay itself when it comes back, since relayBox is off.
                if (old != null) ThreadPool.QueueUserWorkItem(delegate { old.Dispose(); });
            }
            else if (bound != null) OpenRelay();
            else launcher.Status("The relay is opened once your server runs and has bound its port.");
        }

        void OpenRelay()
        {
            int held = run;
            IPEndPoint at = bound;
            string game = serverFor;
            // The address text and the public flag are read on the UI thread, before the pool work
            // starts.
            string typed = relayAddressBox.Text;
            bool listed = publicBox.IsChecked == true;
            relayBox.IsEnabled = false;
            launcher.Status("Opening the relay...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                RelayTunnel opened = null;
                bool? reachable = null;
                string error = null;
                try
                {
                    // ParseRelay returning null for the typed text means no relay is opened, and
                    // the message asks for an address.
                    IPEndPoint address = RelayTunnel.ParseRelay(typed);
                    if (address == null) error = "Type the relay's address first.";
                    else
                    {
                        string host;
                        int port;
                        Game.MasterServer(game, out host, out port);
                        // The tunnel is given the bound address and port, the public flag and the
                        // folder's master server as "host:port".
                        opened = RelayTunnel.Open(address, at, at.Port, listed, host + ":" + port.ToString(CultureInfo.InvariantCulture), RelayWaitMs);
                        // The probe gives true, false, or null when the relay did not answer;
                        // Reach turns each into its sentence.
                        reachable = opened.Probe(at.Port, ProbeWaitMs);
                    }
                }
                catch (Exception e) when (e is RelayException || e is SocketException || e is IOException || e is UnauthorizedAccessException)
                {
                    error = e.Message;
                }
                launcher.OnUi(delegate
                {
                    relayBox.IsEnabled = true;
                    if (held != run)
                    {
                        // A tunnel opened for a server that is gone is closed at once, on the
                        // pool.
                        if (opened != null) ThreadPool.QueueUserWorkItem(delegate { opened.Dispose(); });
                        return;
                    }
                    if (opened == null)
                    {
                        // A failure unticks the box and shows why, and relay stays null.
                        relayBox.IsChecked = false;
                        launcher.Status(error);
                        return;
                    }
                    relay = opened;
                    reach = Reach(reachable);
                    nextCheck = DateTime.UtcNow;
                    ShowRelay();
                    launcher.Status("Your server is reached through the relay.");
                });
            });
        }

        static string Reach(bool? reachable)
        {
            // Each sentence starts with a space, since ShowRelay appends it to its own text.
            if (reachable == null) return " The relay did not answer the probe of your server's port.";
            return reachable.Value ? " Your server's port is reachable." : " Your server's port is not reachable.";
        }

        void ShowRelay()
        {
            // The packet counters are 64-bit and read with Interlocked.Read, so a value changing
            // on another thread is never read half-written.
            relayText.Text = "Players join at " + new IPEndPoint(relay.Relay.Address, relay.PublicPort) + ". The relay sees you as "
                + relay.SeenAs + (relay.Alive ? "" : ", but has gone quiet") + ". " + relay.Players + " players, "
                + Interlocked.Read(ref relay.PacketsIn) + " packets in, " + Interlocked.Read(ref relay.PacketsOut) + " out." + reach;
        }

        // The address players join at: the relay's, the router's public one, the one the master check looked up, else
        // the bound one.
        IPEndPoint JoinAt()
        {
            // The relay's public endpoint comes first, then the router's public address with the
            // bound port; callers only ask once bound is known.
            if (relay != null) return new IPEndPoint(relay.Relay.Address, relay.PublicPort);
            if (external != null) return new IPEndPoint(external, bound.Port);
            return publicAt ?? bound;
        }

        // Whether the master lists a public server, and whether the relay still reaches the port. The router's lease
        // is renewed each time, long before it runs out.
        void Check()
        {
            // The next Check is scheduled before this one starts, so a slow answer does not make
            // Tick start another.
            checking = true;
            nextCheck = DateTime.UtcNow + CheckEvery;
            int held = run;
            string game = serverFor;
            IPEndPoint at = bound;
            bool listed = publicBox.IsChecked == true;
            RelayTunnel tunnel = relay;
            UpnpGateway router = gateway;
            int routerAt = routerPort;
            // A known join address comes only from the relay or the router; without them the
            // master check works out its own address below.
            IPEndPoint known = relay != null || external != null ? JoinAt() : null;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string renewError = null;
                if (router != null)
                    try { router.Open(routerAt, at.Address, LeaseSeconds); }
                    catch (Exception e) when (e is UpnpException || e is SocketException) { renewError = e.Message; router = null; }
                IPEndPoint join = null;
                bool? onMaster = null;
                string error = null;
                if (listed)
                {
                    // Without a relay or a router, the cached public address with the bound port
                    // is used, or the bound address itself when there is none.
                    join = known ?? new IPEndPoint(ServerListing.CachedPublicAddress() ?? at.Address, at.Port);
                    try { onMaster = ServerListing.OnMaster(game, join); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { error = e.Message; }
                }
                // The probe runs only with a relay, and gives null without one.
                bool? reachable = tunnel == null ? null : tunnel.Probe(at.Port, ProbeWaitMs);
                launcher.OnUi(delegate
                {
                    checking = false;
                    // A port let go meanwhile is closed again.
                    if (router != null && (held != run || router != gateway)) ThreadPool.QueueUserWorkItem(delegate { CloseRouter(router, routerAt); });
                    if (held != run) return;
                    if (renewError != null) launcher.Status(renewError);
                    if (listed)
                    {
                        // publicAt is kept only when no relay or router gave the join address, so
                        // JoinAt can use it for a server reached directly.
                        if (known == null) publicAt = join;
                        listingText.Text = error ?? (onMaster == null ? "The master server did not answer."
                            : onMaster.Value ? "The master server lists your server as " + join + "."
                            : "The master server does not list " + join + " yet.");
                    }
                    // The probe's sentence is kept only when the relay checked is still the
                    // current one, not one replaced meanwhile.
                    if (tunnel != null && tunnel == relay)
                    {
                        reach = Reach(reachable);
                        ShowRelay();
                    }
                });
            });
        }

        void CopyLink()
        {
            // Only a running server with a known bound address has a link; JoinAt then picks the
            // address players join at.
            IPEndPoint join = server == null || bound == null ? null : JoinAt();
            if (join == null)
            {
                launcher.Status("Your server's address is not known yet.");
                return;
            }
            try
            {
                // Links.Make turns the "ip:port" text into the link placed on the clipboard.
                Clipboard.SetText(Links.Make(join.ToString()));
                launcher.Status("Link to join " + join + " copied.");
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                launcher.Status("The clipboard is busy. Try again.");
            }
        }
    }
}
