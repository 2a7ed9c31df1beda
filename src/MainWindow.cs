/*
 * Builds the launcher's main window from a loaded layout. It connects the layout's named controls
 * to one shared Launcher and to one view object per page. A ContentControl shows one view at a
 * time, picked through the home button, three sections with their own tab rows, and a clans
 * section. Section and tab radio buttons drive each other: checking a tab checks its section, and
 * checking a section shows whichever of its tabs is checked. Work done off the UI thread, such as
 * update checks and link messages, comes back through the Dispatcher. The name box is kept free of
 * brackets, capped to the clan's limit, and sent to the clan after a typing pause.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using IntPtr = System.IntPtr;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace JalsaNex
{
    /// <summary>
    /// The launcher's main window: the title row, the navigation and the views it shows.
    /// </summary>
    public sealed class MainWindow : Window
    {
        readonly Launcher launcher;
        readonly FrameworkElement root;
        readonly ContentControl page;
        readonly PlayView play;
        readonly HomeView home;
        readonly MarketView market;
        readonly ModsView mods;
        readonly MapsView maps;
        readonly ConfigView config;
        /// <summary>
        /// The three ConfigView fields differ only in the Page they were built with; config is the
        /// Game page and is shown when no other settings tab is checked.
        /// </summary>
        readonly ConfigView graphicsPage;
        readonly ConfigView controlsPage;
        readonly HostView host;
        readonly ReportsView reports;
        readonly ClanDirectory clans;
        readonly ClansView clansView;
        readonly TextBox nameBox;
        readonly CheckBox windowedBox;
        readonly TextBlock statusText;
        readonly TextBlock versionText;
        readonly RadioButton navMultiplayer;
        readonly RadioButton navMods;
        readonly RadioButton navSettings;
        readonly RadioButton navClans;
        readonly TextBlock clanTagText;
        readonly Border avatarLogo;
        /// <summary>
        /// Debounces renames: every edit of the name box restarts it, so RenameInClan runs only
        /// once typing has paused for 1.2 seconds.
        /// </summary>
        readonly DispatcherTimer renameTimer;
        /// <summary>
        /// True while a rename request is waiting for its answer, so at most one request is in
        /// flight.
        /// </summary>
        bool renaming;
        readonly FrameworkElement modsTabs;
        readonly FrameworkElement serverTabs;
        readonly RadioButton tabHost;
        readonly RadioButton tabMarket;
        readonly RadioButton tabMaps;
        readonly FrameworkElement settingsTabs;
        readonly RadioButton tabReports;
        readonly RadioButton tabGraphics;
        readonly RadioButton tabControls;

        public MainWindow(Settings settings)
        {
            Title = "JalsaNex";
            Width = 1180;
            Height = 740;
            MinWidth = 980;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The cast unboxes the resource, so the application resources must hold a Color under
            // this key or the constructor throws.
            Background = new SolidColorBrush((Color)System.Windows.Application.Current.Resources["WindowColor"]);
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Foreground = Xaml.Brush("Text2");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // Our own title row and buttons, with resize borders and no glass frame.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 56,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            // Every control lookup below searches this tree, so it has to be loaded and set before
            // any of them.
            root = Xaml.Load<FrameworkElement>("MainWindow.xaml");
            Content = root;

            launcher = new Launcher(settings, this);
            // The lambda reads statusText when it is called, not now, so assigning the field a few
            // lines later is enough.
            launcher.Status = text => statusText.Text = text;
            launcher.FolderChanged += GameFolderChanged;
            launcher.GameCrashed += GameCrashed;

            page = Xaml.Find<ContentControl>(root, "Page");
            nameBox = Xaml.Find<TextBox>(root, "NameBox");
            windowedBox = Xaml.Find<CheckBox>(root, "WindowedBox");
            statusText = Xaml.Find<TextBlock>(root, "StatusText");
            Xaml.Find<Image>(root, "LogoImage").Source = Xaml.Picture("logo.png");
            versionText = Xaml.Find<TextBlock>(root, "VersionText");
            Xaml.Find<Image>(root, "HeaderImage").Source = Xaml.Picture("header.jpg");
            Icon = Xaml.Picture("icon.ico");
            navMultiplayer = Xaml.Find<RadioButton>(root, "NavMultiplayer");
            navMods = Xaml.Find<RadioButton>(root, "NavMods");
            navSettings = Xaml.Find<RadioButton>(root, "NavSettings");
            navClans = Xaml.Find<RadioButton>(root, "NavClans");
            clanTagText = Xaml.Find<TextBlock>(root, "ClanTagText");
            avatarLogo = Xaml.Find<Border>(root, "AvatarLogo");
            modsTabs = Xaml.Find<FrameworkElement>(root, "ModsTabs");
            serverTabs = Xaml.Find<FrameworkElement>(root, "ServerTabs");
            tabHost = Xaml.Find<RadioButton>(root, "TabHost");
            tabMarket = Xaml.Find<RadioButton>(root, "TabMarket");
            tabMaps = Xaml.Find<RadioButton>(root, "TabMaps");
            settingsTabs = Xaml.Find<FrameworkElement>(root, "SettingsTabs");
            tabReports = Xaml.Find<RadioButton>(root, "TabReports");
            tabGraphics = Xaml.Find<RadioButton>(root, "TabGraphics");
            tabControls = Xaml.Find<RadioButton>(root, "TabControls");

            // Views get delegates instead of values, so they read the current name and windowed
            // state each time they need them. PlayerName checks clans for null because clans is
            // assigned only on the next line.
            play = new PlayView(launcher, PlayerName, () => windowedBox.IsChecked == true);
            clans = new ClanDirectory(launcher);
            play.SetClans(clans);
            clansView = new ClansView(launcher, clans, () => nameBox.Text, OwnServer);
            // The title row's tag, logo and name limit are redrawn on every change to the clan
            // directory.
            clans.Changed += ShowClanTag;
            launcher.GameStarting += PrepareGame;
            clanTagText.MouseLeftButtonUp += delegate { navClans.IsChecked = true; };
            market = new MarketView(launcher);
            mods = new ModsView(launcher);
            // A map chosen in the maps view switches to the server list and searches it for that
            // map.
            maps = new MapsView(launcher, () => windowedBox.IsChecked == true,
                map => { OpenTab("TabServers"); play.Search(map); });
            config = new ConfigView(launcher, () => windowedBox.IsChecked == true, ConfigView.Page.Game);
            graphicsPage = new ConfigView(launcher, () => windowedBox.IsChecked == true, ConfigView.Page.Graphics);
            controlsPage = new ConfigView(launcher, () => windowedBox.IsChecked == true, ConfigView.Page.Controls);
            host = new HostView(launcher, clans);
            reports = new ReportsView(launcher);
            home = new HomeView(launcher, play, () => windowedBox.IsChecked == true,
                StartGame, OpenTab, info => { OpenTab("TabServers"); play.Pick(info); });

            Xaml.Find<Button>(root, "HomeButton").Click += delegate { ShowHome(); };
            navMultiplayer.Checked += delegate { ShowServersTab(); };
            // When the section is already checked, the tab is shown directly. Otherwise checking
            // the section raises its own Checked handler, which shows whichever tab is checked.
            // Example: checking TabHost while Mods is shown checks navMultiplayer, and
            // ShowServersTab then finds tabHost checked and shows the host view.
            foreach (string tab in new[] { "TabServers", "TabHost" })
                Xaml.Find<RadioButton>(root, tab).Checked += delegate
                {
                    if (navMultiplayer.IsChecked == true) ShowServersTab();
                    else navMultiplayer.IsChecked = true;
                };
            navMods.Checked += delegate { ShowModsTab(); };
            navSettings.Checked += delegate { ShowSettingsTab(); };
            navClans.Checked += delegate { clansView.Activate(); Show(clansView.Root); };
            foreach (string tab in new[] { "TabGame", "TabGraphics", "TabControls", "TabReports" })
                Xaml.Find<RadioButton>(root, tab).Checked += delegate
                {
                    if (navSettings.IsChecked == true) ShowSettingsTab();
                    else navSettings.IsChecked = true;
                };
            foreach (string tab in new[] { "TabMods", "TabMarket", "TabMaps" })
                Xaml.Find<RadioButton>(root, tab).Checked += delegate
                {
                    if (navMods.IsChecked == true) ShowModsTab();
                    else navMods.IsChecked = true;
                };
            // ShowHome unchecks all four sections, so a later click on any of them raises Checked
            // again.
            ShowHome();

            Xaml.Find<Button>(root, "PlayButton").Click += delegate { StartGame(); };
            Xaml.Find<Button>(root, "MinimizeButton").Click += delegate { WindowState = WindowState.Minimized; };
            Xaml.Find<Button>(root, "MaximizeButton").Click += delegate { WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized; };
            Xaml.Find<Button>(root, "CloseButton").Click += delegate { Close(); };

            // This runs before the TextChanged handler is attached, so loading the saved name
            // neither strips brackets nor starts the rename timer.
            nameBox.Text = settings.Name;
            renameTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            renameTimer.Tick += delegate { RenameInClan(); };
            nameBox.TextChanged += delegate
            {
                string before = nameBox.Text;
                // Stop and Start together restart the interval, so each keystroke pushes the
                // rename back by another 1.2 seconds.
                renameTimer.Stop(); renameTimer.Start();
                if (before.IndexOf('[') < 0 && before.IndexOf(']') < 0) return;
                // No brackets in a shown name: the clan tag is added separately.
                int caret = nameBox.CaretIndex;
                // Counts the brackets before the caret so the caret stays on the same character.
                // Example: "ab[c" with the caret at 4 removes one bracket, which gives "abc" with
                // the caret at 3. Setting Text raises this handler again, and that second pass
                // finds no brackets and returns.
                int removed = before.Substring(0, Math.Min(caret, before.Length)).Count(c => c == '[' || c == ']');
                nameBox.Text = before.Replace("[", "").Replace("]", "");
                nameBox.CaretIndex = Math.Max(0, Math.Min(caret - removed, nameBox.Text.Length));
            };
            windowedBox.IsChecked = settings.Windowed;

            Loaded += delegate
            {
                // The download callback ignores its error argument and refreshes the graphics page
                // in every case.
                if (settings.GraphicsFix && !GraphicsFix.Cached)
                    launcher.DownloadGraphicsFix(error => graphicsPage.Activate());
                launcher.FindGameFolder();
                play.RefreshServers();
                clans.Refresh();
                if (settings.StartMenuEntry) { AddToStartMenu(); RegisterLinks(); }
                if (settings.AutoUpdate) CheckUpdates(settings);
                // Uses the same address fallback as CheckUpdates. Its results reach the UI only
                // through Dispatcher.BeginInvoke, because the check runs away from the UI thread.
                Integrity.StartCheck(settings.UpdateUrl.Length > 0 ? settings.UpdateUrl : "https://updates.example/seltavo/", settings.UpdateSerial,
                    launcher.HasGame ? launcher.GameFolder : null, launcher.Status,
                    action => Dispatcher.BeginInvoke(action));
            };
        }

        /// <summary>
        /// Checks for updates in the background, at the address from the settings or the default one.
        /// </summary>
        void CheckUpdates(Settings settings)
        {
            // All inputs are read on the UI thread before queuing, so the worker touches neither
            // the settings nor the launcher.
            string url = settings.UpdateUrl.Length > 0 ? settings.UpdateUrl : "https://updates.example/seltavo/";
            long seen = settings.UpdateSerial;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            string exe = Updater.LauncherExe;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Updater.Result result = null;
                string problem = null;
                // The last argument is a fixed string passed to Updater.Run unchanged.
                try { result = Updater.Run(url, seen, game, exe, "RUNTMSAAAABx/fdAtbR+7wcgmrHteaOOsRd+4ZUVtt1P8b+AajR3UTcnD27Id1pSFMp9nIxH1lHygWoLEqxVmoZ7UBBOpk4I"); }
                catch (Exception ex) when (ex is WebException || ex is IOException
                    || ex is UnauthorizedAccessException || ex is CryptographicException
                    || ex is InvalidDataException || ex is FormatException
                    || ex is InvalidOperationException || ex is ArgumentException) { problem = ex.Message; }
                // Back on the UI thread, the stored serial only moves forward and is saved as soon
                // as it grows.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (result != null && result.Serial > settings.UpdateSerial) { settings.UpdateSerial = result.Serial; settings.Save(); }
                    // Status priority: files updated first, then a waiting message, then a failure
                    // only if its message mentions "signed" or "older". Any other failure is not
                    // shown.
                    if (result != null && result.Done.Count > 0)
                        launcher.Status("Updated: " + string.Join(", ", result.Done.ToArray()) + ".");
                    else if (result != null && result.Waiting != null) launcher.Status(result.Waiting);
                    else if (problem != null && (problem.Contains("signed") || problem.Contains("older")))
                        launcher.Status("Update refused: " + problem);
                }));
            });
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The window handle exists only from this point, so the message hook cannot be added
            // any earlier.
            base.OnSourceInitialized(e);
            // A window that is already open learns about a link like this.
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source != null) source.AddHook(LinkMessage);
        }

        IntPtr LinkMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Links.Received returns null for messages that carry no link. In that case handled
            // stays false and WPF processes the message as usual.
            string link = Links.Received(message, lParam);
            if (link == null) return IntPtr.Zero;
            handled = true;
            // Joining is deferred through the dispatcher so the message returns at once; the
            // sender receives 1.
            Dispatcher.BeginInvoke(new Action(delegate { JoinLink(link); }));
            return new IntPtr(1);
        }

        /// <summary>
        /// Comes to the window: it shows the servers by that address.
        /// </summary>
        public void JoinLink(string link)
        {
            // Links that yield no address are ignored without bringing the window forward.
            string address = Links.Address(link);
            if (address == null) return;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            OpenTab("TabServers");
            play.JoinAddress(address);
        }

        void RegisterLinks()
        {
            // Registration fails silently on permission or file errors, and the launcher runs on
            // without it.
            try { Links.Register(Assembly.GetExecutingAssembly().Location); }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
            { }
        }

        /// <summary>
        /// Some small part of the window, for example a button: looked up in the
        /// window itself first, then in each view.
        /// </summary>
        public object Find(string name)
        {
            // The window's own tree is searched first and the first match wins, so a name that
            // also exists in a view resolves to the window's element.
            foreach (FrameworkElement view in new FrameworkElement[] { root, home.Root, play.Root, host.Root,
                market.Root, mods.Root, maps.Root, config.Root, graphicsPage.Root, controlsPage.Root,
                reports.Root, clansView.Root })
            {
                object found = view.FindName(name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Takes the logo that has downloaded for the clan editor shown now.
        /// </summary>
        public void UseClanLogo(string path)
        {
            clansView.UseLogo(path);
        }

        /// <summary>
        /// The clan view's last message in brackets, or empty when there is none.
        /// </summary>
        public string ClanMessage
        {
            // Example: a message "kicked" gives " (kicked)", with a leading space, ready to be
            // appended to other text.
            get { return clansView.Message.Length > 0 ? " (" + clansView.Message + ")" : ""; }
        }

        /// <summary>
        /// The big part of the window, the one the buttons on the title change.
        /// </summary>
        public FrameworkElement Shown { get { return (FrameworkElement)page.Content; } }

        void Show(FrameworkElement view)
        {
            page.Content = view;
            // The tab rows follow the shown view. The home and clans views hide all three rows.
            serverTabs.Visibility = view == play.Root || view == host.Root ? Visibility.Visible : Visibility.Collapsed;
            modsTabs.Visibility = view == market.Root || view == mods.Root || view == maps.Root ? Visibility.Visible : Visibility.Collapsed;
            settingsTabs.Visibility = view == config.Root || view == graphicsPage.Root || view == controlsPage.Root || view == reports.Root
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The launcher in the start menu, so it is found the way it is usual.
        /// </summary>
        void AddToStartMenu()
        {
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                // The status line is written only when Ensure returns true; errors from files,
                // permissions or COM are swallowed.
                if (StartMenu.Ensure(StartMenu.Folder, exe))
                    launcher.Status("Added to the Start menu as \"IGI 2 JalsaNex\".");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is COMException) { }
        }

        void ShowHome()
        {
            navMultiplayer.IsChecked = false;
            navMods.IsChecked = false;
            navSettings.IsChecked = false;
            navClans.IsChecked = false;
            // The home view is activated before it is shown, like the other views apart from the
            // host and player list.
            home.Activate();
            Show(home.Root);
        }

        /// <summary>
        /// From the home view and such: selects the tab, and the section it
        /// belongs to; when both are selected already the tab is shown again.
        /// </summary>
        void OpenTab(string tab)
        {
            // Any name not listed here, including the game, graphics, controls and reports tabs,
            // goes to the settings section.
            switch (tab)
            {
                case "TabServers": case "TabHost":
                    OpenTab(tab, navMultiplayer, ShowServersTab); break;
                case "TabMods": case "TabMarket": case "TabMaps":
                    OpenTab(tab, navMods, ShowModsTab); break;
                default:
                    OpenTab(tab, navSettings, ShowSettingsTab); break;
            }
        }

        void OpenTab(string tab, RadioButton section, Action show)
        {
            RadioButton button = Xaml.Find<RadioButton>(root, tab);
            // When both are checked already, no Checked event would fire, so the page is shown
            // directly. When only the tab is checked, checking the section raises its handler.
            // Otherwise checking the tab raises the tab handler, which then checks the section.
            if (button.IsChecked == true && section.IsChecked == true) show();
            else if (button.IsChecked == true) section.IsChecked = true;
            else button.IsChecked = true;
        }

        void ShowSettingsTab()
        {
            // Tabs are tested in this order, and the Game page is the fallback when none of the
            // three is checked.
            if (tabReports.IsChecked == true) { reports.Activate(); Show(reports.Root); }
            else if (tabGraphics.IsChecked == true) { graphicsPage.Activate(); Show(graphicsPage.Root); }
            else if (tabControls.IsChecked == true) { controlsPage.Activate(); Show(controlsPage.Root); }
            else { config.Activate(); Show(config.Root); }
        }

        void ShowServersTab()
        {
            // The player list is shown without any activation call; the host view is activated
            // after it is shown.
            if (tabHost.IsChecked == true) { Show(host.Root); host.Activate(); }
            else Show(play.Root);
        }

        void ShowModsTab()
        {
            if (tabMarket.IsChecked == true) { market.Activate(); Show(market.Root); }
            else if (tabMaps.IsChecked == true) { maps.Activate(); Show(maps.Root); }
            else { mods.Reload(); Show(mods.Root); }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // A maximized window reaches past the edge of the screen by its frame.
            root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            // The maximize button shows the restore glyph while maximized.
            ((Button)root.FindName("MaximizeButton")).Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // F5 refreshes the servers only while the server list is the shown page; on other
            // pages the key passes through.
            if (e.Key == Key.F5 && page.Content == play.Root) { play.RefreshServers(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Saving happens before base.OnClosing, so the settings are written even if a Closing
            // handler then cancels.
            SaveSettings();
            base.OnClosing(e);
        }

        void SaveSettings()
        {
            // The clan tag is taken off before cleaning, so only the bare player name is stored.
            launcher.Settings.Name = Game.CleanName(Clans.BaseName(clans.Tag, nameBox.Text));
            launcher.Settings.Windowed = windowedBox.IsChecked == true;
            play.SaveSettings();
            reports.SaveSettings();
            launcher.Settings.Save();
        }

        void StartGame()
        {
            // Saving first means the launcher and the game see the name and windowed choice as
            // they are now. The second argument is "Window" when windowed and empty otherwise.
            SaveSettings();
            launcher.Start(Game.ExeName, windowedBox.IsChecked == true ? "Window" : "", "IGI 2 started.", true);
        }

        /// <summary>
        /// The game folder has been found or changed: the title row and all views follow it.
        /// </summary>
        void GameFolderChanged()
        {
            // The name from the game's own settings fills the box only when it is empty or blank.
            if (launcher.HasGame)
            {
                // The name that is in the game's own settings, when none has been written yet.
                if (nameBox.Text.Trim().Length == 0) nameBox.Text = Game.ConfiguredName(launcher.GameFolder);
                versionText.Text = Versions(launcher.GameFolder);
                versionText.ToolTip = launcher.GameFolder;
            }
            else
            {
                versionText.Text = "Game folder not set";
                versionText.ToolTip = "Settings, Game, Change folder";
            }
            // Each view is told the folder changed, and the clan file is written into the new
            // folder.
            config.GameFolderChanged();
            graphicsPage.GameFolderChanged();
            controlsPage.GameFolderChanged();
            market.GameFolderChanged();
            maps.GameFolderChanged();
            host.GameFolderChanged();
            home.GameFolderChanged();
            // The clan's file inside the game folder.
            clans.WriteGameFile();
            if (page.Content == mods.Root) mods.Reload();
            // Before loading, the Loaded handler refreshes the servers itself, so here a refresh
            // is done only once the window is up.
            if (IsLoaded) play.RefreshServers();
        }
        string PlayerName()
        {
            MyClan mine = clans == null ? null : clans.Mine;
            // Without a clan, null tag and clan name are passed, and the result rests on the typed
            // text alone.
            return Clans.FullName(mine == null ? null : mine.Clan.Tag, nameBox.Text, mine == null ? null : mine.Name);
        }

        /// <summary>
        /// The listed address of the first server that has one.
        /// </summary>
        string OwnServer()
        {
            // Servers are checked in list order, and null is returned when none has a listed
            // address.
            foreach (ServerInfo server in play.Servers)
                if (server.ListedAddress != null) return server.ListedAddress.ToString();
            return null;
        }

        /// <summary>
        /// Shows the clan of the player in the title row, with its own logo.
        /// </summary>
        void ShowClanTag()
        {
            string tag = clans.Tag;
            // A null tag hides the tag text, and the empty text goes with it.
            clanTagText.Text = tag == null ? "" : "[" + tag + "]";
            clanTagText.Visibility = tag == null ? Visibility.Collapsed : Visibility.Visible;
            // The clan's logo instead of the default glyph.
            Brush logo = clans.Mine == null ? null : clans.Logo(clans.Mine.Clan);
            avatarLogo.Background = logo;
            avatarLogo.Visibility = logo == null ? Visibility.Collapsed : Visibility.Visible;
            // Exactly one of the clan logo and the default glyph is visible.
            Xaml.Find<TextBlock>(root, "AvatarGlyph").Visibility = logo != null ? Visibility.Collapsed : Visibility.Visible;

            string shown = Clans.BaseName(tag, nameBox.Text);
            // The box's limit depends on the tag and on the clan's own name, so it is recomputed
            // on every clan change.
            nameBox.MaxLength = Clans.MaxBaseName(tag, clans.Mine == null ? null : clans.Mine.Name);
            // Example: with a limit of 10, the name "abcdefghij k" is cut to "abcdefghij", and
            // TrimEnd drops any space left at the cut. Changing the text restarts the rename timer
            // through TextChanged.
            if (shown.Length > nameBox.MaxLength) shown = shown.Substring(0, nameBox.MaxLength).TrimEnd();
            if (nameBox.Text != shown) nameBox.Text = shown;
        }

        /// <summary>
        /// Just before the game starts: the game's own settings get the name that
        /// the server will know, and the clan gets the name across if it has changed.
        /// </summary>
        void PrepareGame()
        {
            string playerName = PlayerName();
            // If the game's settings cannot be written, the game starts with the name it had
            // before.
            try { Game.SetConfiguredName(launcher.GameFolder, playerName); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            clans.WriteGameFile();
            RenameInClan();
        }

        /// <summary>
        /// Sends the player's changed name to the clan, a short while after typing
        /// stops, and not while a rename is still on its way.
        /// </summary>
        void RenameInClan()
        {
            // Stopped here as well, so a direct call from PrepareGame or from an answer does not
            // run again once the timer fires.
            renameTimer.Stop();
            MyClan mine = clans.Mine;
            // Only one rename is sent at a time; a change made while one is on its way goes out
            // after the answer.
            if (mine == null || renaming) return;
            string newName = Clans.BaseName(mine.Clan.Tag, PlayerName());
            // An empty name, or one equal to the name the clan already holds, sends nothing.
            if (newName.Length == 0 || newName == Clans.BaseName(mine.Clan.Tag, mine.Name)) return;
            renaming = true;
            clans.Run("rename", new Dictionary<string, object> { { "player", newName } },
                answer => { renaming = false; clans.Use(answer, null);
                    launcher.Status("Your clan name is now " + Clans.RegisteredGameName(clans.Tag, clans.Mine.Name) + ".");
                    RenameInClan(); },
                error => { renaming = false; launcher.Status("Your clan name stays " + Clans.RegisteredGameName(mine.Clan.Tag, mine.Name) + ": " + error.Message); });
        }

        /// <summary>
        /// The lines for the top bar: the version of the game itself from the
        /// file igi2.exe, and of the Seltavo parts from the file that says them.
        /// </summary>
        static string Versions(string game)
        {
            string patch = Path.Combine(game, "plugins\\igi2_unified.dll");
            string seltavo = File.Exists(patch) ? Mods.SeltavoVersion(patch) : null;
            string exe = Game.ExeVersion(game);
            // An empty game version leaves no game part, so the text then starts with the patch
            // part and has no leading spaces.
            string text = exe.Length > 0 ? "IGI 2 " + exe : "";
            // A Seltavo file with no version reads "patch", and the three spaces separate it from
            // the game's version when both are present.
            if (seltavo != null) text += (text.Length > 0 ? "   " : "") + "Seltavo " + (seltavo.Length > 0 ? seltavo : "patch");
            return text;
        }

        void GameCrashed(CrashInfo crash)
        {
            launcher.Status("IGI 2 closed with an error: " + crash.Summary);
            // A minimized window is restored before the dialog opens.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            if (Dialog.Ask(this, "IGI 2 closed with an error",
                crash.Summary + "\n\nReport it to the Seltavo team? You can check the report first."))
            {
                // Checking the tab before the section means the section's handler finds the
                // reports tab checked and shows it. If the section is already checked, the tab's
                // own handler shows it. The report is then prepared in that view.
                tabReports.IsChecked = true; navSettings.IsChecked = true;
                reports.Prepare(crash);
            }
        }
    }
}
