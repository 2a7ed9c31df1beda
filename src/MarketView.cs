/*
 * Runs the mod market page: it loads a mod list, shows it as a filterable grid with a details
 * pane, and installs or removes mods in the game folder. Load fetches the list on a background
 * thread, falling back to a cached copy and then to an embedded resource, and hands the result to
 * Loaded on the UI thread. ReadInstalled refreshes installed versions, then ScanDownloads matches
 * zips in the downloads folder, then ShowMods rebuilds the rows and ShowDetails redraws the
 * selected mod. Background threads, image loads and folder-watcher events report back through
 * launcher.OnUi, so the shared dictionaries, busy and armed are only changed on the UI thread.
 * Activate must run before anything shows, because it starts the watcher and the first load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JalsaNex
{
    sealed class MarketView
    {
        /// <summary>
        /// The tree loaded from MarketView.xaml. Every control used here is looked up by name
        /// inside it, so renaming an element in the XAML breaks the matching Find or FindName call.
        /// </summary>
        public readonly FrameworkElement Root;

        readonly Launcher launcher;

        readonly ListBox grid;
        readonly TextBox searchBox;
        readonly ItemsControl categories;
        readonly TextBlock countText;
        readonly FrameworkElement emptyPanel;
        readonly TextBlock emptyText;
        readonly Button refreshButton;
        readonly Button installButton;
        readonly Button removeButton;
        readonly Button pageButton;
        readonly Button chooseButton;

        /// <summary>
        /// The whole mod list in list order. Loaded replaces its contents, and the row order in the
        /// grid follows it.
        /// </summary>
        readonly List<MarketMod> mods = new List<MarketMod>();
        /// <summary>
        /// Mod id mapped to the first complete zip for that mod in the downloads folder.
        /// ScanDownloads clears and rebuilds it.
        /// </summary>
        readonly Dictionary<string, LocalDownload> ready = new Dictionary<string, LocalDownload>();
        /// <summary>
        /// Mod id mapped to the first incomplete zip seen before any complete one. A mod can be in
        /// both this map and ready, and Badge and ShowDetails check ready first.
        /// </summary>
        readonly Dictionary<string, LocalDownload> downloading = new Dictionary<string, LocalDownload>();
        /// <summary>
        /// Ids of mods whose install was clicked before their zip existed. DownloadsChanged
        /// installs these automatically once a new complete zip appears, and InstallFromZip removes
        /// the id whether the user goes ahead or declines.
        /// </summary>
        readonly HashSet<string> armed = new HashSet<string>();
        /// <summary>
        /// Debounce for folder events: each event restarts the timer, so a burst of writes while a
        /// file downloads produces one rescan 1.5 seconds after the last event.
        /// </summary>
        readonly DispatcherTimer rescan = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        /// <summary>
        /// Mod id mapped to the version string Market.InstalledVersion returned. The string can be
        /// empty, which ShowDetails shows as plain "Installed".
        /// </summary>
        readonly Dictionary<string, string> installed = new Dictionary<string, string>();
        /// <summary>
        /// Picture cache keyed by image URL, "@" and decode width. A null entry means a load is
        /// running or has failed, and either way the image is not fetched again.
        /// </summary>
        readonly Dictionary<string, Brush> pictures = new Dictionary<string, Brush>();

        /// <summary>
        /// The chosen category name. An empty string means all categories.
        /// </summary>
        string category = "";
        /// <summary>
        /// Describes where the current list came from, for example "built-in list". It is shown
        /// after the mod count.
        /// </summary>
        string source = "";
        string seltavo;
        /// <summary>
        /// Id of the mod being installed, or null when idle. While it is set, no other install or
        /// remove starts and the action buttons are disabled.
        /// </summary>
        string busy;
        bool loading;
        /// <summary>
        /// Set as soon as the first load starts, so later Activate calls only refresh the installed
        /// state, even if that load failed.
        /// </summary>
        bool loaded;
        /// <summary>
        /// Created once by Watch and kept for the life of the view.
        /// </summary>
        FileSystemWatcher watcher;

        public MarketView(Launcher launcher)
        {
            this.launcher = launcher;
            Root = Xaml.Load<FrameworkElement>("MarketView.xaml");

            grid = Xaml.Find<ListBox>(Root, "ModGrid");
            searchBox = Xaml.Find<TextBox>(Root, "SearchBox");
            categories = Xaml.Find<ItemsControl>(Root, "Categories");
            countText = Xaml.Find<TextBlock>(Root, "CountText");
            emptyPanel = Xaml.Find<FrameworkElement>(Root, "EmptyPanel");
            emptyText = Xaml.Find<TextBlock>(Root, "EmptyText");
            refreshButton = Xaml.Find<Button>(Root, "RefreshButton");
            installButton = Xaml.Find<Button>(Root, "InstallButton");
            removeButton = Xaml.Find<Button>(Root, "RemoveButton");
            pageButton = Xaml.Find<Button>(Root, "PageButton");
            chooseButton = Xaml.Find<Button>(Root, "ChooseButton");

            grid.SelectionChanged += (sender, e) => ShowDetails();
            searchBox.TextChanged += (sender, e) => ShowMods();
            refreshButton.Click += (sender, e) => Load();
            // Picks the action from the mod's kind. A mod with a direct download installs at once.
            // A Downloads-based mod with a complete zip installs from that zip. A Downloads-based
            // mod without one is armed and its page is opened, so the zip installs when it
            // arrives. Any other mod only opens its page.
            installButton.Click += (sender, e) =>
            {
                MarketMod mod = Selected();
                if (mod == null) return;
                if (mod.CanInstall) { Install(mod); return; }

                LocalDownload file;
                if (mod.FromDownloads && ready.TryGetValue(mod.Id, out file))
                    InstallFromZip(mod, file, false);
                else if (mod.FromDownloads)
                {
                    armed.Add(mod.Id);
                    OpenPage(mod);
                    launcher.Status("Download " + mod.NexusFile + " on Nexus Mods. It installs when the download is done.");
                    ShowDetails();
                }
                else OpenPage(mod);
            };
            chooseButton.Click += (sender, e) => { MarketMod mod = Selected(); if (mod != null) ChooseZip(mod); };
            // Stopping the timer first makes each tick a one-shot, so the rescan runs once per
            // quiet period and not every 1.5 seconds.
            rescan.Tick += (sender, e) => { rescan.Stop(); DownloadsChanged(); };
            removeButton.Click += (sender, e) => { MarketMod mod = Selected(); if (mod != null) Remove(mod); };
            pageButton.Click += (sender, e) => { MarketMod mod = Selected(); if (mod != null) OpenPage(mod); };
        }

        string ListUrl
        {
            // A blank or whitespace-only setting falls back to the built-in list address.
            get { return launcher.Settings.MarketUrl.Trim().Length > 0 ? launcher.Settings.MarketUrl.Trim() : "https://mods.example/launcher/mods.json"; }
        }

        string DownloadsFolder
        {
            // A blank setting falls back to the folder Market.DownloadsFolder reports.
            get { return launcher.Settings.DownloadsFolder.Trim().Length > 0 ? launcher.Settings.DownloadsFolder.Trim() : Market.DownloadsFolder(); }
        }

        /// <summary>
        /// Starts one watcher on the downloads folder. If the folder does not exist yet, no watcher
        /// is made and watcher stays null, so the next Activate tries again.
        /// </summary>
        void Watch()
        {
            if (watcher != null) return;

            string folder = DownloadsFolder;
            if (!Directory.Exists(folder)) return;

            watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            // Watcher events arrive off the UI thread, so the timer restart is sent through
            // launcher.OnUi.
            FileSystemEventHandler changed = delegate { launcher.OnUi(delegate { rescan.Stop(); rescan.Start(); }); };
            watcher.Created += changed;
            watcher.Changed += changed;
            watcher.Deleted += changed;
            // Renamed uses a different handler type, so this wrapper forwards its arguments to the
            // same restart logic.
            watcher.Renamed += delegate(object sender, RenamedEventArgs e) { changed(sender, e); };
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Rebuilds ready and downloading from the files Market.FindDownloads returns for each
        /// Downloads-based mod. Mods with a direct download are skipped.
        /// </summary>
        void ScanDownloads()
        {
            ready.Clear();
            downloading.Clear();
            string folder = DownloadsFolder;

            foreach (MarketMod mod in mods)
            {
                if (!mod.FromDownloads) continue;
                // Files are checked in the order returned. The first complete one wins and ends
                // the search, and only the first incomplete one before it is kept.
                foreach (LocalDownload file in Market.FindDownloads(mod, folder))
                    if (Market.Complete(file.Path)) { ready[mod.Id] = file; break; }
                    else if (!downloading.ContainsKey(mod.Id)) downloading[mod.Id] = file;
            }
        }

        /// <summary>
        /// Compares the ready paths before and after a rescan so that only zips that are new or
        /// have a changed path trigger anything. For example, if mod A was ready at p1 and is still
        /// at p1, nothing happens. A new p2 is installed if A is armed and newer, and otherwise
        /// only produces a status message.
        /// </summary>
        void DownloadsChanged()
        {
            // A copy of the paths is needed because ScanDownloads clears ready.
            Dictionary<string, string> before = new Dictionary<string, string>();
            foreach (KeyValuePair<string, LocalDownload> pair in ready) before[pair.Key] = pair.Value.Path;

            ScanDownloads();
            ShowMods();

            foreach (MarketMod mod in mods)
            {
                LocalDownload file;
                if (!ready.TryGetValue(mod.Id, out file)) continue;
                string known;
                if (before.TryGetValue(mod.Id, out known) && known == file.Path) continue;

                if (armed.Contains(mod.Id) && WantsInstall(mod, file)) InstallFromZip(mod, file, true);
                else launcher.Status(mod.NexusFile + " " + file.Version + " is in Downloads. Install it from the Market.");
            }
        }

        /// <summary>
        /// True when the mod is not installed, or when CompareVersions ranks the zip's version
        /// above the installed one with a positive result. An equal or older zip does not reinstall
        /// over the game.
        /// </summary>
        bool WantsInstall(MarketMod mod, LocalDownload file)
        {
            string version;
            return !installed.TryGetValue(mod.Id, out version) || Market.CompareVersions(file.Version, version) > 0;
        }

        static string SavedList
        {
            // The last fetched list is cached under DataFolder\Cache\mods.json.
            get { return Path.Combine(Path.Combine(Market.DataFolder, "Cache"), "mods.json"); }
        }

        /// <summary>
        /// The first call loads the list. Later calls only re-read the game folder, which can
        /// change while the page is hidden.
        /// </summary>
        public void Activate()
        {
            Watch();
            if (!loaded) Load();
            else ReadInstalled();
        }

        public void GameFolderChanged()
        {
            // Before the first load there are no mods to check, so nothing is read.
            if (loaded) ReadInstalled();
        }

        void Load()
        {
            // A second click while a fetch is running is ignored. Loaded clears this flag and
            // enables the refresh button again.
            if (loading) return;
            loading = true;
            loaded = true;
            refreshButton.IsEnabled = false;
            countText.Text = "Getting the mod list...";

            string url = ListUrl;
            // The fetch and parse run on a background thread so the window stays responsive. They
            // touch no controls until OnUi.
            new Thread(delegate()
            {
                string text = null, from = null, problem = null;
                try
                {
                    text = Market.FetchList(url);
                    // Parsed here only to check the text. If it throws, the catch below drops it,
                    // so a list that cannot be read is never written to the cache.
                    Market.Parse(text, new List<string>());
                    from = "list from " + new Uri(url).Host;
                    // A cache that cannot be written is skipped without a message, because the
                    // fetched list is still used.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(SavedList)); File.WriteAllText(SavedList, text, new UTF8Encoding(false)); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                catch (Exception e) { problem = e.Message; text = null; from = null; }

                // Fallback order: the cached list, then the list built into the program.
                if (text == null && File.Exists(SavedList))
                {
                    text = File.ReadAllText(SavedList, Encoding.UTF8);
                    from = "saved list from " + File.GetLastWriteTime(SavedList).ToString("d MMM yyyy");
                }
                if (text == null) { text = BuiltInList(); from = "built-in list"; }

                List<string> skipped = new List<string>();
                List<MarketMod> list;
                // The real parse collects skipped entries. If even this throws, the page shows an
                // empty list and the parse error.
                try { list = Market.Parse(text, skipped); }
                catch (Exception e) { list = new List<MarketMod>(); problem = e.Message; }

                launcher.OnUi(delegate() { Loaded(list, from, problem, skipped); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads the list embedded in the assembly under the resource name
        /// JalsaNex.market.mods.json.
        /// </summary>
        static string BuiltInList()
        {
            using (Stream stream = typeof(MarketView).Assembly.GetManifestResourceStream("JalsaNex.market.mods.json"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Runs on the UI thread with the thread's result. It swaps in the new list, reports a load
        /// problem before any skipped entries, then rebuilds the chips and the installed state.
        /// </summary>
        void Loaded(List<MarketMod> list, string from, string problem, List<string> skipped)
        {
            loading = false;
            refreshButton.IsEnabled = true;

            mods.Clear();
            mods.AddRange(list);
            source = from ?? "";

            if (problem != null) launcher.Status("Could not load the mod list (" + problem + "). Showing the " + source + ".");
            else if (skipped.Count > 0) launcher.Status(skipped.Count + " mod list entries skipped: " + string.Join("; ", skipped.ToArray()));

            BuildCategories();
            ReadInstalled();
        }

        /// <summary>
        /// Builds one radio chip per distinct non-empty category, after an "All" chip for the empty
        /// name. If the chosen category no longer exists, it resets to all.
        /// </summary>
        void BuildCategories()
        {
            List<string> names = new List<string> { "" };
            foreach (MarketMod mod in mods) if (mod.Category.Length > 0 && !names.Contains(mod.Category)) names.Add(mod.Category);
            if (!names.Contains(category)) category = "";

            List<RadioButton> items = new List<RadioButton>();
            foreach (string name in names)
            {
                // Each handler captures its own category name.
                string value = name;
                RadioButton item = new RadioButton { Content = name.Length > 0 ? name : "All", Style = Xaml.Style("ChipChoice"), GroupName = "MarketCategory", IsChecked = value == category };
                item.Checked += delegate { category = value; ShowMods(); };
                items.Add(item);
            }
            categories.ItemsSource = items;
            // The names list always includes the empty "All" entry, so the chips only show when
            // there are at least two real categories.
            categories.Visibility = names.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the installed version of every listed mod, and the Seltavo dll version, from the
        /// game folder. Then it rescans downloads and redraws, so badges and buttons match the
        /// disk.
        /// </summary>
        void ReadInstalled()
        {
            installed.Clear();
            // Null means the game has no Seltavo dll. A non-null value is whatever
            // SeltavoVersion returned.
            seltavo = null;

            // With no game folder, installed stays empty and seltavo stays null, so no mod shows
            // as installed.
            if (launcher.HasGame)
            {
                foreach (MarketMod mod in mods)
                {
                    string got = Market.InstalledVersion(launcher.GameFolder, mod.Id);
                    if (got != null) installed[mod.Id] = got;
                }

                string dll = Path.Combine(launcher.GameFolder, "plugins\\igi2_unified.dll");
                if (File.Exists(dll)) seltavo = Mods.SeltavoVersion(dll);
            }

            ScanDownloads();
            ShowMods();
        }

        /// <summary>
        /// The category filter applies first. The search text then matches, ignoring case, anywhere
        /// in the name, author, summary or category, and blank text matches every mod.
        /// </summary>
        bool Matches(MarketMod mod)
        {
            if (category.Length > 0 && mod.Category != category) return false;

            string search = searchBox.Text.Trim();
            return search.Length == 0
                || mod.Name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                || mod.Author.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                || mod.Summary.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                || mod.Category.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// For a Downloads-based mod, an update needs both an installed version and a ready zip
        /// whose version ranks higher. For a direct-download mod, it compares the list's version.
        /// For example, installed 1.0 with a ready zip 1.1 gives true, and with no ready zip gives
        /// false.
        /// </summary>
        bool UpdateWaiting(MarketMod mod)
        {
            string version;
            if (mod.FromDownloads)
            {
                LocalDownload file;
                return installed.TryGetValue(mod.Id, out version) && ready.TryGetValue(mod.Id, out file) && Market.CompareVersions(file.Version, version) > 0;
            }
            return mod.CanInstall && installed.TryGetValue(mod.Id, out version) && Market.CompareVersions(mod.Version, version) > 0;
        }

        /// <summary>
        /// Picks one label in priority order: update, installed, in Downloads, downloading, then
        /// the page kind for mods without a direct download, and otherwise the download size.
        /// </summary>
        string Badge(MarketMod mod)
        {
            if (UpdateWaiting(mod)) return "Update";
            if (installed.ContainsKey(mod.Id)) return "Installed";
            if (ready.ContainsKey(mod.Id)) return "In Downloads";
            if (downloading.ContainsKey(mod.Id)) return "Downloading";
            if (!mod.CanInstall) return mod.Page.IndexOf("nexusmods.com", StringComparison.OrdinalIgnoreCase) >= 0 ? "Nexus Mods" : "Web page";
            return Market.Size(mod.Size);
        }

        /// <summary>
        /// Rebuilds all rows from mods through the filter and keeps the selection by mod id,
        /// because the new row objects differ from the old ones.
        /// </summary>
        void ShowMods()
        {
            MarketMod keep = Selected();
            List<MarketRow> rows = new List<MarketRow>();

            foreach (MarketMod mod in mods)
            {
                if (!Matches(mod)) continue;
                MarketRow row = new MarketRow
                {
                    Mod = mod,
                    Name = mod.Name,
                    Sub = Join(mod.Author, mod.Category),
                    Summary = mod.Summary.Length > 0 ? mod.Summary : mod.Description,
                    Badge = Badge(mod),
                    BadgeVisibility = Visibility.Visible
                };
                // The picture loads in the background. When it arrives, every row shown then using
                // the same image URL gets the brush.
                row.Art = Picture(mod, 480, delegate
                {
                    // The lookup key must use the same width, 480, that is passed to Picture.
                    foreach (MarketRow shown in grid.ItemsSource) if (shown.Mod.Image == mod.Image) shown.Art = pictures[mod.Image + "@480"];
                });
                rows.Add(row);
            }

            grid.ItemsSource = rows;
            // A selected mod that no longer matches the filter leaves nothing selected, and
            // ShowDetails then shows the empty pane.
            foreach (MarketRow row in rows) if (keep != null && row.Mod.Id == keep.Id) grid.SelectedItem = row;

            int count = mods.Count;
            // The count is of all mods, not of the filtered rows. For example, 12 mods gives "12
            // mods  ·  " followed by the source text, and 0 mods shows only the source.
            countText.Text = count == 0 ? source : count + (count == 1 ? " mod" : " mods") + (source.Length > 0 ? "  ·  " + source : "");
            // While a load is running the empty panel stays hidden, so it does not flash before
            // the list arrives.
            emptyPanel.Visibility = rows.Count == 0 && !loading ? Visibility.Visible : Visibility.Collapsed;
            emptyText.Text = mods.Count == 0 ? "No mods. The mod list is empty or could not be read." : "No mod matches the search.";
            ShowDetails();
        }

        static string Join(string a, string b)
        {
            // Puts a separator only when both parts are set. For example, "Ann" and "" gives
            // "Ann".
            return a.Length > 0 && b.Length > 0 ? a + "  ·  " + b : a + b;
        }

        MarketMod Selected()
        {
            MarketRow row = grid.SelectedItem as MarketRow;
            return row != null ? row.Mod : null;
        }

        /// <summary>
        /// Returns the cached brush at once, or null while the image loads. The first request marks
        /// the key and fetches on the thread pool. On success it stores the brush and calls ready
        /// on the UI thread. On failure the null entry stays, so that URL and width are not fetched
        /// again.
        /// </summary>
        Brush Picture(MarketMod mod, int width, Action ready)
        {
            if (mod.Image.Length == 0) return null;

            string key = mod.Image + "@" + width;
            Brush brush;
            if (pictures.TryGetValue(key, out brush)) return brush;
            pictures[key] = null;

            string url = mod.Image;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    byte[] bytes = Market.Picture(url);
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = new MemoryStream(bytes);
                    // Decoding at the display width keeps large images small in memory.
                    image.DecodePixelWidth = width;
                    // OnLoad reads the whole stream at EndInit, so the image does not depend on
                    // the stream afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    // Freezing the image and the brush lets objects built on a pool thread be used
                    // on the UI thread.
                    image.Freeze();

                    ImageBrush loadedBrush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                    loadedBrush.Freeze();

                    launcher.OnUi(delegate { pictures[key] = loadedBrush; ready(); });
                }
                catch (Exception) { }
            });
            return null;
        }

        /// <summary>
        /// Returns a message when the mod needs a newer Seltavo patch than the game has, and
        /// otherwise null. An empty seltavo string counts as unknown and does not block. For
        /// example, a requirement of 2.0 with 1.5 installed blocks, and with 2.0 installed it does
        /// not.
        /// </summary>
        string MissingRequirement(MarketMod mod)
        {
            if (mod.RequiresSeltavo.Length == 0) return null;
            if (seltavo == null) return "Needs the Seltavo patch " + mod.RequiresSeltavo + " or newer. This game has none.";
            if (seltavo.Length > 0 && Market.CompareVersions(seltavo, mod.RequiresSeltavo) < 0) return "Needs the Seltavo patch " + mod.RequiresSeltavo + " or newer. This game has " + seltavo + ".";
            return null;
        }

        /// <summary>
        /// Redraws the details pane for the selected mod: the picture, text, fact chips, note, and
        /// the state of every action button. It is called after any change to the selection, the
        /// downloads, the installed state or busy.
        /// </summary>
        void ShowDetails()
        {
            MarketMod mod = Selected();
            ((FrameworkElement)Root.FindName("NoSelection")).Visibility = mod == null ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)Root.FindName("Details")).Visibility = mod == null ? Visibility.Collapsed : Visibility.Visible;
            if (mod == null) return;

            Border art = (Border)Root.FindName("Picture");
            // Until the picture arrives, a plain background shows. The callback redraws only if
            // the selected mod still uses that image.
            art.Background = Picture(mod, 720, delegate { MarketMod now = Selected(); if (now != null && now.Image == mod.Image) ShowDetails(); }) ?? Xaml.Brush("Raised");

            Text("NameText", mod.Name);
            Text("ByText", Join(mod.Author.Length > 0 ? "by " + mod.Author : "", mod.Version.Length > 0 ? "version " + mod.Version : ""));
            // Literal backslash-n pairs in the list text become line breaks.
            Text("DescriptionText", (mod.Description.Length > 0 ? mod.Description : mod.Summary).Replace("\\n", "\n"));

            string installedVersion;
            bool isInstalled = installed.TryGetValue(mod.Id, out installedVersion);
            WrapPanel facts = (WrapPanel)Root.FindName("Facts");
            facts.Children.Clear();
            if (mod.Category.Length > 0) facts.Children.Add(Fact(mod.Category));
            if (mod.CanInstall) facts.Children.Add(Fact(Market.Size(mod.Size)));
            LocalDownload file;
            bool isReady = ready.TryGetValue(mod.Id, out file);
            if (mod.FromDownloads) facts.Children.Add(Fact("Nexus Mods"));
            if (isInstalled) facts.Children.Add(Fact(installedVersion.Length > 0 ? "Installed " + installedVersion : "Installed"));
            if (mod.RequiresSeltavo.Length > 0) facts.Children.Add(Fact("Seltavo " + mod.RequiresSeltavo + "+"));

            string missing = MissingRequirement(mod);
            bool busyNow = busy != null;
            TextBlock note = (TextBlock)Root.FindName("NoteText");
            if (mod.FromDownloads)
            {
                // A missing requirement overrides every other note. Otherwise the note says the
                // zip is downloading, or how to get it, or which zip is ready with its size and
                // date.
                note.Text = missing ?? (!isReady ? (downloading.ContainsKey(mod.Id)
                    ? System.IO.Path.GetFileName(downloading[mod.Id].Path) + " is still downloading."
                    : "Download " + mod.NexusFile + " from Nexus Mods (log in first). The launcher finds it in Downloads" + (armed.Contains(mod.Id) ? " and installs it." : ".")) : "In Downloads: " + System.IO.Path.GetFileName(file.Path) + ", " + Market.Size(file.Size) + ", " + file.Time.ToString("d MMM yyyy") + ".");
            }
            else note.Text = missing ?? (!mod.CanInstall ? "Download it on " + Host(mod.Page) + "." : "Downloads from " + Host(mod.Download) + ", checked before install.");
            note.Visibility = Visibility.Visible;

            // A Downloads-based mod that is not being installed offers, in order: update from the
            // zip, installed, install from the zip, or open the page. Mods being installed,
            // web-only mods and direct-download mods follow the branches below.
            if (mod.FromDownloads && busy != mod.Id)
            {
                if (isReady && UpdateWaiting(mod)) installButton.Content = "Update to " + file.Version + " from Downloads";
                else if (isInstalled) installButton.Content = "Installed";
                else if (isReady) installButton.Content = "Install " + file.Version + " from Downloads";
                else installButton.Content = "Open on Nexus Mods";
                // The check reads the caption just set, so "Installed" stays disabled, as does any
                // action blocked by a requirement or another install.
                installButton.IsEnabled = (string)installButton.Content != "Installed" && missing == null && !busyNow;
            }
            else if (!mod.CanInstall && !mod.FromDownloads) { installButton.Content = "Open page"; installButton.IsEnabled = true; }
            else if (busy == mod.Id) { installButton.Content = "Installing..."; installButton.IsEnabled = false; }
            else if (UpdateWaiting(mod)) { installButton.Content = "Update to " + mod.Version; installButton.IsEnabled = missing == null && !busyNow; }
            else if (isInstalled) { installButton.Content = "Installed"; installButton.IsEnabled = false; }
            else { installButton.Content = "Install"; installButton.IsEnabled = missing == null && !busyNow; }

            removeButton.Visibility = isInstalled ? Visibility.Visible : Visibility.Collapsed;
            removeButton.IsEnabled = !busyNow;
            // The page button is hidden when the install button already opens the page.
            pageButton.Visibility = mod.Page.Length > 0 && (mod.CanInstall || (mod.FromDownloads && (string)installButton.Content != "Open on Nexus Mods")) ? Visibility.Visible : Visibility.Collapsed;
            chooseButton.Visibility = mod.FromDownloads ? Visibility.Visible : Visibility.Collapsed;
            chooseButton.IsEnabled = !busyNow;
            ((FrameworkElement)Root.FindName("ProgressPanel")).Visibility = busy == mod.Id ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds one small bordered chip for the facts row.
        /// </summary>
        static Border Fact(string text)
        {
            return new Border
            {
                BorderBrush = Xaml.Brush("LineStrong"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock { Text = text, Foreground = Xaml.Brush("Text2"), FontSize = 12 }
            };
        }

        void Text(string name, string text)
        {
            ((TextBlock)Root.FindName(name)).Text = text;
        }

        static string Host(string url)
        {
            Uri uri;
            // Input that is not an absolute URL is shown as it is.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url;
        }

        /// <summary>
        /// Shows a stage name and a bar from 0 to 1. For example, done 5 and total 20 gives 0.25
        /// and "5 of 20 files" while putting files in place, and sizes in bytes otherwise.
        /// </summary>
        void ShowProgress(string state, long done, long total)
        {
            bool placingFiles = state == "Putting files in place";
            Text("ProgressText", state);
            // While putting files in place, progress is counted in files. Otherwise it is counted in bytes. A
            // total of zero or less shows no numbers and an empty bar.
            Text("ProgressNumbers", total <= 0 ? "" : placingFiles ? done + " of " + total + " files" : Market.Size(done) + " of " + Market.Size(total));
            ((ProgressBar)Root.FindName("Progress")).Value = total > 0 ? (double)done / total : 0;
        }

        /// <summary>
        /// Downloads the mod's zip into DataFolder\Downloads on a background thread, then installs
        /// it into the game folder. It only starts when idle, with a game folder set and the game
        /// not running.
        /// </summary>
        void Install(MarketMod mod)
        {
            if (busy != null || !launcher.EnsureGameFolder()) return;
            if (Game.IsRunning()) { launcher.Error("IGI 2 is running", "Close IGI 2 first."); return; }

            string game = launcher.GameFolder;
            string downloads = Path.Combine(Market.DataFolder, "Downloads");
            // busy is set before the thread starts, so clicks during the install are refused and
            // the pane shows progress.
            busy = mod.Id;
            ShowProgress("Downloading", 0, mod.Size);
            ShowDetails();
            launcher.Status("Downloading " + mod.Name + "...");

            new Thread(delegate()
            {
                string problem = null;
                try
                {
                    string zip = Market.Download(mod, downloads, delegate(long done, long total) { launcher.OnUi(delegate { ShowProgress("Downloading", done, total); }); });
                    // The bar is filled while installing, because this path reports no install
                    // progress.
                    launcher.OnUi(delegate { ShowProgress("Installing", mod.Size, mod.Size); });
                    // The downloaded zip is deleted even when the install throws.
                    try { Market.Install(game, mod, zip); } finally { File.Delete(zip); }
                }
                catch (MarketException e) { problem = e.Message; }
                catch (ModException e) { problem = e.Message; }
                catch (IOException e) { problem = e.Message; }
                catch (UnauthorizedAccessException e) { problem = e.Message + "\n\nThe game folder may need administrator rights."; }
                catch (InvalidDataException e) { problem = "The download is not a readable zip file: " + e.Message; }

                // Back on the UI thread, busy is cleared and the installed state is re-read before
                // the result is reported, so the buttons are enabled again either way.
                launcher.OnUi(delegate()
                {
                    busy = null;
                    ReadInstalled();
                    if (problem == null) launcher.Status(mod.Name + " " + mod.Version + " is installed and on.");
                    else { launcher.Status("Could not install " + mod.Name + "."); launcher.Error("Could not install " + mod.Name, problem); }
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Installs from a zip the user already has. With automatic set, as from DownloadsChanged,
        /// a running game produces a status message instead of a dialog. Clashing files from
        /// another Seltavo build need the user's consent, and declining disarms the mod.
        /// </summary>
        void InstallFromZip(MarketMod mod, LocalDownload file, bool automatic)
        {
            if (busy != null || !launcher.EnsureGameFolder()) return;
            if (Game.IsRunning()) { if (automatic) launcher.Status(mod.NexusFile + " " + file.Version + " is downloaded. Close IGI 2 and install it from the Market."); else launcher.Error("IGI 2 is running", "Close IGI 2 first."); return; }

            string game = launcher.GameFolder;
            List<string> clashes = Market.Conflicts(game, mod);
            if (clashes.Count > 0 && !Dialog.Ask(launcher.Owner, "Install " + mod.Name + "?", "This game has " + string.Join(", ", clashes.ToArray()) + " from a different Seltavo build. They may not work together.\n\nRemoving " + mod.Name + " later restores the game. Install anyway?"))
            {
                armed.Remove(mod.Id);
                ShowDetails();
                return;
            }
            armed.Remove(mod.Id);
            busy = mod.Id;
            // A total of zero shows the stage name with an empty bar until Market.Install reports
            // progress.
            ShowProgress("Unpacking", 0, 0);
            ShowDetails();
            launcher.Status("Installing " + mod.Name + " " + file.Version + " from " + Path.GetFileName(file.Path) + "...");

            new Thread(delegate()
            {
                string problem = null;
                // Market.Install reports each stage and count, which are passed to ShowProgress on
                // the UI thread. The user's zip is not deleted here.
                try { Market.Install(game, mod, file.Path, file.Version, "Downloads: " + Path.GetFileName(file.Path), "", delegate(string stage, long done, long total) { launcher.OnUi(delegate { ShowProgress(stage, done, total); }); }); }
                catch (MarketException e) { problem = e.Message; }
                catch (ModException e) { problem = e.Message; }
                catch (IOException e) { problem = e.Message; }
                catch (UnauthorizedAccessException e) { problem = e.Message + "\n\nThe game folder may need administrator rights."; }
                catch (InvalidDataException e) { problem = "The zip cannot be read: " + e.Message; }

                launcher.OnUi(delegate()
                {
                    busy = null;
                    ReadInstalled();
                    if (problem == null) launcher.Status(mod.Name + " " + file.Version + " is installed and on.");
                    else { launcher.Status("Could not install " + mod.Name + "."); launcher.Error("Could not install " + mod.Name, problem); }
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Lets the user pick a zip by hand. A name that Market.NexusVersion does not recognise
        /// needs confirmation and installs with an empty version. An incomplete file is refused.
        /// </summary>
        void ChooseZip(MarketMod mod)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Choose the " + mod.NexusFile + " zip",
                Filter = "Zip files (*.zip)|*.zip",
                InitialDirectory = Directory.Exists(DownloadsFolder) ? DownloadsFolder : null
            };
            if (dialog.ShowDialog(launcher.Owner) != true) return;

            string name = Path.GetFileName(dialog.FileName);
            string version = Market.NexusVersion(mod, name);
            if (version == null && !Dialog.Ask(launcher.Owner, "Use this file?", name + " does not look like " + mod.NexusFile + ". Install it as " + mod.Name + " anyway?")) return;
            if (!Market.Complete(dialog.FileName)) { launcher.Error("Not ready", name + " is incomplete. Wait for the download to finish."); return; }

            FileInfo info = new FileInfo(dialog.FileName);
            InstallFromZip(mod, new LocalDownload { Path = dialog.FileName, Version = version ?? "", Size = info.Length, Time = info.LastWriteTime }, false);
        }

        /// <summary>
        /// Deletes the mod's files after confirmation and reports any error. ReadInstalled runs
        /// whether or not removal succeeded, so the pane matches the disk.
        /// </summary>
        void Remove(MarketMod mod)
        {
            if (busy != null || !launcher.HasGame) return;
            if (!Dialog.Ask(launcher.Owner, "Remove " + mod.Name + "?", "Its files are deleted and the game's own files come back.")) return;

            try { Market.Remove(launcher.GameFolder, mod.Id); launcher.Status(mod.Name + " is removed."); }
            catch (ModException e) { launcher.Error("Could not remove " + mod.Name, e.Message); }
            catch (IOException e) { launcher.Error("Could not remove " + mod.Name, e.Message); }
            catch (UnauthorizedAccessException e) { launcher.Error("Could not remove " + mod.Name, e.Message); }
            ReadInstalled();
        }

        void OpenPage(MarketMod mod)
        {
            // A page opens only when Market.AllowedUrl accepts it. Otherwise nothing happens and
            // no message is shown.
            if (Market.AllowedUrl(mod.Page)) Process.Start(mod.Page);
        }
    }
}
