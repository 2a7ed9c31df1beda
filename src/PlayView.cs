using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JalsaNex {
    // The PLAY section: the server browser.
    //
    // How a list builds up:
    //   1. Ask the master server for the addresses of its servers.
    //   2. Ask every one of those servers, and the player's favourites, "what is going on?" - GameSpy queries.
    //   3. Whoever answers gets a row. A favourite that stays silent shows as unanswered, at the bottom
    //      of the list.
    internal sealed class PlayView {
        public readonly FrameworkElement Root;

        private readonly Launcher launcher;
        private readonly Func<string> playerName;
        private readonly Func<bool> windowed;
        private ClanDirectory clans;
        private readonly List<ServerInfo> servers = new List<ServerInfo>();
        private readonly ObservableCollection<ServerRow> rows = new ObservableCollection<ServerRow>();
        private readonly ListBox serverList;
        private readonly TextBox searchBox, addressBox;
        private readonly PasswordBox passwordBox;
        private readonly CheckBox hideEmptyBox, favouritesBox;
        private readonly Button refreshButton, favouriteButton;
        private readonly TextBlock favouriteGlyph, countText, emptyText;
        private readonly Popup addServerPopup;
        private readonly TextBox addServerBox;
        private readonly FrameworkElement noSelection;
        private readonly ScrollViewer details;
        private readonly Border mapPicture;
        private readonly Brush noPicture;
        private readonly Dictionary<string, Brush> thumbnails = new Dictionary<string, Brush>();
        private readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();
        private readonly Dictionary<string, string> countries = new Dictionary<string, string>();
        private readonly Dictionary<string, Brush> flags = new Dictionary<string, Brush>();
        private readonly HashSet<string> asking = new HashSet<string>();
        private bool refreshing, rebuildingRows;
        private readonly DispatcherTimer refreshTimer;

        public PlayView(Launcher launcher, Func<string> playerName, Func<bool> windowed) {
            this.launcher = launcher;
            this.playerName = playerName;
            this.windowed = windowed;
            Root = Xaml.Load<FrameworkElement>("PlayView.xaml");
            serverList = Xaml.Find<ListBox>(Root, "ServerList");
            searchBox = Xaml.Find<TextBox>(Root, "SearchBox");
            addressBox = Xaml.Find<TextBox>(Root, "AddressBox");
            passwordBox = Xaml.Find<PasswordBox>(Root, "PasswordBox");
            hideEmptyBox = Xaml.Find<CheckBox>(Root, "HideEmptyBox");
            favouritesBox = Xaml.Find<CheckBox>(Root, "FavouritesBox");
            refreshButton = Xaml.Find<Button>(Root, "RefreshButton");
            favouriteButton = Xaml.Find<Button>(Root, "FavouriteButton");
            favouriteGlyph = Xaml.Find<TextBlock>(Root, "FavouriteGlyph");
            addServerPopup = Xaml.Find<Popup>(Root, "AddServerPopup");
            addServerBox = Xaml.Find<TextBox>(Root, "AddServerBox");
            countText = Xaml.Find<TextBlock>(Root, "CountText");
            emptyText = Xaml.Find<TextBlock>(Root, "EmptyText");
            noSelection = Xaml.Find<FrameworkElement>(Root, "NoSelection");
            details = Xaml.Find<ScrollViewer>(Root, "Details");
            mapPicture = Xaml.Find<Border>(Root, "MapPicture");
            noPicture = Fill(Xaml.Picture("header.jpg"), false);

            serverList.ItemsSource = rows;
            // Rebuilding the rows clears and re-selects the list, which raises SelectionChanged;
            // without this guard each rebuild would rewrite the address box and redraw the details
            // for a selection the player never changed.
            serverList.SelectionChanged += delegate { if (!rebuildingRows) ShowSelected(true); };
            serverList.MouseDoubleClick += delegate { if (Selected() != null) Join(); };
            searchBox.TextChanged += delegate { ShowServers(); };
            hideEmptyBox.IsChecked = launcher.Settings.HideEmpty;
            favouritesBox.IsChecked = launcher.Settings.FavouritesOnly;
            hideEmptyBox.Click += delegate { ShowServers(); };
            favouritesBox.Click += delegate { ShowServers(); };
            addressBox.Text = launcher.Settings.Address;
            addressBox.TextChanged += delegate { UpdateFavouriteButton(); };
            refreshButton.Click += delegate { RefreshServers(); };
            // Reload the list every 30 seconds while the PLAY view is on screen - servers come and go, and somebody
            // who left the list open should not have to stare at its Refresh button.
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            refreshTimer.Tick += delegate {
                // Skipped while the view is hidden, the window is minimized, or the add-server
                // popup is open, so nobody is polling servers for a list no one is looking at and
                // the popup is not disturbed.
                if (Root.IsVisible && launcher.Owner.WindowState != WindowState.Minimized && !addServerPopup.IsOpen) RefreshServers(true);
            };
            Root.Loaded += delegate { refreshTimer.Start(); };
            Root.Unloaded += delegate { refreshTimer.Stop(); };
            favouriteButton.Click += delegate { ToggleFavourite(); };
            Xaml.Find<Button>(Root, "AddServerButton").Click += delegate {
                addServerBox.Text = "";
                addServerPopup.IsOpen = true;
            };
            addServerPopup.Opened += delegate { addServerBox.Focus(); };
            Xaml.Find<Button>(Root, "AddServerConfirm").Click += delegate { AddCustomServer(addServerBox.Text); };
            addServerBox.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Return) { AddCustomServer(addServerBox.Text); e.Handled = true; }
                else if (e.Key == Key.Escape) { addServerPopup.IsOpen = false; e.Handled = true; }
            };
            Xaml.Find<Button>(Root, "CopyButton").Click += delegate {
                IPEndPoint address = Game.ParseAddress(addressBox.Text);
                if (address != null) {
                    Clipboard.SetText(Links.Invite(Format(address)));
                    launcher.Status("Invite link for " + Format(address) + " copied.");
                }
            };
            Xaml.Find<Button>(Root, "JoinButton").Click += delegate { Join(); };
            Xaml.Find<Button>(Root, "DetailClanDiscord").Click += delegate(object sender, RoutedEventArgs e) { Clans.OpenDiscord(((Button)sender).Tag as string); };
            UpdateFavouriteButton();
        }

        // The clans that run servers; the list is rebuilt whenever they change.
        public void SetClans(ClanDirectory directory) {
            this.clans = directory;
            clans.Changed += ShowServers;
        }

        public void Search(string text) { searchBox.Text = text; }
        public void JoinAddress(string address) { serverList.SelectedItem = null; addressBox.Text = address; Join(); }

        // Selects that server's row or, when it has none, just types its address.
        public void Pick(ServerInfo info) {
            foreach (ServerRow row in rows)
                if (row.Info.QueryAddress.Equals(info.QueryAddress)) { serverList.SelectedItem = row; serverList.ScrollIntoView(row); return; }
            serverList.SelectedItem = null;
            addressBox.Text = Format(info.JoinAddress ?? info.QueryAddress);
        }

        public void SaveSettings() {
            launcher.Settings.Address = addressBox.Text.Trim();
            launcher.Settings.HideEmpty = hideEmptyBox.IsChecked == true;
            launcher.Settings.FavouritesOnly = favouritesBox.IsChecked == true;
        }

        // The servers that answered the last refresh; raised whenever the list changes, also when an answer
        // comes back late.
        public event Action ServersChanged;
        public List<ServerInfo> Servers { get { return new List<ServerInfo>(servers); } }
        public bool Refreshing { get { return refreshing; } }

        public void RefreshServers() { RefreshServers(false); }

        // The GameSpy queries finish at their own pace: a dead server costs a whole timeout, so the
        // list fills in as answers arrive instead of all at once - and the Refresh button stays disabled
        // until the last query is back.
        // A background refresh (the periodic one) keeps the rows on screen, adds what answers later,
        // and says nothing - only a refresh the player asked for has something to report.
        private void RefreshServers(bool background) {
            // Only one refresh runs at a time; the timer and the button both end up here, and the
            // flag is cleared on the UI thread once the worker is done.
            if (refreshing) return;
            // Restart the 30s countdown too - a manual refresh shouldn't be followed by an immediate auto-one.
            if (refreshTimer.IsEnabled) { refreshTimer.Stop(); refreshTimer.Start(); }
            refreshing = true;
            refreshButton.IsEnabled = false;
            // A player refresh empties the list and both picture caches straight away, so map art
            // is loaded again too. A background one keeps everything on screen until its answers
            // come in.
            if (!background) {
                servers.Clear();
                thumbnails.Clear();
                pictures.Clear();
                ShowServers();
                if (ServersChanged != null) ServersChanged();
            }
            string master; int port;
            // Without the game installed a null folder is passed, so the master server is chosen
            // without reading any game files.
            Game.MasterServer(launcher.HasGame ? launcher.GameFolder : null, out master, out port);
            // The list the master server knows + the addresses the player has starred: a favourite is asked
            // for directly, so an address nobody else lists can still be in the browser.
            List<IPEndPoint> favourites = new List<IPEndPoint>();
            foreach (string text in launcher.Settings.Favourites) { IPEndPoint address = ParseIp(text); if (address != null) favourites.Add(address); }
            if (!background) { emptyText.Text = "Getting the server list from " + master + "..."; launcher.Status("Getting the server list from " + master + "..."); }
            new Thread(delegate() { RefreshWorker(master, port, favourites, background); }) { IsBackground = true }.Start();
        }

        private void RefreshWorker(string master, int port, List<IPEndPoint> favourites, bool background) {
            string result;
            List<ServerInfo> snapshot = new List<ServerInfo>();
            // On the player's refreshes rows are added as their answers arrive; on background ones the same
            // answers are collected and swapped in all at once when the pass is over.
            Action<ServerInfo> received = delegate(ServerInfo info) {
                // Player refreshes show each row as its answer arrives. Background passes only
                // collect answers into snapshot, touched by this worker alone, and swap them in on
                // the UI thread at the end, so the list on screen never empties.
                if (background) snapshot.Add(info); else launcher.OnUi(delegate { AddServer(info); });
            };
            List<IPEndPoint> addresses = new List<IPEndPoint>();
            string masterError = null;
            try { addresses = GameSpy.RequestServerList(master, port, 5000); } catch (Exception e) { masterError = e.Message; }
            int fromMaster = addresses.Count;
            // Favourites are appended after the master's entries, so fromMaster still counts only
            // the master's addresses for the summary line. An address that is both listed and
            // starred is asked once.
            foreach (IPEndPoint favourite in favourites) if (!addresses.Contains(favourite)) addresses.Add(favourite);
            // A server may have registered with an address that is unreachable from here. Each entry is asked
            // at the address that can be reached, and the listed one is remembered for its answer.
            IPAddress ownPublic = addresses.Count > 0 ? ServerListing.CachedPublicAddress() : null;
            IPAddress ownLan = ServerSetup.InternetAddress();
            Dictionary<IPEndPoint, IPEndPoint> listedFor = new Dictionary<IPEndPoint, IPEndPoint>();
            for (int i = 0; i < addresses.Count; i++) {
                IPEndPoint polled = ServerListing.Reachable(addresses[i], ownPublic, ownLan);
                // listedFor maps the polled address back to the listed one, so an answer arriving
                // from the reachable address can be credited to the entry it came from.
                if (polled != addresses[i]) { listedFor[polled] = addresses[i]; addresses[i] = polled; }
            }
            HashSet<IPEndPoint> answered = new HashSet<IPEndPoint>();
            int replies = 0;
            if (addresses.Count > 0) {
                // A background pass works in silence - the toolbar keeps saying whatever it was saying.
                if (!background) launcher.OnUi(delegate { launcher.Status("Asking " + addresses.Count + " servers..."); });
                GameSpy.QueryServers(addresses, 2000, delegate(ServerInfo info) {
                    if (answered.Add(info.QueryAddress)) replies++;
                    IPEndPoint listed;
                    if (listedFor.TryGetValue(info.QueryAddress, out listed)) {
                        info.ListedAddress = listed;
                        // Both addresses count as answered, so a favourite stored under its listed
                        // address is not also given an extra "No answer" row below.
                        answered.Add(listed);
                    }
                    received(info);
                });
            }
            // A favourite that did not answer gets a row anyway - otherwise a refresh would just take it away.
            foreach (IPEndPoint favourite in favourites)
                if (!answered.Contains(favourite)) received(ServerInfo.NoAnswer(favourite));
            if (masterError != null) result = "Could not get the server list from " + master + " (" + masterError + ")." + (favourites.Count > 0 ? " Showing your favourites." : "");
            else if (addresses.Count == 0) result = master + " lists no servers.";
            else result = replies + " of " + addresses.Count + " servers answered (" + fromMaster + " from " + master + ").";
            launcher.OnUi(delegate {
                refreshing = false;
                refreshButton.IsEnabled = true;
                if (background) {
                    // A pass that reached the master replaces the list - gone servers leave - and keeps the answers
                    // in between. A pass the master could not answer keeps the list as it was.
                    if (masterError == null) servers.Clear();
                    // Background passes land here in one go: with the master answering, the list
                    // is cleared first, so a server the master no longer lists drops out. Without
                    // the master, earlier rows stay and each answered address replaces its older
                    // entry instead of adding a second one.
                    foreach (ServerInfo info in snapshot) { servers.RemoveAll(delegate(ServerInfo server) { return server.QueryAddress.Equals(info.QueryAddress); }); servers.Add(info); }
                    ShowServers();
                }
                if (ServersChanged != null) ServersChanged();
                if (!background) launcher.Status(result);
                // This text shows only when no row is on screen; with servers present but filtered
                // out, UpdateEmptyText explains the filters instead.
                UpdateEmptyText(masterError != null ? "Could not reach the master server " + master + "."
                    : fromMaster > 0 ? "None of the " + fromMaster + " servers " + master + " lists answered." : master + " lists no servers.");
            });
        }

        // "1.2.3.4:26001" - a saved favourite; null for anything without a valid port.
        private static IPEndPoint ParseIp(string text) {
            // LastIndexOf splits at the final colon. Text without a colon, or starting with one,
            // gives null.
            int colon = text.LastIndexOf(':');
            IPAddress ip;
            int port;
            if (colon > 0 && IPAddress.TryParse(text.Substring(0, colon), out ip) &&
                int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) &&
                port > 0 && port <= 65535) return new IPEndPoint(ip, port);
            return null;
        }

        // One answer came back.
        private void AddServer(ServerInfo info) {
            // One refresh may ask the same server twice - as a favourite and as a listed server:
            // keep whichever answer came back last, not both.
            servers.RemoveAll(delegate(ServerInfo server) { return server.QueryAddress.Equals(info.QueryAddress); });
            servers.Add(info);
            ShowServers();
            if (ServersChanged != null) ServersChanged();
        }

        // The filters: favourites only, no empty servers, and the search words in name, map or mode.
        private bool Shown(ServerInfo info) {
            if (favouritesBox.IsChecked == true && !IsFavourite(info)) return false;
            // With "hide empty" checked, an unanswered favourite is hidden along with servers that
            // have no players.
            if (hideEmptyBox.IsChecked == true && (info.NumPlayers == 0 || info.Offline)) return false;
            string word = searchBox.Text.Trim();
            return word.Length == 0 || info.Name.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                info.Map.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                info.Mode.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        // Answering servers first, the busiest on top, then the lowest ping.
        private static int Order(ServerInfo a, ServerInfo b) {
            // Unanswered servers always sort last, then more players first, then lower ping. For
            // example 12 players at 90 ms rank above 12 players at 140 ms, which rank above 3
            // players at 20 ms.
            if (a.Offline != b.Offline) return a.Offline ? 1 : -1;
            if (a.NumPlayers != b.NumPlayers) return b.NumPlayers.CompareTo(a.NumPlayers);
            return a.Ping.CompareTo(b.Ping);
        }

        private const double BarWidth = 64;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private ServerRow Row(ServerInfo info) {
            // A version containing "nxp" in any case gets the brighter Text2 colour; every other
            // version is drawn in Text3.
            bool withPlugin = info.Version.IndexOf("nxp", StringComparison.OrdinalIgnoreCase) >= 0;
            return Fill(new ServerRow {
                Info = info,
                Name = info.Name,
                // "Your server" marks a server that was listed under one address and answered on another.
                Sub = info.Offline ? "No answer" : (info.ListedAddress != null ? "Your server  ·  " : "") + info.Map + (info.Mode.Length > 0 ? "  ·  " + info.Mode : ""),
                Version = info.Version, VersionVisibility = info.Version.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                VersionFore = Xaml.Brush(withPlugin ? "Text2" : "Text3"),
                Players = info.Offline ? "" : info.NumPlayers + " / " + info.MaxPlayers,
                PlayerNames = info.Offline ? null : info.PlayerNames(16),
                FillWidth = info.MaxPlayers > 0 ? BarWidth * Math.Min(1, (double)info.NumPlayers / info.MaxPlayers) : 0,
                Ping = info.Offline ? "" : info.Ping.ToString(Inv),
                PingBrush = PingBrush(info.Ping),
                StarVisibility = IsFavourite(info) ? Visibility.Visible : Visibility.Collapsed,
                LockVisibility = info.Password ? Visibility.Visible : Visibility.Collapsed,
                Opacity = info.Offline ? 0.55 : 1,
            }, info);
        }

        // Fills a row's clan and flag markers and asks for its map's thumbnail.
        private ServerRow Fill(ServerRow row, ServerInfo info) {
            ClanInfo clan = clans == null ? null : clans.ClanOf(info);
            row.ClanLogo = clan == null ? null : clans.Logo(clan);
            row.ClanLogoVisibility = row.ClanLogo != null ? Visibility.Visible : Visibility.Collapsed;
            row.ClanTag = clan == null ? "" : "[" + clan.Tag + "]";
            // The bracketed tag shows only when the clan has no logo, so a row never shows both.
            row.ClanTagVisibility = clan != null && row.ClanLogo == null ? Visibility.Visible : Visibility.Collapsed;
            row.ClanTip = clan == null ? null : "Run by the clan [" + clan.Tag + "] " + clan.Name;
            string country;
            if (countries.TryGetValue(info.QueryAddress.Address.ToString(), out country)) SetFlag(row, country);
            else LookUpCountry(info.QueryAddress.Address);
            // The callback updates every row showing the same map, since the first row to ask for
            // a thumbnail is not the only one that shows it.
            row.Art = Art(thumbnails, info.Map, 160, delegate { foreach (ServerRow each in rows) if (MapArt.Key(each.Info.Map) == MapArt.Key(info.Map)) each.Art = thumbnails[MapArt.Key(info.Map)]; });
            return row;
        }

        // Green up to 50 ms, turning yellow by 120 and red by 220, red from there on.
        public static Brush PingBrush(int ping) {
            Color green = Color.FromRgb(0x4A, 0xDE, 0x80), yellow = Color.FromRgb(0xFA, 0xCC, 0x15), red = Color.FromRgb(0xF8, 0x71, 0x71);
            // Between the fixed points the colour blends in a straight line. For example 85 ms is
            // (85 - 50) / 70 = 0.5, halfway from green to yellow; 170 ms is halfway from yellow to
            // red.
            Color color = ping <= 50 ? green : ping <= 120 ? Mix(green, yellow, (ping - 50) / 70d) : ping <= 220 ? Mix(yellow, red, (ping - 120) / 100d) : red;
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static Color Mix(Color a, Color b, double t) {
            // t stays between 0 and 1, so each channel stays between its two end values and the
            // byte cast cannot overflow.
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        }

        // A server's country and its flag are looked up once per address, in the background.
        private void LookUpCountry(IPAddress address) {
            string ip = address.ToString();
            // An address is asked once per session. It stays in asking after its answer, so rows
            // rebuilt later read countries instead of asking again.
            if (asking.Contains(ip)) return;
            asking.Add(ip);
            ThreadPool.QueueUserWorkItem(delegate {
                string code = Geo.Country(address);
                Brush flag = null;
                if (code.Length > 0) {
                    try {
                        BitmapImage picture = new BitmapImage();
                        picture.BeginInit();
                        picture.StreamSource = new MemoryStream(Geo.Flag(code));
                        // OnLoad reads the whole stream during EndInit, so the frozen bitmap can
                        // be handed to the UI thread without keeping the stream.
                        picture.CacheOption = BitmapCacheOption.OnLoad;
                        picture.EndInit();
                        picture.Freeze();
                        flag = new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
                        flag.Freeze();
                    } catch (Exception) { }
                }
                launcher.OnUi(delegate {
                    // An empty code is stored too, so an address without a country is not looked
                    // up again.
                    countries[ip] = code;
                    if (flag != null) flags[code] = flag;
                    foreach (ServerRow row in rows)
                        if (row.Info.QueryAddress.Address.ToString() == ip) SetFlag(row, code);
                    ServerInfo shown = Selected();
                    if (shown != null && shown.QueryAddress.Address.ToString() == ip) ShowSelected(false);
                });
            });
        }

        private void SetFlag(ServerRow row, string code) {
            Brush flag;
            row.Flag = code.Length > 0 && flags.TryGetValue(code, out flag) ? flag : null;
            row.Country = code.Length > 0 ? Geo.CountryName(code) : "";
        }

        // A picture as a brush filling its box; map scenery is cropped to its lower part.
        private static Brush Fill(BitmapSource picture, bool scenery) {
            ImageBrush brush = new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
            if (scenery) {
                // Viewbox (0, 0.34, 1, 0.66) shows the lower 66% of the picture and cuts off the
                // top 34%.
                brush.Viewbox = new Rect(0, 0.34, 1, 0.66);
                brush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            }
            // Frozen brushes can be built on a pool thread and used on the UI thread.
            brush.Freeze();
            return brush;
        }

        // A map's picture at the given width, loaded in the background. Null means not asked for yet
        // or not there - there is no placeholder art, a row simply has none.
        private Brush Art(Dictionary<string, Brush> known, string map, int width, Action ready) {
            string key = MapArt.Key(map);
            // A map without a key gets no picture and no lookup.
            if (key.Length == 0) return null;
            Brush picture;
            if (known.TryGetValue(key, out picture)) return picture;
            // Null is stored before the load starts so that other rows asking for the same key do
            // not start a second load. A picture that fails to load keeps the null entry and is
            // not asked for again until a player refresh clears the cache.
            known[key] = null;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            ThreadPool.QueueUserWorkItem(delegate {
                BitmapSource loaded = MapArt.Load(game, map, width);
                if (loaded == null) return;
                Brush filled = Fill(loaded, true);
                launcher.OnUi(delegate { known[key] = filled; ready(); });
            });
            return null;
        }

        // Rebuilds the rows; the address box follows the selection only if it already showed the selected
        // server, so a typed address is never overwritten.
        private void ShowServers() {
            ServerInfo previous = Selected();
            // The address box follows the selection only while it still shows the selected
            // server's join address. If the player typed something else, the rebuild leaves that
            // text alone.
            bool follow = previous != null && addressBox.Text == Format(previous.JoinAddress);

            List<ServerInfo> shown = new List<ServerInfo>();
            foreach (ServerInfo info in servers) if (Shown(info)) shown.Add(info);
            shown.Sort(Order);
            rebuildingRows = true;
            try {
                rows.Clear();
                foreach (ServerInfo info in shown) { ServerRow row = Row(info); rows.Add(row); if (previous != null && info.QueryAddress.Equals(previous.QueryAddress)) serverList.SelectedItem = row; }
            } finally { rebuildingRows = false; }

            // The count shows servers that answered; unanswered favourites are left out, and ", N
            // shown" appears only when filters hide some.
            int answered = servers.FindAll(delegate(ServerInfo s) { return !s.Offline; }).Count;
            countText.Text = servers.Count == 0 ? "" : answered + (answered == 1 ? " server" : " servers") + (shown.Count != servers.Count ? ", " + shown.Count + " shown" : "");
            UpdateEmptyText(null);
            ShowSelected(follow);
        }

        // The clan's banner for the open page - its Discord button is part of the same layout.
        private void ShowClan(ServerInfo info) {
            ClanInfo clan = clans == null ? null : clans.ClanOf(info);
            ((FrameworkElement)Root.FindName("DetailClan")).Visibility = clan != null ? Visibility.Visible : Visibility.Collapsed;
            if (clan == null) return;
            ((Border)Root.FindName("DetailClanLogo")).Background = clans.Logo(clan);
            ((Border)Root.FindName("DetailClanLogo")).Visibility = clans.Logo(clan) != null ? Visibility.Visible : Visibility.Collapsed;
            ((Run)Root.FindName("DetailClanTag")).Text = "[" + clan.Tag + "] ";
            ((Run)Root.FindName("DetailClanName")).Text = clan.Name;
            Button discord = (Button)Root.FindName("DetailClanDiscord");
            discord.Visibility = clan.Discord.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            discord.Tag = clan.Discord;
        }

        // Says why the page is empty: filtered out, nothing listed, or a message the caller had.
        private void UpdateEmptyText(string whenNone) {
            // Rows on screen clear the message. Servers present but no rows means filters hide
            // them all. With no servers at all, a null whenNone keeps the earlier message, such as
            // a pending "Getting the server list...".
            if (rows.Count > 0) { emptyText.Text = ""; return; }
            if (servers.Count > 0) { emptyText.Text = "No server matches the filters."; return; }
            if (whenNone != null) emptyText.Text = whenNone;
        }

        private ServerInfo Selected() { ServerRow row = serverList.SelectedItem as ServerRow; return row == null ? null : row.Info; }

        /// <summary>
        /// Favourites are stored as query-address text, so matching is on the exact "ip:port"
        /// string.
        /// </summary>
        private bool IsFavourite(ServerInfo info) { return launcher.Settings.Favourites.Contains(Format(info.QueryAddress)); }

        private void ToggleFavourite() {
            // Which server the icon means now - the one picked in the list or, failing that, the typed address.
            IPEndPoint address = Game.ParseAddress(addressBox.Text);
            if (address == null) { launcher.Status("Pick a server, or type an address like 1.2.3.4:26001."); return; }
            ServerInfo info = FindServer(address);
            // The star goes on the server's query address when the typed text matches a known
            // server's join address, so it matches the key IsFavourite and the refresh use.
            IPEndPoint key = info != null ? info.QueryAddress : address;
            string keyText = Format(key);
            List<string> starred = launcher.Settings.Favourites;
            if (starred.Contains(keyText)) { starred.Remove(keyText); launcher.Status(keyText + " removed from favourites."); }
            else { starred.Add(keyText); launcher.Status(keyText + " added to favourites."); }
            launcher.Settings.Save();
            ShowServers();
            UpdateFavouriteButton();
        }

        // Adds an arbitrary ip:port straight into the list - a friend's server nobody else lists at the moment.
        // The server is asked on a background thread and kept as a favourite either way, so every future
        // refresh asks it again until it answers.
        public void AddCustomServer(string text) {
            text = (text ?? "").Trim();
            if (text.Length == 0) { addServerBox.Focus(); return; }
            addServerPopup.IsOpen = false;
            launcher.Status("Asking " + text + "...");
            new Thread(delegate() {
                IPEndPoint address = null;
                ServerInfo answer = null;
                try {
                    address = Game.ParseAddress(text);
                    if (address != null) {
                        // Same correction a refresh makes: ask the address that can be reached from here, and
                        // remember the typed one as the listed address.
                        IPEndPoint polled = ServerListing.Reachable(address, ServerListing.CachedPublicAddress(), ServerSetup.InternetAddress());
                        GameSpy.QueryServers(new List<IPEndPoint> { polled }, 2000, delegate(ServerInfo info) { answer = info; });
                        // When the typed address had to be replaced by a reachable one, the typed
                        // address is kept as the listed one, like a refresh does, and the row
                        // shows "Your server".
                        if (answer != null && !polled.Equals(address)) answer.ListedAddress = address;
                    }
                } catch (Exception) { }
                launcher.OnUi(delegate { CustomServerAnswered(text, address, answer); });
            }) { IsBackground = true }.Start();
        }

        private void CustomServerAnswered(string text, IPEndPoint address, ServerInfo answer) {
            if (address == null) { launcher.Status("No server address in \"" + text + "\". Type it like 1.2.3.4:26001."); return; }
            ServerInfo info = answer == null ? ServerInfo.NoAnswer(address) : answer;
            string key = Format(info.QueryAddress);
            List<string> starred = launcher.Settings.Favourites;
            bool already = starred.Contains(key);
            // The address is starred even when it stays silent, so every later refresh asks it
            // again.
            if (!already) { starred.Add(key); launcher.Settings.Save(); }
            AddServer(info);
            Pick(info);
            UpdateFavouriteButton();
            launcher.Status(answer != null
                ? info.Name + " (" + key + ") answered in " + info.Ping + " ms" + (already ? "; it is in your favourites." : " and is in your favourites now.")
                : key + " did not answer" + (already ? "; it stays in your favourites." : ". It is in your favourites and asked again at every refresh."));
        }

        private void UpdateFavouriteButton() {
            // The star icon follows the typed text as it changes; anything ParseIp rejects shows
            // as not starred.
            IPEndPoint address = ParseIp(addressBox.Text.Trim());
            ServerInfo info = address == null ? null : FindServer(address);
            string key = address == null ? "" : Format(info != null ? info.QueryAddress : address);
            bool starred = launcher.Settings.Favourites.Contains(key);
            favouriteGlyph.Text = starred ? "\uE735" : "\uE734";
            favouriteButton.ToolTip = starred ? "Remove from favourites" : "Add to favourites";
        }

        // Matched by the GAME's address - that is what the box holds after a click - or by the queried one.
        private ServerInfo FindServer(IPEndPoint address) {
            // The box holds the join address after a row is picked, while favourites and typed
            // addresses may use the query address, so either one matches.
            foreach (ServerInfo info in servers) if (info.JoinAddress.Equals(address) || info.QueryAddress.Equals(address)) return info;
            return null;
        }

        private void ShowSelected(bool updateAddress = true) {
            ServerInfo info = Selected();
            noSelection.Visibility = info == null ? Visibility.Visible : Visibility.Collapsed;
            details.Visibility = info == null ? Visibility.Collapsed : Visibility.Visible;
            if (info == null) return;
            if (updateAddress) addressBox.Text = Format(info.JoinAddress);
            ShowPicture(info);
            Text("MapText", info.Offline ? "No answer" : info.Map);
            Text("ServerText", info.Name);
            ShowClan(info);
            // The score band appears only when both team scores are given.
            bool teams = info.Rule("score_t0").Length > 0 && info.Rule("score_t1").Length > 0;
            ((FrameworkElement)Root.FindName("ScoreBand")).Visibility = teams ? Visibility.Visible : Visibility.Collapsed;
            Text("TeamA", info.TeamName(0)); Text("ScoreA", info.Rule("score_t0"));
            Text("ScoreB", info.Rule("score_t1")); Text("TeamB", info.TeamName(1));
            Text("TimeText", info.Rule("timeleft"));
            List<PlayerRow> players = new List<PlayerRow>();
            foreach (PlayerInfo player in info.Players)
                players.Add(new PlayerRow { Name = player.Name, Team = info.TeamName(player.Team), Score = player.Frags + " / " + player.Deaths, Ping = player.Ping.ToString(Inv), PingBrush = PingBrush(player.Ping) });
            ((ItemsControl)Root.FindName("PlayerList")).ItemsSource = players;
            ((FrameworkElement)Root.FindName("NoPlayers")).Visibility = players.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            List<RuleRow> rules = new List<RuleRow>();
            string country;
            countries.TryGetValue(info.QueryAddress.Address.ToString(), out country);
            Brush detailFlag = null;
            if (!string.IsNullOrEmpty(country)) flags.TryGetValue(country, out detailFlag);
            Border flagBox = (Border)Root.FindName("DetailFlag");
            flagBox.Background = detailFlag;
            flagBox.Visibility = detailFlag != null ? Visibility.Visible : Visibility.Collapsed;
            Rule(rules, "Location", string.IsNullOrEmpty(country) ? "" : Geo.CountryName(country));
            if (!info.Offline) Rule(rules, "Ping", info.Ping + " ms");
            Rule(rules, "Version", info.Version);
            Rule(rules, "Progress", Progress(info.Rule("mapstat")));
            Rule(rules, "Team damage", OnOff(info.Rule("teamdamage")));
            Rule(rules, "Auto balance", OnOff(info.Rule("autobalance")));
            Rule(rules, "Sniper rifles", OnOff(info.Rule("sniper")));
            Rule(rules, "Max ping", info.Rule("pingmax"));
            Rule(rules, "Dedicated", YesNo(info.Rule("dedicated")));
            if (!info.Offline) Rule(rules, "Password", info.Password ? "Yes" : "No");
            ((ItemsControl)Root.FindName("RuleList")).ItemsSource = rules;
        }

        // Fills the picture box - the header picture until the map's own picture has loaded, then that.
        private void ShowPicture(ServerInfo info) {
            // The callback redraws only if the selected server still shows the same map, so a
            // picture that arrives late does not replace a newer choice.
            Brush art = Art(pictures, info.Map, 720, delegate { ServerInfo shown = Selected(); if (shown != null && MapArt.Key(shown.Map) == MapArt.Key(info.Map)) ShowPicture(shown); });
            mapPicture.Background = art ?? noPicture;
        }

        private void Text(string name, string text) { ((TextBlock)Root.FindName(name)).Text = text; }

        /// <summary>
        /// Empty values are left out, so unknown rules add no blank lines.
        /// </summary>
        private static void Rule(List<RuleRow> rules, string name, string value) { if (!string.IsNullOrEmpty(value)) rules.Add(new RuleRow { Name = name, Value = value }); }

        private static string Format(IPEndPoint address) { return address.Address + ":" + address.Port.ToString(Inv); }
        private static string OnOff(string value) { return value == "1" ? "On" : value == "0" ? "Off" : value; }
        private static string YesNo(string value) { return value == "1" ? "Yes" : value == "0" ? "No" : value; }

        // "roundlimit_8 scorelimit_0" -> "round 8, score 0"; anything else is shown as it is.
        private static string Progress(string mapstat) {
            List<string> parts = new List<string>();
            foreach (string part in mapstat.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                int underscore = part.IndexOf('_');
                // A part without an underscore, or starting with one, is kept as it is. For
                // example "timelimit_20" is not recognized and shows unchanged.
                string rule = underscore > 0 ? part.Substring(0, underscore) : "", number = underscore > 0 ? part.Substring(underscore + 1) : part;
                if (rule == "roundlimit") parts.Add("round " + number);
                else if (rule == "scorelimit") parts.Add("score " + number);
                else parts.Add(part);
            }
            return string.Join(", ", parts.ToArray());
        }

        private void Join() {
            string name = Game.Clean(playerName(), Game.MaxNameLength);
            if (name.Length == 0) { launcher.Error("No name yet", "Type your player name at the bottom first."); return; }
            IPEndPoint address = Game.ParseAddress(addressBox.Text);
            if (address == null) { launcher.Status("Pick a server, or type an address like 1.2.3.4:26001."); addressBox.Focus(); return; }
            ServerInfo info = FindServer(address);
            // A password is required only for a server known to need one; an unknown address is
            // joined without checking.
            if (info != null && info.Password && passwordBox.Password.Length == 0) { launcher.Status("This server needs a password."); passwordBox.Focus(); return; }
            SaveSettings();
            string title = info != null && !info.Offline ? info.Name : Format(address);
            // The version 1.3 switch is used only for a server that answered; otherwise it stays
            // off.
            bool client13 = info != null && !info.Offline && Game.IsVersion13(info.Version);
            launcher.Start(Game.ExeName, Game.JoinArguments(address, name, passwordBox.Password, windowed(), client13), "Joining " + title + "...", true);
        }
    }
}
