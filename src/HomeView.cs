/*
 * Builds the Home page from a loaded XAML tree and wires its buttons to callbacks supplied by the
 * caller. It fills three panels: the campaign mission list with a large picture of the selected
 * mission, a strip of online servers taken from PlayView, and a summary of the game folder's
 * setup. Activate is the entry point; it rebuilds the mission list only when the folder differs
 * from loadedFor, then redraws each panel. Setup and picture reads run on the thread pool and
 * return through launcher.OnUi, so the caches and counters are changed only inside those UI
 * callbacks. Pictures share one brush cache keyed by kind plus folder or map, and callbacks update
 * rows or borders once a read finishes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace JalsaNex
{
    // Everything on the Home page: the picked mission with its art, the servers by map, and the game's setup.
    internal sealed class HomeView
    {
        /// <summary>
        /// Caps the server strip at 20 tiles; servers past the cap still count in the player and
        /// server totals.
        /// </summary>
        const int MaxServerTiles = 20;
        public readonly FrameworkElement Root;

        readonly Launcher launcher;
        readonly PlayView play;
        readonly Func<bool> windowed;
        readonly ListBox missionList;
        readonly ItemsControl serverPeek;
        readonly Button playMissionButton;
        readonly Button editorButton;
        /// <summary>
        /// Key to brush. A null value means the read is still running, or it finished and found
        /// nothing; waiting tells the two apart.
        /// </summary>
        readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();
        /// <summary>
        /// Callbacks for keys whose read is still running; a key leaves this map once its result is
        /// stored.
        /// </summary>
        readonly Dictionary<string, List<Action>> waiting = new Dictionary<string, List<Action>>();
        /// <summary>
        /// The folder the mission list was built for, with null meaning no game. GameFolderChanged
        /// sets "\0", which equals neither a real folder nor null, so the next Activate always
        /// reloads.
        /// </summary>
        string loadedFor;
        int missionCount;
        /// <summary>
        /// Starts at -1 so the first finished setup read, even one with zero map mods, differs from
        /// it and redraws the editor panel.
        /// </summary>
        int mapMods = -1;
        int multiplayerMaps;
        /// <summary>
        /// Bumped by each ReadSetup; a worker's result is shown only if its number is still the
        /// latest.
        /// </summary>
        int setupRead;
        bool ownServerRunning;

        public HomeView(Launcher launcher, PlayView play, Func<bool> windowed,
                        Action startGame, Action<string> open, Action<ServerInfo> pickServer)
        {
            this.launcher = launcher;
            this.play = play;
            this.windowed = windowed;
            Root = Xaml.Load<FrameworkElement>("HomeView.xaml");
            missionList = Xaml.Find<ListBox>(Root, "MissionList");
            serverPeek = Xaml.Find<ItemsControl>(Root, "ServerPeek");
            playMissionButton = Xaml.Find<Button>(Root, "PlayMissionButton");
            editorButton = Xaml.Find<Button>(Root, "EditorButton");
            // Any selection change, including the one made in code by ShowMissionRows, redraws the
            // large mission panel.
            missionList.SelectionChanged += (sender, e) => ShowMission();
            missionList.MouseDoubleClick += (sender, e) =>
            {
                // ContainerFromElement is non-null only when the double click landed inside an
                // item, so clicks on the scrollbar or empty space start nothing.
                if (ItemsControl.ContainerFromElement(missionList, e.OriginalSource as DependencyObject) != null) PlayMission();
            };
            playMissionButton.Click += (sender, e) => PlayMission();
            Xaml.Find<Button>(Root, "MainMenuButton").Click += (sender, e) => startGame();
            Xaml.Find<Button>(Root, "FindServerButton").Click += (sender, e) => open("TabServers");
            Xaml.Find<Button>(Root, "HostServerButton").Click += (sender, e) => open("TabHost");
            Xaml.Find<Button>(Root, "MapsButton").Click += (sender, e) => open("TabMaps");
            editorButton.Click += (sender, e) => StartEditor();
            // One handler on the strip catches Click bubbling up from every tile; the clicked
            // element's DataContext is the tile's row, and clicks from anything else are ignored.
            serverPeek.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                HomeServerRow row = ((FrameworkElement)e.OriginalSource).DataContext as HomeServerRow;
                if (row != null) pickServer(row.Info);
            }));
            // Each setup row button names the tab it opens in its Tag, read once here; changing a
            // Tag later has no effect.
            foreach (Button row in Xaml.Find<Panel>(Root, "SetupRows").Children.OfType<Button>())
            {
                string tab = (string)row.Tag;
                row.Click += (sender, e) => open(tab);
            }
            WheelScrollsSideways(missionList);
            WheelScrollsSideways(Xaml.Find<ScrollViewer>(Root, "ServerScroll"));
            // The handler stays attached for the view's life, so the strip redraws whenever
            // PlayView's list changes, even while another page is open.
            play.ServersChanged += ShowMultiplayer;
        }

        // Shown again each time the page opens, and again whenever the game folder changes.
        public void Activate()
        {
            string game = launcher.HasGame ? launcher.GameFolder : null;
            // LoadMissions must come before ShowMission and ShowEditor: it sets the selection,
            // loadedFor and multiplayerMaps that they read.
            if (loadedFor != game) LoadMissions(game);
            ShowMission();
            // Set before ShowMultiplayer, which uses it when the own server is running but not yet
            // listed.
            ownServerRunning = game != null && ServerProcess.IsRunning(game);
            ShowMultiplayer();
            ShowEditor(game);
            ReadSetup(game);
        }

        public void GameFolderChanged()
        {
            loadedFor = "\0";
            // Cached brushes belong to the old folder; clearing waiting also makes pending reads
            // drop their results.
            pictures.Clear();
            waiting.Clear();
            Activate();
        }

        // The cards run past the window's right edge; the mouse wheel should move along them.
        static void WheelScrollsSideways(FrameworkElement element)
        {
            element.PreviewMouseWheel += (sender, e) =>
            {
                // A ListBox keeps its ScrollViewer inside its template, so it is found by
                // searching the visual tree.
                ScrollViewer scroll = element as ScrollViewer ?? Child<ScrollViewer>(element);
                // Left unhandled when there is nothing to scroll sideways, so the wheel keeps its
                // normal behaviour.
                if (scroll == null || scroll.ScrollableWidth <= 0) return;
                // Delta is positive when the wheel rolls away from the user, so rolling away moves
                // left and rolling back moves right, by Delta units per event.
                scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
                e.Handled = true;
            };
        }

        /// <summary>
        /// Depth-first search returning the first match in visual order, or null; it finds nothing
        /// until the element's template has been applied.
        /// </summary>
        static T Child<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T match = child as T ?? Child<T>(child);
                if (match != null) return match;
            }
            return null;
        }

        void LoadMissions(string game)
        {
            loadedFor = game;
            // Multiplayer maps are counted only for the editor panel; the list shows the remaining
            // campaign missions sorted by Id.
            List<MissionInfo> maps = game == null ? new List<MissionInfo>() : Missions.Load(game);
            multiplayerMaps = maps.Count(m => m.Multiplayer);
            List<MissionInfo> campaign = maps.Where(m => !m.Multiplayer).OrderBy(m => m.Id).ToList();
            missionCount = campaign.Count;
            // Left blank when the folder has no campaign missions.
            Text("MissionCount", missionCount == 0 ? "" : missionCount + " missions  ·  double-click to play");
            // Read before the rows are replaced, so a reload keeps the current mission selected if
            // its Id still exists; otherwise the last played mission from settings is used.
            MissionInfo picked = Picked();
            int pick = picked != null ? picked.Id : launcher.Settings.LastMission;
            ShowMissionRows(campaign, pick);
        }

        void ShowMissionRows(List<MissionInfo> campaign, int pick)
        {
            List<MissionRow> rows = new List<MissionRow>();
            for (int i = 0; i < campaign.Count; i++)
            {
                // Index is the position in the sorted list, not the Id: Ids 1, 2 and 5 show as
                // Mission 1, 2 and 3. An empty name falls back to the folder name, and the badge
                // shows only on the last played mission.
                MissionRow row = new MissionRow
                {
                    Mission = campaign[i], Index = i + 1,
                    Number = "Mission " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Name = campaign[i].Name.Length > 0 ? campaign[i].Name : campaign[i].FolderName,
                    LastVisibility = campaign[i].Id == launcher.Settings.LastMission ? Visibility.Visible : Visibility.Collapsed
                };
                MissionInfo mission = campaign[i];
                // A 320-wide tile picture under its own key; Picture returns a cached brush at
                // once, or null and sets Art later through the callback.
                row.Art = Picture("tile:" + mission.Folder, game => MapArt.LoadMission(game, mission.Id, mission.Folder, 320),
                                  brush => row.Art = brush);
                rows.Add(row);
            }
            missionList.ItemsSource = rows;
            // Falls back to the first row; with no rows it selects null, which makes ShowMission
            // show the empty state.
            MissionRow select = rows.FirstOrDefault(r => r.Mission.Id == pick) ?? rows.FirstOrDefault();
            missionList.SelectedItem = select;
            if (select != null) missionList.ScrollIntoView(select);
        }

        MissionInfo Picked()
        {
            MissionRow row = missionList.SelectedItem as MissionRow;
            return row == null ? null : row.Mission;
        }

        void ShowMission()
        {
            MissionRow row = missionList.SelectedItem as MissionRow;
            playMissionButton.IsEnabled = row != null;
            TextBlock descriptionText = Xaml.Find<TextBlock>(Root, "SingleText");
            Border art = Xaml.Find<Border>(Root, "SingleArt");
            // With no row, loadedFor tells the two empty cases apart: null means no game folder is
            // set, anything else means the folder has no missions.
            if (row == null)
            {
                Text("SingleLabel", "SINGLE PLAYER");
                Text("SingleTitle", loadedFor == null ? "IGI 2: Covert Strike" : "Campaign");
                descriptionText.Text = loadedFor == null ? "Pick your game folder (igi2.exe) in Settings, Game." : "No missions found in this game folder.";
                descriptionText.Visibility = Visibility.Visible;
                art.Background = null;
                return;
            }
            bool last = row.Mission.Id == launcher.Settings.LastMission;
            // For example "CONTINUE  ·  MISSION 3 OF 14" when the third mission was last played.
            Text("SingleLabel", (last ? "CONTINUE" : "CAMPAIGN") + "  ·  MISSION " + row.Index + " OF " + missionCount);
            Text("SingleTitle", row.Name);
            string description = row.Mission.Description.Trim();
            // A description that is blank or repeats the title, ignoring case, is hidden so the
            // same text is not shown twice.
            bool described = description.Length > 0 && !description.Equals(row.Name, StringComparison.CurrentCultureIgnoreCase);
            descriptionText.Text = described ? description : "";
            descriptionText.Visibility = described ? Visibility.Visible : Visibility.Collapsed;
            MissionInfo mission = row.Mission;
            // A 1600-wide picture under a separate key from the tile. The callback checks the
            // mission is still selected, since a read can finish after the user has moved on and
            // would otherwise show the wrong art.
            art.Background = Picture("hero:" + mission.Folder, game => MapArt.LoadMission(game, mission.Id, mission.Folder, 1600),
                                      brush => { if (Picked() == mission) art.Background = brush; });
        }

        void PlayMission()
        {
            MissionInfo mission = Picked();
            if (mission == null) return;
            // Saved before launch so the Continue badge and the next start both point at this
            // mission.
            launcher.Settings.LastMission = mission.Id;
            // Mission Id 5 played windowed gives the argument "Level5 Window".
            launcher.Start(Game.ExeName, "Level" + mission.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + (windowed() ? " Window" : ""),
                           "Starting " + mission.Name + "...", true);
            List<MissionRow> rows = (List<MissionRow>)missionList.ItemsSource;
            // Rebuilding the rows from the same missions recomputes each badge, and the selection
            // stays on this mission by Id.
            ShowMissionRows(rows.Select(r => r.Mission).ToList(), mission.Id); // Move the Continue badge.
        }

        void ShowMultiplayer()
        {
            // Offline servers are dropped; the rest are ordered by most players, then lowest ping.
            List<ServerInfo> online = play.Servers.Where(s => !s.Offline).OrderByDescending(s => s.NumPlayers).ThenBy(s => s.Ping).ToList();
            int players = online.Sum(s => s.NumPlayers);
            int busy = online.Count(s => s.NumPlayers > 0);
            // A server counts as running the plugin when its version text contains "nxp" in any
            // case.
            int withPlugin = online.Count(s => s.Version.IndexOf("nxp", StringComparison.OrdinalIgnoreCase) >= 0);
            if (online.Count == 0)
            {
                Text("MultiTitle", play.Refreshing ? "Looking for servers..." : "No servers right now");
                Text("MultiText", "");
                Text("ServerEmpty", play.Refreshing ? "Loading the server list..." : "No server answered. Try All servers.");
            }
            else
            {
                Text("MultiTitle", players == 1 ? "1 player online" : players + " players online");
                // Three servers with nobody on them give "3 servers, all empty"; players on 2 of 5
                // servers give "on 2 of 5 servers".
                Text("MultiText", (busy == 0 ? online.Count + (online.Count == 1 ? " server, empty" : " servers, all empty")
                                             : "on " + busy + " of " + online.Count + " servers") +
                                  (withPlugin > 0 ? "  ·  " + withPlugin + " with Seltavo" : ""));
                Text("ServerEmpty", "");
            }
            List<HomeServerRow> rows = new List<HomeServerRow>();
            foreach (ServerInfo s in online.Take(MaxServerTiles))
            {
                HomeServerRow row = new HomeServerRow
                {
                    Info = s, MapKey = MapArt.Key(s.Map),
                    Name = s.Name.Length > 0 ? s.Name : (s.JoinAddress ?? s.QueryAddress).ToString(),
                    Sub = (s.ListedAddress != null ? "Your server  ·  " : "") + s.Map + (s.Mode.Length > 0 ? "  ·  " + s.Mode : ""),
                    Players = s.NumPlayers + " / " + s.MaxPlayers,
                    Tip = s.PlayerNames(16) ?? "Empty. Click to open in All servers.",
                    Ping = s.Ping.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    PingBrush = PlayView.PingBrush(s.Ping)
                };
                string map = s.Map;
                string key = row.MapKey;
                // Servers on the same map share one cache key. The callback looks up the list
                // shown when the picture arrives and fills every tile with that key; rows built
                // afterwards get the cached brush directly. An empty key gets no art.
                row.Art = key.Length == 0 ? null : Picture("map:" + key, game => MapArt.Load(game, map, 480),
                    brush =>
                    {
                        List<HomeServerRow> shown = serverPeek.ItemsSource as List<HomeServerRow>;
                        if (shown != null)
                            foreach (HomeServerRow r in shown.Where(t => t.MapKey == key)) r.Art = brush;
                    });
                rows.Add(row);
            }
            serverPeek.ItemsSource = rows;
            // The dot uses ping colours: the lowest-ping brush when listed, the brush for 120 when
            // started but not listed yet, and the theme's Text4 brush when off.
            ServerInfo own = online.FirstOrDefault(s => s.ListedAddress != null);
            Ellipse dot = Xaml.Find<Ellipse>(Root, "OwnDot");
            if (own != null)
            {
                Text("OwnServerText", "Your server: " + own.Map + ", " + own.NumPlayers + " / " + own.MaxPlayers);
                dot.Fill = PlayView.PingBrush(0);
            }
            else if (ownServerRunning)
            {
                Text("OwnServerText", "Your server: starting, not listed yet");
                dot.Fill = PlayView.PingBrush(120);
            }
            else
            {
                Text("OwnServerText", "Your server is off");
                dot.Fill = Xaml.Brush("Text4");
            }
        }

        void ShowEditor(string game)
        {
            // The button is enabled only when the folder has an editor program.
            string program = game == null ? null : Game.EditorProgram(game);
            editorButton.IsEnabled = program != null;
            // The plugin counts as present if either its DLL or its editor folder exists.
            bool plugin = game != null && (File.Exists(System.IO.Path.Combine(game, "plugins\\igi2_unified.dll")) ||
                                           Directory.Exists(System.IO.Path.Combine(game, "plugins\\nxpeditor")));
            Text("EditorText", program == null ? "No level editor in this game folder" : "Opens " + program + (plugin ? ", Seltavo editor in it" : ""));
            Xaml.Find<TextBlock>(Root, "EditorText").ToolTip = program == null ? "Comes with the Seltavo full build." : null;
            // For example "12 multiplayer maps, 2 map mods"; mods stay out of the text until a
            // setup read has found at least one.
            Text("EditorMaps", game == null ? "" : multiplayerMaps + (multiplayerMaps == 1 ? " multiplayer map" : " multiplayer maps") +
                                                    (mapMods > 0 ? ", " + mapMods + (mapMods == 1 ? " map mod" : " map mods") : ""));
            Border art = Xaml.Find<Border>(Root, "EditorArt");
            // The editor card always shows the same map's picture from this folder.
            art.Background = game == null ? null : Picture("map:timberland", folder => MapArt.Load(folder, "Timberland", 640),
                                                           brush => art.Background = brush);
        }

        void StartEditor()
        {
            // Checked again at click time, since the folder may have changed since the button was
            // last drawn.
            string program = launcher.HasGame ? Game.EditorProgram(launcher.GameFolder) : null;
            if (program != null) launcher.Start(program, "level100" + (windowed() ? " Window" : ""), "Level editor started.", false);
        }

        // The plugin and the mods are read off disk; never from the window thread.
        void ReadSetup(string game)
        {
            // Captured so the callback can tell whether a newer read started meanwhile.
            int read = ++setupRead;
            if (game == null)
            {
                // No game: every row shows a dash and no thread is queued.
                ShowSetup(new Setup { Seltavo = "-", Graphics = "-", Screen = "-", Frames = "-", Counter = "-", Mods = "-" });
                return;
            }
            // Settings are read here on the window thread, so the worker uses only copies.
            bool window = windowed();
            Renderer.Kind renderer = Renderer.Of(launcher.Settings.Renderer, launcher.Settings.GraphicsFix);
            bool unlimited = launcher.Settings.UnlimitedFrames;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Setup setup = Read(game, window, renderer, unlimited);
                launcher.OnUi(delegate
                {
                    // A result from an older call is dropped, so a slow read cannot overwrite a
                    // newer one.
                    if (read != setupRead) return;
                    ShowSetup(setup);
                    // The editor panel is redrawn only when the map mod count changes.
                    if (mapMods != setup.MapMods)
                    {
                        mapMods = setup.MapMods;
                        ShowEditor(launcher.HasGame ? launcher.GameFolder : null);
                    }
                });
            });
        }

        // A folder the launcher cannot read must not take the Home page down.
        static Setup Read(string game, bool window, Renderer.Kind renderer, bool unlimited)
        {
            Setup setup = new Setup();
            // An unreadable plugin folder gives an empty list, which shows as not installed.
            List<PluginInfo> found = Safe(() => Mods.LoadPlugins(game)) ?? new List<PluginInfo>();
            PluginInfo unified = found.FirstOrDefault(p => p.FileName.StartsWith("igi2_unified", StringComparison.OrdinalIgnoreCase));
            // An installed but disabled plugin with no version text shows "Installed, off".
            setup.Seltavo = unified == null ? "Not installed" : (unified.Version.Length > 0 ? unified.Version : "Installed") + (unified.Enabled ? "" : ", off");
            setup.Graphics = Safe(() =>
            {
                GraphicsFix.Kind kind = GraphicsFix.Current(game);
                // Other means the folder holds a d3d8.dll that is not the known fix.
                if (kind == GraphicsFix.Kind.Other) return "Own d3d8.dll";
                // The renderer as the launch takes it: DX11 and dgVoodoo both give DirectX 11.
                return renderer == Renderer.Kind.Direct3D8 ? "Direct3D 8" : "DirectX 11";
            });
            setup.Screen = Safe(() =>
            {
                string path = GameConfig.PathOf(game);
                string resolution = null;
                if (File.Exists(path))
                {
                    GameConfig config = GameConfig.Load(path);
                    // The option's first and second values are taken as width and height; both
                    // must be present to show a resolution.
                    string w = config.Option("GOGfxDisp", 0), h = config.Option("GOGfxDisp", 1);
                    if (w != null && h != null) resolution = w + " × " + h;
                }
                // Windowed mode wins over any resolution read from the config.
                return window ? "Windowed" : (resolution ?? "Game default");
            });
            setup.Frames = Safe(() =>
            {
                string ini = System.IO.Path.Combine(game, FrameLimit.File);
                string raw = File.Exists(ini) ? IniFile.Load(ini).Get(FrameLimit.Section, FrameLimit.Key) : null;
                int frames;
                if (raw == null || !int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer,
                                                 System.Globalization.CultureInfo.InvariantCulture, out frames))
                    return "Game default";
                // A missing or unparsable limit gives "Game default"; a negative value gives
                // "Monitor rate"; 0 gives "Unlimited" only when the unlimited setting is on or
                // FrameLimit.ZoomFixed holds; 60 gives "60 FPS".
                if (frames < 0 || (frames == 0 && !unlimited && !FrameLimit.ZoomFixed(game))) return "Monitor rate";
                return frames == 0 ? "Unlimited" : frames + " FPS";
            });
            // The counter needs the plugin installed and enabled; a missing ShowCounters entry or
            // any value but "0" counts as On.
            setup.Counter = unified == null || !unified.Enabled ? "Needs Seltavo" : Safe(() =>
            {
                // Whether the plugin's counter shows.
                string ini = System.IO.Path.Combine(game, "plugins\\igi2_unified.ini");
                string shown = File.Exists(ini) ? IniFile.Load(ini).Get("Presentation", "ShowCounters") : null;
                return shown == null || shown.Trim() != "0" ? "On" : "Off";
            });
            List<ModInfo> mods = Safe(() => Mods.LoadMods(game)) ?? new List<ModInfo>();
            int on = mods.Count(m => m.Enabled);
            setup.Mods = mods.Count == 0 ? "None" : on + " of " + mods.Count + " on";
            // A mod whose kinds cannot be read is counted as not a map mod.
            setup.MapMods = mods.Count(m =>
            {
                List<string> kinds = Safe(() => Mods.Kinds(m));
                return kinds != null && kinds.Contains(Mods.KindMap);
            });
            return setup;
        }

        // An exception takes the whole call: a null would read as a value, so the caller could not tell
        // "could not read" from a real answer. null means could not read; "-" is what to show for it.
        static T Safe<T>(Func<T> read) where T : class
        {
            try { return read(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidDataException) { }
            catch (ArgumentException) { }                       // An illegal character in a name.
            // String readers get "-" so a setup row shows a dash; any other type gets null for the
            // caller to replace.
            return typeof(T) == typeof(string) ? (T)(object)"-" : null;
        }

        void ShowSetup(Setup setup)
        {
            Text("SetupSeltavo", setup.Seltavo);
            Text("SetupGraphics", setup.Graphics);
            Text("SetupScreen", setup.Screen);
            Text("SetupFrames", setup.Frames);
            Text("SetupCounter", setup.Counter);
            Text("SetupMods", setup.Mods);
        }

        // Brushes are cached by key and read off the window thread; every caller hears when its picture is in.
        Brush Picture(string key, Func<string, BitmapSource> read, Action<Brush> ready)
        {
            Brush cached;
            // A non-null entry is a finished picture and is returned at once.
            if (pictures.TryGetValue(key, out cached) && cached != null) return cached;
            // Without a game folder nothing is read or cached.
            if (!launcher.HasGame) return null;
            List<Action> callbacks;
            if (waiting.TryGetValue(key, out callbacks))
            {
                // A read for this key is already running, so this caller joins its callbacks;
                // pictures[key] is looked up only when the callback runs.
                callbacks.Add(() => ready(pictures[key]));
                return null;
            }
            // A null entry with no waiting list means an earlier read found nothing; it is not
            // retried until GameFolderChanged clears the cache.
            if (pictures.ContainsKey(key)) return null;     // Read before and found nothing.
            // The null entry marks the read as started, and the first caller's callback is queued
            // with it.
            pictures[key] = null;
            waiting[key] = new List<Action> { () => ready(pictures[key]) };
            // Captured so the result can be matched against the folder current when it arrives.
            string game = launcher.GameFolder;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                BitmapSource image = read(game);
                ImageBrush loaded = null;
                if (image != null)
                {
                    // The viewbox keeps the lower 58% of the image, from 42% of the height down,
                    // and UniformToFill scales it to cover the target.
                    loaded = new ImageBrush(image)
                    {
                        Stretch = Stretch.UniformToFill,
                        Viewbox = new Rect(0, 0.42, 1, 0.58),
                        ViewboxUnits = BrushMappingMode.RelativeToBoundingBox
                    };
                    // Freezing lets a brush made on a pool thread be used on the window thread.
                    loaded.Freeze();
                }
                launcher.OnUi(delegate
                {
                    List<Action> done;
                    // A result from an older folder is dropped instead of filling the new cache, even
                    // when the new folder already asked for the same key.
                    if (game != launcher.GameFolder || !waiting.TryGetValue(key, out done)) return;
                    waiting.Remove(key);
                    pictures[key] = loaded;
                    // When nothing was found the callbacks are skipped and their callers keep the
                    // null they were given.
                    if (loaded != null)
                        foreach (Action callback in done) callback();
                });
            });
            return null;
        }

        void Text(string name, string text)
        {
            Xaml.Find<TextBlock>(Root, name).Text = text;
        }

        /// <summary>
        /// One text per setup row, plus the map mod count that the editor panel uses.
        /// </summary>
        sealed class Setup
        {
            public string Seltavo, Graphics, Screen, Frames, Counter, Mods;
            public int MapMods;
        }
    }
}
