/*
 * Loads each named ini file that exists under the game folder, turns every entry into a SettingRow
 * and shows them all in one grouped, filtered list for editing in a modal dialog. SettingRow keeps
 * the value read at load next to the edited one, so Changed and its opacity cue compare the two,
 * and the reset buttons copy the default into Value. Save walks the rows and writes only changed
 * ones back into their IniFile. It then saves each touched file once before closing with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace JalsaNex
{
    /// <summary>
    /// One setting as the board below draws it.
    /// </summary>
    public sealed class SettingRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Value; the object initializer sets it before any binding subscribes,
        /// so that first assignment raises no event.
        /// </summary>
        private string value;

        /// <summary>
        /// The loaded file this row writes back to on save; all rows from one file share the same
        /// instance.
        /// </summary>
        public IniFile File;
        public string Section;
        public string Group { get; set; }
        public string Key { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Value as read from the file and never edited afterwards; Changed measures edits against
        /// it.
        /// </summary>
        public string Loaded;
        /// <summary>
        /// Null when the entry has no default, which hides the reset button and leaves DefaultText
        /// empty.
        /// </summary>
        public string Default;
        public string DefaultText { get; set; }
        public Visibility ResetVisibility { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // Raised only when something has subscribed; ChangedOpacity is announced too
                // because it is derived from the value, and a binding to it would not refresh
                // otherwise.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Value"));
                    PropertyChanged(this, new PropertyChangedEventArgs("ChangedOpacity"));
                }
            }
        }

        /// <summary>
        /// Both sides are compared trimmed, so stepping through a value and back does
        /// not count as editing it.
        /// </summary>
        public bool Changed
        {
            get { return (value ?? "").Trim() != (Loaded ?? "").Trim(); }
        }

        /// <summary>
        /// 1 or 0 so a changed marker can bind straight to Opacity, e.g. loaded "60" and typed " 60
        /// " give 0.
        /// </summary>
        public double ChangedOpacity
        {
            get { return Changed ? 1 : 0; }
        }
    }

    /// <summary>
    /// Every setting of the given files in one place, grouped and searchable, with a
    /// default to put back next to each that has one.
    /// </summary>
    internal sealed class AllSettingsWindow : Window
    {
        /// <summary>
        /// Every row from every loaded file, in file order and then entry order; the view filters
        /// this list in place.
        /// </summary>
        private readonly List<SettingRow> rows = new List<SettingRow>();
        private readonly List<IniFile> files = new List<IniFile>();
        private readonly TextBox searchBox;
        private readonly ListCollectionView view;

        public AllSettingsWindow(string game, string[] names)
        {
            Title = "All settings";
            Width = 980; Height = 680; MinWidth = 700; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            UseLayoutRounding = true;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 13;
            Foreground = Xaml.Brush("Text2");
            // WindowColor must be a Color resource, not a brush, or this cast throws.
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)Application.Current.Resources["WindowColor"]);
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            // Replaces the system frame: the top 76 pixels drag the window, and without Aero
            // buttons the layout's own CloseButton is the way out.
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 76,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });

            foreach (string name in names)
            {
                string path = System.IO.Path.Combine(game, name);
                // A name with no file under the game folder is skipped silently, so the list may
                // come up empty.
                if (!System.IO.File.Exists(path)) continue;
                IniFile file = IniFile.Load(path);
                files.Add(file);
                // Group joins the file name and the section, so equal section names in two files
                // stay in separate groups.
                foreach (IniEntry setting in file.Entries())
                    rows.Add(new SettingRow
                    {
                        File = file,
                        Section = setting.Section,
                        Group = name + "   [" + setting.Section + "]",
                        Key = setting.Key,
                        Description = setting.Description,
                        Value = setting.Value,
                        Loaded = setting.Value,
                        Default = setting.Default,
                        DefaultText = setting.Default == null ? "" : "Default " + setting.Default,
                        ResetVisibility = setting.Default == null ? Visibility.Collapsed : Visibility.Visible
                    });
            }

            FrameworkElement root = Xaml.Load<FrameworkElement>("AllSettings.xaml");
            Content = root;

            ListBox list = Xaml.Find<ListBox>(root, "SettingList");
            searchBox = Xaml.Find<TextBox>(root, "SearchBox");
            // Grouping by the Group text gives one header per file and section, in the order the
            // rows were added.
            view = new ListCollectionView(rows);
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            view.Filter = Matches;
            list.ItemsSource = view;
            // Each keystroke re-runs Matches over every row.
            searchBox.TextChanged += delegate { view.Refresh(); };
            // The reset buttons live in the rows, whose data item is wherever the scroll
            // has put them; the button's data context is the setting behind it.
            list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e)
            {
                Button button = e.OriginalSource as Button;
                SettingRow row = button == null ? null : button.DataContext as SettingRow;
                // Only buttons tagged reset act, and only for rows with a default; the new Value
                // marks the row changed unless the default equals the loaded value after trimming.
                if (row != null && "reset".Equals(button.Tag) && row.Default != null) row.Value = row.Default;
            }));

            Xaml.Find<Button>(root, "SaveButton").Click += delegate { Save(); };
            // Setting DialogResult closes the window, which requires it to have been opened with
            // ShowDialog.
            Xaml.Find<Button>(root, "CancelButton").Click += delegate { DialogResult = false; };
            Xaml.Find<Button>(root, "CloseButton").Click += delegate { DialogResult = false; };
        }

        private bool Matches(object item)
        {
            SettingRow row = (SettingRow)item;
            string wanted = searchBox.Text.Trim();
            // An empty or all-space search shows every row.
            if (wanted.Length == 0) return true;
            // Case-insensitive substring match on key, group text or description, so typing a file
            // or section name shows that whole group.
            return row.Key.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                || row.Group.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                || row.Description.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Save()
        {
            // A box holds one line of one ini value; a line break or a semicolon is how a
            // value would grow a second setting or turn the rest of the line into a note.
            HashSet<IniFile> modified = new HashSet<IniFile>();
            foreach (SettingRow row in rows)
            {
                if (!row.Changed) continue;
                // Trimmed before writing, the same way Changed compares it.
                string wanted = row.Value.Trim();
                if (wanted.IndexOfAny(new[] { '\r', '\n', ';' }) >= 0)
                {
                    Dialog.Show(this, "Not saved", row.Key + ": no line breaks or semicolons.");
                    // The first bad value stops the save: no file is written to disk and the
                    // window stays open for correction.
                    return;
                }
                row.File.Set(row.Section, row.Key, wanted);
                // The set lets each file save once, however many of its rows changed.
                modified.Add(row.File);
            }
            try
            {
                foreach (IniFile file in modified) file.Save();
                // Reached only after every touched file has saved; a failure shows its message and
                // leaves the window open.
                DialogResult = true;
            }
            catch (IOException failure)
            {
                Dialog.Show(this, "Not saved", failure.Message);
            }
            catch (UnauthorizedAccessException failure)
            {
                Dialog.Show(this, "Not saved", failure.Message);
            }
        }
    }
}
