/*
 * Builds the mods screen: one grouped list of mods, plugins and a single-player free-camera
 * option, all read from the game folder, plus a detail panel and filter chips by kind. The
 * constructor loads the layout and wires events. Reload rebuilds every row from disk, rebuilds the
 * chips and rebinds a filtered, grouped view. The toggle handler, Add and the chips change files
 * or the filter and then call Reload, so the list always comes from disk again. ShowDetails fills
 * the panel from whatever row is selected, and the `rows` and `kind` fields are the state shared
 * between these steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace JalsaNex
{
    /// <summary>Mods and plugins: one list, grouped.</summary>
    internal sealed class ModsView
    {
        public readonly FrameworkElement Root;
        readonly Launcher launcher;
        readonly ListBox list;
        readonly TextBlock emptyText;
        readonly ItemsControl kindChips;
        /// <summary>
        /// All rows, before filtering; BuildKindChips reads it to learn which kinds exist, and the
        /// list shows only a filtered copy.
        /// </summary>
        readonly List<ModRow> rows = new List<ModRow>();
        /// <summary>
        /// The chosen kind filter; BuildKindChips resets it to "" when no row has that kind any
        /// more.
        /// </summary>
        string kind = ""; // "" is all

        const string ModGroup = "MODS";
        const string PluginGroup = "PLUGINS";
        const string SinglePlayerGroup = "SINGLE PLAYER";

        /// <summary>
        /// One shared instance serves as the free-camera row's Item; Key maps any FreeCamOption to
        /// "freecam" so selection survives a Reload.
        /// </summary>
        static readonly FreeCamOption FreeCam = new FreeCamOption();
        const string FreeCamHelp =
            "In single player, F7 lets the camera leave you: W A S D fly where you look, Space up, C down, "
            + "Shift faster, Alt slower, the mouse turns it. The HUD and you are gone from view meanwhile.\n\n"
            + "F7 again puts you where the camera is: standing on the ground under it, or, high in the air, "
            + "dropping from there without fall damage. With no ground under the camera you stay where you were.\n\n"
            + "Not in multiplayer. Changes take effect the next time IGI 2 starts; the Seltavo patch 1.0.187 or newer does it.";

        const string Help =
            "Mods: folders or .zips in the mods folder, laid out like the game folder.\n"
            + "Plugins: DLLs in the plugins folder.\n"
            + "Drop files on the list to add them. Close IGI 2 first.";

        public ModsView(Launcher launcher)
        {
            this.launcher = launcher;
            Root = Xaml.Load<FrameworkElement>("ModsView.xaml");
            list = Xaml.Find<ListBox>(Root, "ItemList");
            emptyText = Xaml.Find<TextBlock>(Root, "EmptyText");
            list.SelectionChanged += delegate { ShowDetails(); };
            // Clicks from buttons inside the item templates bubble up to this one handler;
            // SwitchClicked ignores all but the CheckBox tagged "toggle".
            list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(SwitchClicked));
            list.Drop += delegate(object sender, DragEventArgs e)
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) Add((string[])e.Data.GetData(DataFormats.FileDrop));
            };
            Xaml.Find<Button>(Root, "AddButton").Click += delegate { AddWithDialog(); };
            Xaml.Find<Button>(Root, "FolderButton").Click += delegate { OpenFolder(); };
            kindChips = Xaml.Find<ItemsControl>(Root, "KindChips");
            // With nothing selected yet, this shows the general Help text in the panel.
            ShowDetails();
        }

        public void Reload()
        {
            var selected = list.SelectedItem as ModRow;
            // Rows are new objects after every Reload, so the selection is remembered by a key and
            // not by reference.
            var selectedKey = selected == null ? null : Key(selected.Item);
            rows.Clear();
            if (launcher.HasGame)
            {
                var game = launcher.GameFolder;
                // Maps every file of an enabled mod to that mod's name, ignoring case; if two mods
                // list the same file, the later one wins. Disabled mods are left out, so their
                // plugins keep their own note.
                var byFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var mod in Mods.LoadMods(game))
                {
                    if (mod.Enabled) foreach (var file in mod.Files) byFile[file] = mod.Name;
                    var kinds = Mods.Kinds(mod);
                    // Sub joins only the non-empty parts: kinds "Maps", version "1.2" and no
                    // author give "Maps  ·  version 1.2".
                    rows.Add(new ModRow
                    {
                        Group = ModGroup,
                        Name = mod.Name,
                        Kinds = kinds,
                        Sub = Join(string.Join(", ", kinds.ToArray()), Join(mod.Version.Length > 0 ? "version " + mod.Version : "", mod.Author.Length > 0 ? "by " + mod.Author : "")),
                        Right = mod.Files.Count + (mod.Files.Count == 1 ? " file" : " files"),
                        Icon = "\uE7B8",
                        On = mod.Enabled,
                        Item = mod
                    });
                }
                foreach (var plugin in Mods.LoadPlugins(game))
                {
                    string byMod;
                    // A plugin whose path "plugins\name.dll" appears in an enabled mod's file list
                    // is labelled "from the mod X" instead of with plugin.Note.
                    var owner = byFile.TryGetValue("plugins\\" + plugin.FileName, out byMod) ? "from the mod " + byMod : plugin.Note;
                    rows.Add(new ModRow
                    {
                        Group = PluginGroup,
                        Name = plugin.FileName,
                        Kinds = new List<string> { Mods.KindPlugin },
                        Sub = Join(owner, plugin.Version),
                        Right = plugin.Enabled ? "" : "in _disabled",
                        Icon = "\uE943",
                        On = plugin.Enabled,
                        Item = plugin
                    });
                }
                // The free-camera row appears only when the FreeCamOption.Ini file exists in the
                // game folder.
                if (File.Exists(Path.Combine(game, FreeCamOption.Ini)))
                    rows.Add(new ModRow
                    {
                        Group = SinglePlayerGroup,
                        Name = "True free camera",
                        Kinds = new List<string>(),
                        Sub = "F7: fly the camera, no HUD, you vanish  ·  F7 again: you are put there",
                        Right = "F7",
                        Icon = "\uE722",
                        On = FreeCamOption.IsOn(game),
                        Item = FreeCam
                    });
            }
            // This must run before filtering, because it may reset kind to "" when the chosen kind
            // no longer appears in any row.
            BuildKindChips();
            var view = new ListCollectionView(rows.FindAll(r => kind.Length == 0 || r.Kinds.Contains(kind)));
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            list.ItemsSource = view;
            // When no new row has the old key, nothing is selected, and ShowDetails falls back to
            // the Help text.
            foreach (var r in rows) if (Key(r.Item) == selectedKey) list.SelectedItem = r;
            // The empty message checks the unfiltered rows, so a filter that hides everything does
            // not show it.
            emptyText.Text = !launcher.HasGame ? "Pick the game folder first."
                : rows.Count == 0 ? "No mods or plugins yet. Drop a .zip here or press Add mod." : "";
            ShowDetails();
        }

        /// <summary>
        /// Makes an "All" chip and then one chip per kind in Mods.KindOrder that some row has;
        /// kinds missing from KindOrder get no chip of their own.
        /// </summary>
        void BuildKindChips()
        {
            var present = new HashSet<string>();
            foreach (var r in rows) foreach (var k in r.Kinds) present.Add(k);
            if (!present.Contains(kind)) kind = "";
            var chips = new List<RadioButton>();
            foreach (var k in new[] { "" }.Concat(Mods.KindOrder))
            {
                if (k.Length > 0 && !present.Contains(k)) continue;
                var chip = new RadioButton
                {
                    Content = k.Length > 0 ? k : "All",
                    Style = Xaml.Style("ChipChoice"),
                    GroupName = "ModKind",
                    IsChecked = k == kind
                };
                // IsChecked is set in the initializer before this handler is attached, so building
                // the chips does not fire it; only the user's choice sets kind and calls Reload,
                // which builds the chips again.
                chip.Checked += delegate { kind = k; Reload(); };
                chips.Add(chip);
            }
            kindChips.ItemsSource = chips;
            // Chips are hidden unless at least two different kinds are present.
            kindChips.Visibility = present.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// With either part empty it returns the other unchanged, so "" and "" give "" and "on"
        /// alone stays "on"; otherwise "a" and "b" give "a  ·  b".
        /// </summary>
        static string Join(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0) return a + b;
            return a + "  ·  " + b;
        }

        /// <summary>
        /// Returns null only for an object that is none of the three item types.
        /// </summary>
        static string Key(object item)
        {
            if (item is FreeCamOption) return "freecam";
            var mod = item as ModInfo;
            if (mod != null) return "mod:" + mod.Id;
            var plugin = item as PluginInfo;
            return plugin == null ? null : "plugin:" + plugin.FileName;
        }

        /// <summary>
        /// By the time Click is raised the CheckBox has already toggled, so IsChecked holds the
        /// state the user asked for.
        /// </summary>
        void SwitchClicked(object sender, RoutedEventArgs e)
        {
            var box = e.OriginalSource as CheckBox;
            if (box == null || !"toggle".Equals(box.Tag) || !launcher.HasGame) return;
            var row = box.DataContext as ModRow;
            if (row == null) return;
            var on = box.IsChecked == true;
            var game = launcher.GameFolder;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var mod = row.Item as ModInfo;
                if (mod != null)
                {
                    if (on) Mods.Enable(game, mod); else Mods.Disable(game, mod);
                    launcher.Status(mod.Name + (on ? " is on." : " is off."));
                }
                else if (row.Item is PluginInfo plugin)
                {
                    // The wait cursor is cleared before a possible question box, so the prompt is
                    // not shown under it.
                    Mouse.OverrideCursor = null;
                    // Switching off a plugin whose name starts with "igi2_unified" needs a yes; on
                    // no, Reload puts the box back to the plugin's real state, and the finally
                    // block still clears the cursor.
                    if (!on && plugin.FileName.StartsWith("igi2_unified", StringComparison.OrdinalIgnoreCase)
                        && !Dialog.Ask(launcher.Owner, "Turn off the Seltavo patch?",
                            "Its fixes, settings and multiplayer changes stop."))
                    {
                        Reload();
                        return;
                    }
                    Mods.SetPluginEnabled(game, plugin, on);
                    launcher.Status(plugin.FileName + (on ? " is on." : " is off (moved to plugins\\_disabled)."));
                }
                else if (row.Item is FreeCamOption)
                {
                    FreeCamOption.Set(game, on);
                    launcher.Status(on ? "True free camera is on: F7 in single player, from the next start of IGI 2." : "True free camera is off.");
                }
            }
            catch (ModException ex) { Mouse.OverrideCursor = null; launcher.Error("Could not change it", ex.Message); }
            catch (IOException ex) { Mouse.OverrideCursor = null; launcher.Error("Could not change it", ex.Message); }
            catch (UnauthorizedAccessException ex) { Mouse.OverrideCursor = null; launcher.Error("Could not change it", ex.Message + "\n\nThe game folder may need administrator rights."); }
            finally { Mouse.OverrideCursor = null; }
            // Runs after success and after a caught error alike, so the checkbox is reread from
            // disk instead of keeping a state that failed to apply.
            Reload();
        }

        /// <summary>
        /// Looks up the panel's text blocks on every call and picks the text by the type of the
        /// selected row's Item.
        /// </summary>
        void ShowDetails()
        {
            var row = list.SelectedItem as ModRow;
            var title = Xaml.Find<TextBlock>(Root, "TitleText");
            var meta = Xaml.Find<TextBlock>(Root, "MetaText");
            var body = Xaml.Find<TextBlock>(Root, "BodyText");
            var filesHead = Xaml.Find<TextBlock>(Root, "FilesHead");
            var filesText = Xaml.Find<TextBlock>(Root, "FilesText");
            var mod = row == null ? null : row.Item as ModInfo;
            var plugin = row == null ? null : row.Item as PluginInfo;
            filesHead.Visibility = mod != null ? Visibility.Visible : Visibility.Collapsed;
            filesText.Text = "";
            if (mod != null)
            {
                title.Text = mod.Name;
                meta.Text = Join(Join(mod.Version.Length > 0 ? "Version " + mod.Version : "",
                    mod.Author.Length > 0 ? "by " + mod.Author : ""), mod.Enabled ? "on" : "off");
                body.Text = (mod.Description.Length > 0 ? mod.Description.Trim() + "\n\n" : "") + "Folder: " + mod.Folder;
                var files = new StringBuilder();
                // At most 300 file names are listed, followed by "..." when there are more.
                for (int i = 0; i < mod.Files.Count && i < 300; i++) files.AppendLine(mod.Files[i]);
                if (mod.Files.Count > 300) files.AppendLine("...");
                filesText.Text = files.ToString();
            }
            else if (plugin != null)
            {
                title.Text = plugin.FileName;
                meta.Text = Join(Join(plugin.Note, plugin.Version), plugin.Enabled ? "on" : "off");
                body.Text = "File: " + plugin.Path;
            }
            else if (row != null && row.Item is FreeCamOption)
            {
                title.Text = "True free camera";
                // Uses the row's On value, read from disk at the last Reload.
                meta.Text = Join("Single player  ·  F7", row.On ? "on" : "off");
                body.Text = FreeCamHelp;
            }
            else
            {
                title.Text = "Mods";
                meta.Text = "How they work";
                body.Text = Help;
            }
        }

        void AddWithDialog()
        {
            // Without a game folder no dialog is shown.
            if (!launcher.EnsureGameFolder()) return;
            var dialog = new OpenFileDialog
            {
                Title = "Add a mod or a plugin",
                Filter = "Mods and plugins (*.zip, *.dll)|*.zip;*.dll|All files (*.*)|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(launcher.Owner) == true) Add(dialog.FileNames);
        }

        /// <summary>
        /// Imports each path on its own: a failure is reported under that file's name and the rest
        /// still go ahead. The status line lists the names Import returned, and Reload runs even
        /// when everything failed.
        /// </summary>
        void Add(string[] paths)
        {
            if (paths == null || !launcher.EnsureGameFolder()) return;
            var added = new List<string>();
            foreach (var path in paths)
            {
                string error = null;
                try { added.Add(Mods.Import(launcher.GameFolder, path)); }
                catch (ModException ex) { error = ex.Message; }
                catch (IOException ex) { error = ex.Message; }
                catch (InvalidDataException ex) { error = Path.GetFileName(path) + " is not a readable .zip file: " + ex.Message; }
                catch (UnauthorizedAccessException ex) { error = ex.Message; }
                if (error != null) launcher.Error("Could not add " + Path.GetFileName(path), error);
            }
            if (added.Count > 0) launcher.Status("Added " + string.Join(", ", added.ToArray()) + ". Switch it on to use it.");
            Reload();
        }

        void OpenFolder()
        {
            if (!launcher.EnsureGameFolder()) return;
            var folder = Mods.ModsRoot(launcher.GameFolder);
            // Creates the mods folder if needed so that opening it in the shell has something to
            // show; an existing folder is left as it is.
            Directory.CreateDirectory(folder);
            Process.Start(folder);
        }
    }
}
