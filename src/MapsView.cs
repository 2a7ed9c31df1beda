/*
 * Builds the maps page. MapRow is what each list item binds to, and MapsView loads MapsView.xaml,
 * wires its controls once, and keeps the state the page is drawn from. Reload reads that state
 * from the game folder and then calls ShowMaps: the missions, which enabled mod adds or changes
 * each mission folder, and the server rotation. ShowMaps filters by chip and search text, builds
 * the rows and then calls ShowDetails for the selected map. Pictures load on the thread pool
 * through MapArt.LoadMission and come back through launcher.OnUi into a cache keyed by folder and
 * width. Rotation, add and remove each touch files on disk and then call Reload, so the page shows
 * what was actually written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace JalsaNex
{
    // What a list row binds to. Art arrives later, so the row tells its binding when it does.
    public sealed class MapRow : INotifyPropertyChanged
    {
        private Brush art;

        public MissionInfo Mission { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string Sub { get; set; }
        public string Badge { get; set; }
        public Visibility BadgeVisibility { get; set; }
        /// <summary>
        /// The setter raises PropertyChanged for Art on every assignment, so a picture that arrives
        /// after the row is already in the list reaches its binding. The other properties raise
        /// nothing, so they must be set before the row is shown, as the initializer in ShowMaps
        /// does.
        /// </summary>
        public Brush Art { get { return art; } set { art = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Art")); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    // MAPS: the base game's maps and missions, every installed mod's, and adding or removing a
    // mod's. A multiplayer map can be put in and out of the rotation a server hosts it with.
    internal sealed class MapsView
    {
        /// <summary>
        /// The page's element tree, loaded from MapsView.xaml; every control below is looked up
        /// inside it by name.
        /// </summary>
        public readonly FrameworkElement Root;

        private readonly List<MissionInfo> missions = new List<MissionInfo>();
        /// <summary>
        /// Mission folder -&gt; name of the enabled mod that adds that map, looked up by
        /// Key(mission). When two mods add the same folder, the one later in Mods.LoadMods wins.
        /// </summary>
        private readonly Dictionary<string, string> addedBy = new Dictionary<string, string>();
        /// <summary>
        /// Mission folder -&gt; names of every enabled mod that changes it, in load order;
        /// ChangedBy leaves out the mod that added the folder.
        /// </summary>
        private readonly Dictionary<string, List<string>> changedBy = new Dictionary<string, List<string>>();
        /// <summary>
        /// Enabled mods by name, so RemoveMap can get back from the name stored in addedBy to the
        /// ModInfo it needs.
        /// </summary>
        private readonly Dictionary<string, ModInfo> modsByName = new Dictionary<string, ModInfo>();
        /// <summary>
        /// "folder@width" -&gt; brush. A null value means the load is still running or found no
        /// picture; either way the picture is not requested again until GameFolderChanged clears
        /// the cache.
        /// </summary>
        private readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();
        private readonly Launcher launcher;
        private readonly Func<bool> windowed;
        private readonly Action<string> findServers;
        private readonly ListBox grid;
        private readonly TextBox searchBox;
        private readonly RadioButton multiplayerChip;
        private readonly CheckBox rotationBox;
        private readonly Button mainButton;
        private readonly Button removeButton;

        /// <summary>
        /// Map ids from the server config's Active set. hasRotation tells whether a config was
        /// found; without one the rotation box is disabled.
        /// </summary>
        private HashSet<int> rotation = new HashSet<int>();
        private bool hasRotation;
        /// <summary>
        /// Set by the first Reload, so that GameFolderChanged does not load a page that was never
        /// shown.
        /// </summary>
        private bool showing;

        public MapsView(Launcher launcher, Func<bool> windowed, Action<string> findServers)
        {
            this.launcher = launcher;
            this.windowed = windowed;
            this.findServers = findServers;
            Root = Xaml.Load<FrameworkElement>("MapsView.xaml");
            grid = Xaml.Find<ListBox>(Root, "MapGrid");
            searchBox = Xaml.Find<TextBox>(Root, "SearchBox");
            multiplayerChip = Xaml.Find<RadioButton>(Root, "MultiplayerChip");
            rotationBox = Xaml.Find<CheckBox>(Root, "RotationBox");
            mainButton = Xaml.Find<Button>(Root, "MainButton");
            removeButton = Xaml.Find<Button>(Root, "RemoveMapButton");

            grid.SelectionChanged += delegate { ShowDetails(); };
            // A double click plays only singleplayer missions. For a multiplayer map it does
            // nothing; the main button searches servers for that map instead.
            grid.MouseDoubleClick += delegate { MissionInfo mission = Selected(); if (mission != null && !mission.Multiplayer) Play(mission); };
            // The search text and the chips only refilter through ShowMaps, so changing them reads
            // no files.
            searchBox.TextChanged += delegate { ShowMaps(); };
            multiplayerChip.Checked += delegate { ShowMaps(); };
            Xaml.Find<RadioButton>(Root, "SingleplayerChip").Checked += delegate { ShowMaps(); };
            Xaml.Find<Button>(Root, "AddButton").Click += delegate { AddMap(); };
            // Click rather than Checked, because ShowDetails sets IsChecked itself and must not
            // write the config while doing so.
            rotationBox.Click += delegate { SetRotation(); };
            mainButton.Click += delegate { MissionInfo mission = Selected(); if (mission == null) return; if (mission.Multiplayer) findServers(mission.Name); else Play(mission); };
            removeButton.Click += delegate { RemoveMap(); };
        }

        public void Activate()
        {
            // Every activation reads the missions, mods and server config from disk again.
            Reload();
        }

        // Pictures belong to the game folder: a new folder drops them and, once shown, reloads the page.
        public void GameFolderChanged()
        {
            // The keys hold no game folder, so the cache must be emptied here. Loads still running
            // for the old folder are dropped by the check in Picture's UI callback.
            pictures.Clear();
            if (showing) Reload();
        }

        /// <summary>
        /// All derived state is cleared first, so without a game folder the page shows an empty
        /// list.
        /// </summary>
        private void Reload()
        {
            showing = true;
            missions.Clear();
            addedBy.Clear();
            changedBy.Clear();
            modsByName.Clear();
            // A new set rather than Clear, because rotation may be the previous config's own
            // Active set.
            rotation = new HashSet<int>();
            hasRotation = false;
            if (launcher.HasGame)
            {
                string game = launcher.GameFolder;
                missions.AddRange(Missions.Load(game));
                foreach (ModInfo mod in Mods.LoadMods(game))
                {
                    // Only enabled mods count toward badges, facts and the remove button.
                    if (!mod.Enabled) continue;
                    modsByName[mod.Name] = mod;
                    foreach (string folder in Mods.MapFolders(mod)) addedBy[folder] = mod.Name;
                    foreach (string folder in Mods.MissionFolders(mod))
                    {
                        if (!changedBy.ContainsKey(folder)) changedBy[folder] = new List<string>();
                        changedBy[folder].Add(mod.Name);
                    }
                }
                ServerConfig config = ServerConfig.Load(game);
                // Without a config, rotation stays empty and hasRotation stays false: the count
                // text leaves out the rotation and the rotation box is disabled.
                if (config != null) { rotation = config.Active; hasRotation = true; }
            }
            ShowMaps();
        }

        /// <summary>
        /// The lowercased folder identifies a map for mod lookups, pictures and keeping the
        /// selection. The Id is not used for this, because two missions can share a number.
        /// </summary>
        private static string Key(MissionInfo mission) { return mission.Folder.ToLowerInvariant(); }
        private string AddedBy(MissionInfo mission) { string mod; return addedBy.TryGetValue(Key(mission), out mod) ? mod : null; }
        /// <summary>
        /// Returns a new list that leaves out the mod that added the map, so no mod is listed as
        /// both adding and changing it. Example: a folder added by A and changed by A and B gives
        /// [B].
        /// </summary>
        private List<string> ChangedBy(MissionInfo mission)
        {
            List<string> mods;
            if (!changedBy.TryGetValue(Key(mission), out mods)) return new List<string>();
            string added = AddedBy(mission);
            return mods.FindAll(delegate(string mod) { return mod != added; });
        }

        /// <summary>
        /// Example: Area "location3" becomes "3" and returns "Location 3". If no digit is left at
        /// the start, the original Area is returned unchanged.
        /// </summary>
        private static string AreaName(MissionInfo mission)
        {
            if (mission.Multiplayer) return "Multiplayer";
            string area = mission.Area.Replace("location", "");
            return area.Length > 0 && char.IsDigit(area[0]) ? "Location " + area : mission.Area;
        }

        /// <summary>
        /// The selection is taken before ItemsSource is replaced and is found again by folder key,
        /// because the new rows are new objects. The name is searched with the current culture
        /// ignoring case, and the folder name ordinally ignoring case.
        /// </summary>
        private void ShowMaps()
        {
            MissionInfo selected = Selected();
            bool multiplayer = multiplayerChip.IsChecked == true;
            string search = searchBox.Text.Trim();
            var rows = new List<MapRow>();
            foreach (MissionInfo mission in missions)
            {
                if (mission.Multiplayer != multiplayer) continue;
                if (search.Length > 0 && mission.Name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    mission.FolderName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string mod = AddedBy(mission);
                List<string> changes = ChangedBy(mission);
                // Multiplayer rows show rotation membership by Id. Mission rows show "Modded" when
                // any mod other than the one that added them changes them.
                string badge = multiplayer ? (rotation.Contains(mission.Id) ? "In rotation" : "") : (changes.Count > 0 ? "Modded" : "");
                var row = new MapRow
                {
                    Mission = mission,
                    Name = mission.Name,
                    Number = (multiplayer ? "Map " : "Mission ") + mission.Id.ToString(CultureInfo.InvariantCulture),
                    Sub = multiplayer
                        ? (mod != null ? "Added by " + mod : changes.Count > 0 ? "Changed by " + changes[0] : "Game map")
                        : AreaName(mission) + (changes.Count > 0 ? "  ·  changed by " + changes[0] : ""),
                    Badge = badge,
                    BadgeVisibility = badge.Length > 0 ? Visibility.Visible : Visibility.Collapsed
                };
                // Once a picture arrives, every row of that map in the list shown then gets it.
                row.Art = Picture(mission, 480, delegate { foreach (MapRow r in grid.ItemsSource) if (Key(r.Mission) == Key(mission)) r.Art = pictures[Key(mission) + "@480"]; });
                rows.Add(row);
            }
            grid.ItemsSource = rows;
            foreach (MapRow row in rows) if (selected != null && Key(row.Mission) == Key(selected)) grid.SelectedItem = row;

            // Counted over all loaded missions, not the filtered rows, so the text ignores the
            // search. Example: 80 missions, 30 of them multiplayer, gives "30 multiplayer maps ·
            // 50 missions".
            int maps = missions.FindAll(delegate(MissionInfo m) { return m.Multiplayer; }).Count;
            int missionsCount = missions.Count - maps;
            ((TextBlock)Root.FindName("CountText")).Text = !launcher.HasGame ? "Pick the game folder first."
                : maps + (maps == 1 ? " multiplayer map" : " multiplayer maps") + "  ·  " + missionsCount + (missionsCount == 1 ? " mission" : " missions")
                  + (hasRotation ? "  ·  " + rotation.Count + " in rotation" : "");
            ((TextBlock)Root.FindName("EmptyText")).Text = rows.Count > 0 ? "" : !launcher.HasGame ? "Pick the game folder first." : "No map matches.";
            // Run after ItemsSource is replaced, because the selection may have changed or gone.
            ShowDetails();
        }

        private MissionInfo Selected()
        {
            MapRow row = grid.SelectedItem as MapRow;
            return row == null ? null : row.Mission;
        }

        // A map's loading screen, loaded off the UI thread: null until it arrives, then ready is called.
        private Brush Picture(MissionInfo mission, int width, Action ready)
        {
            string key = Key(mission) + "@" + width.ToString(CultureInfo.InvariantCulture);
            Brush cached;
            if (pictures.TryGetValue(key, out cached)) return cached;
            pictures[key] = null;
            string game = launcher.GameFolder;
            ThreadPool.QueueUserWorkItem(delegate
            {
                BitmapSource image = MapArt.LoadMission(game, mission.Id, mission.Folder, width);
                if (image == null) return;
                // The viewbox crops off the top 34% of the picture and fills the area with the
                // rest.
                var loaded = new ImageBrush(image) { Stretch = Stretch.UniformToFill, Viewbox = new Rect(0, 0.34, 1, 0.66), ViewboxUnits = BrushMappingMode.RelativeToBoundingBox };
                loaded.Freeze();
                // A picture of a folder no longer chosen is dropped.
                launcher.OnUi(delegate { if (game != launcher.GameFolder) return; pictures[key] = loaded; ready(); });
            });
            return null;
        }

        private void ShowDetails()
        {
            MissionInfo mission = Selected();
            ((FrameworkElement)Root.FindName("NoSelection")).Visibility = mission == null ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)Root.FindName("Details")).Visibility = mission == null ? Visibility.Collapsed : Visibility.Visible;
            if (mission == null) return;

            ((Border)Root.FindName("Picture")).Background = Picture(mission, 720, delegate
            {
                // Shown again once the picture arrives, if the map is still selected.
                MissionInfo current = Selected();
                if (current != null && Key(current) == Key(mission)) ShowDetails();
            }) ?? Xaml.Brush("Raised");
            Text("NameText", mission.Name);
            Text("ByText", mission.Multiplayer ? "Multiplayer map " + mission.Id : AreaName(mission) + "  ·  mission " + mission.Id);
            string desc = mission.Description;
            // A mission without its own english text holds the game's chunk placeholder: "Mission 51 Desc".
            if (desc.StartsWith("Mission ") && desc.EndsWith(" Desc")) desc = "";
            // A description that only repeats the name, ignoring case, is hidden as well.
            Text("DescriptionText", desc.Equals(mission.Name, StringComparison.OrdinalIgnoreCase) ? "" : desc);

            var facts = (WrapPanel)Root.FindName("Facts");
            facts.Children.Clear();
            string mod = AddedBy(mission);
            List<string> changes = ChangedBy(mission);
            if (mission.Multiplayer) facts.Children.Add(Fact(mod != null ? "Added by " + mod : "Game map"));
            foreach (string changer in changes) facts.Children.Add(Fact("Changed by " + changer));
            facts.Children.Add(Fact(mission.Folder));
            // Other missions of the same kind with the same Id are flagged, because Play and the
            // rotation both go by Id and cannot tell such maps apart.
            foreach (MissionInfo other in missions)
                if (other.Multiplayer == mission.Multiplayer && other.Id == mission.Id && Key(other) != Key(mission))
                    facts.Children.Add(Fact("Same number as " + other.Name + "!"));

            var note = (TextBlock)Root.FindName("NoteText");
            rotationBox.Visibility = mission.Multiplayer ? Visibility.Visible : Visibility.Collapsed;
            // Remove is offered only for a map that an enabled mod adds.
            removeButton.Visibility = mod != null ? Visibility.Visible : Visibility.Collapsed;
            if (mission.Multiplayer)
            {
                rotationBox.IsChecked = rotation.Contains(mission.Id);
                // Without a config the box still shows the state but cannot be changed.
                rotationBox.IsEnabled = hasRotation;
                note.Text = hasRotation ? "" : "No networkconfig.cfg yet. Start IGI 2 once.";
                mainButton.Content = "Find servers on this map";
            }
            else
            {
                note.Text = "";
                mainButton.Content = "Play mission";
            }
        }

        private static Border Fact(string text)
        {
            return new Border
            {
                BorderBrush = Xaml.Brush("LineStrong"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 2), Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock { Text = text, Foreground = Xaml.Brush("Text2"), FontSize = 12.0 }
            };
        }

        private void Text(string name, string text) { ((TextBlock)Root.FindName(name)).Text = text; }

        private void Play(MissionInfo mission)
        {
            // Example: mission 5 played windowed starts the game with "Level5 Window".
            launcher.Start(Game.ExeName, "Level" + mission.Id.ToString(CultureInfo.InvariantCulture) + (windowed() ? " Window" : ""),
                "Starting " + mission.Name + "...", true);
        }

        /// <summary>
        /// Reads a fresh config from disk rather than the rotation field, and refuses while the
        /// server runs. Reload runs whether or not this worked, so after a failure the checkbox
        /// goes back to what the file holds.
        /// </summary>
        private void SetRotation()
        {
            MissionInfo mission = Selected();
            if (mission == null || !launcher.HasGame) return;
            bool on = rotationBox.IsChecked == true;
            try
            {
                if (ServerProcess.IsRunning(launcher.GameFolder)) throw new ModException("Your server is running. Change its rotation under My server, or stop it.");
                ServerConfig config = ServerConfig.Load(launcher.GameFolder);
                if (config == null) throw new ModException("No networkconfig.cfg yet. Start IGI 2 once.");
                config.SetMap(mission.Id, on);
                config.Save();
                launcher.Status(mission.Name + (on ? " is in the server rotation." : " is out of the server rotation."));
            }
            catch (ModException ex) { launcher.Error("Could not change the rotation", ex.Message); }
            catch (IOException ex) { launcher.Error("Could not change the rotation", ex.Message); }
            catch (UnauthorizedAccessException ex) { launcher.Error("Could not change the rotation", ex.Message); }
            Reload();
        }

        /// <summary>
        /// The zip is imported first and enabled only if the imported mod has a map folder. A zip
        /// without one stays installed but switched off. Either way the multiplayer chip is checked
        /// and the page reloads, so the result is in view.
        /// </summary>
        private void AddMap()
        {
            if (!launcher.EnsureGameFolder()) return;
            var dialog = new OpenFileDialog { Title = "Add a multiplayer map", Filter = "Map zips (*.zip)|*.zip" };
            if (dialog.ShowDialog(launcher.Owner) != true) return;
            string game = launcher.GameFolder;
            string id = null;
            try
            {
                id = Mods.Import(game, dialog.FileName);
                // A map is not an art mod: one with nothing under MISSIONS is not a map either, and the player is
                // told instead of a mod of theirs switching itself on.
                ModInfo mod = Mods.LoadMods(game).Find(delegate(ModInfo m) { return m.Id == id; });
                if (mod == null || Mods.MapFolders(mod).Count == 0)
                {
                    launcher.Error("No map in this zip", Path.GetFileName(dialog.FileName) + " has no MISSIONS\\multiplayer\\<map>\\mission.qvm. Added under Installed, switched off.");
                    multiplayerChip.IsChecked = true;
                    Reload();
                    return;
                }
                Mods.Enable(game, mod);
                launcher.Status(mod.Name + " is added. Put it in the rotation to host it.");
            }
            catch (ModException ex) { launcher.Error("Could not add the map", ex.Message); }
            catch (IOException ex) { launcher.Error("Could not add the map", ex.Message); }
            catch (InvalidDataException ex) { launcher.Error("Could not add the map", Path.GetFileName(dialog.FileName) + " is not a readable zip: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { launcher.Error("Could not add the map", ex.Message); }
            multiplayerChip.IsChecked = true;
            Reload();
        }

        /// <summary>
        /// Removes the whole mod that added the selected map, with all its other maps and changes.
        /// A mod with a market version installed is removed; any other mod is only disabled.
        /// Nothing happens unless the player confirms.
        /// </summary>
        private void RemoveMap()
        {
            MissionInfo mission = Selected();
            string name = mission == null ? null : AddedBy(mission);
            ModInfo mod;
            if (name == null || !modsByName.TryGetValue(name, out mod)) return;
            bool isMarket = Market.InstalledVersion(launcher.GameFolder, mod.Id) != null;
            if (!Dialog.Ask(launcher.Owner, "Remove " + mission.Name + "?", (isMarket ? "The mod " + name + " is removed" : "The mod " + name + " is switched off") + ", with everything it changes.")) return;
            try
            {
                if (isMarket) Market.Remove(launcher.GameFolder, mod.Id); else Mods.Disable(launcher.GameFolder, mod);
                launcher.Status(mission.Name + " is removed.");
            }
            catch (ModException ex) { launcher.Error("Could not remove the map", ex.Message); }
            catch (IOException ex) { launcher.Error("Could not remove the map", ex.Message); }
            catch (UnauthorizedAccessException ex) { launcher.Error("Could not remove the map", ex.Message); }
            Reload();
        }
    }
}
