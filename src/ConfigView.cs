/*
 * Builds one of three launcher settings pages (game, graphics or controls) as WPF rows. Each row
 * is tied to a key in an INI file in the game folder, or to a function argument in IGI 2's
 * config.qvm; the controls page also gets an editable key-binding list. Reload reads every file,
 * fills each control and records what was loaded. Every edit then calls Changed, which enables
 * Save and Undo only while some shown value differs from its loaded one. Save writes only the
 * differing values, rewrites config.qvm when the game is not running, saves the touched INI files
 * and reloads. The renderer box is the exception: it applies at once through the launcher's
 * settings and the game folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace JalsaNex
{
    // One settings page. Every change is held until Save; Undo puts the loaded values back.
    internal sealed class ConfigView
    {
        /// <summary>
        /// Chooses which rows the constructor builds. Controls also hooks the key-capture handlers
        /// and hides the all-settings button.
        /// </summary>
        public enum Page { Game, Graphics, Controls }

        /// <summary>
        /// Switch treats a non-zero number, or the second of its two words, as on. SwitchOff
        /// inverts that, so a checked box writes 0. Number drives a slider, Choice a combo box, and
        /// Text a text box whose value is trimmed.
        /// </summary>
        private enum Kind { Switch, SwitchOff, Number, Choice, Text }

        // The renderers the page offers, in the box's order.
        private static readonly Renderer.Kind[] RendererKinds =
        {
            Renderer.Kind.Sachal, Renderer.Kind.Voodoo, Renderer.Kind.Direct3D8
        };

        // One control on the page, tied to the setting it writes.
        private sealed class Option
        {
            /// <summary>
            /// For config.qvm rows, Section holds the function name and Key the argument index as
            /// text, or the resolution marker for the width and height pair. For INI rows they are
            /// the plain section and key.
            /// </summary>
            public string File, Section, Key, Label, Hint;
            public Kind Kind;
            /// <summary>
            /// Min and Max are the slider's usual range; Show widens it to fit a loaded value that
            /// falls outside it.
            /// </summary>
            public int Min, Max;
            public string Unit = "";
            public double Scale;             // the control shows the file's value times this
            public int[] Values;             // a choice's values, in the control's order
            public string[] Words;           // a switch's two spellings, or a choice's
            public string[] Names;           // what a choice's values are called
            public string Extra;             // a value the control never offered, kept through a save
            /// <summary>
            /// Set by Row. Its concrete type follows Kind, since Show and Current cast it to
            /// CheckBox, Slider, ComboBox or TextBox without checking.
            /// </summary>
            public Control Control;
            public TextBlock ValueText;
            /// <summary>
            /// The whole labelled grid. Reload disables and dims it when the setting is not found,
            /// and puts the tooltip on it.
            /// </summary>
            public FrameworkElement Row;
            /// <summary>
            /// The value read at the last Reload, or null when the setting was absent. A null
            /// Loaded makes Changed report no change, so such rows are never written by Save.
            /// </summary>
            public string Loaded;
            public string Default;           // used when the file does not hold the setting yet
        }

        // One action's line in the key list, with its two slots.
        private sealed class BindingRow
        {
            public string Action;
            /// <summary>
            /// Two buttons, one per key slot; slot 0 sits in grid column 1 and slot 1 in column 3.
            /// </summary>
            public Button[] Slots;
        }

        private const string PatchFile = "IGI2Patch.ini";
        private const string SeltavoFile = @"plugins\igi2_unified.ini";
        /// <summary>
        /// Options naming this file go through GameConfig rather than IniFile; Reload and Save
        /// branch on this name.
        /// </summary>
        private const string GameFile = "config.qvm";
        /// <summary>
        /// Marks the one config.qvm option whose value is two arguments, width and height, joined
        /// by x. ReadGame, Changed and Save test Key against it.
        /// </summary>
        private const string Resolution = "resolution";

        public readonly FrameworkElement Root;

        private readonly Launcher launcher;
        /// <summary>
        /// Asked when the level editor starts, to decide whether to pass the Window argument.
        /// </summary>
        private readonly Func<bool> windowed;
        private readonly Page page;
        /// <summary>
        /// Every row made by Row, in creation order. Reload, Dirty and Save all walk it in that
        /// order.
        /// </summary>
        private readonly List<Option> options = new List<Option>();
        /// <summary>
        /// INI files by name, loaded lazily by File. A null entry records that the file is missing
        /// or unreadable, so it is not tried again until the cache is cleared.
        /// </summary>
        private readonly Dictionary<string, IniFile> files = new Dictionary<string, IniFile>();

        // IGI 2's own settings file, and what the page edits.
        private GameConfig gameConfig;
        /// <summary>
        /// Set when config.qvm exists but fails to load; ShowBindings shows this text in place of
        /// the key list.
        /// </summary>
        private string gameConfigError;
        private readonly List<BindingRow> bindingRows = new List<BindingRow>();
        /// <summary>
        /// loadedBindings keeps the keys as read, so BindingsChanged and Save can tell which
        /// actions differ; bindings is the copy the key list edits. Reload fills both with separate
        /// list copies, so edits never reach the loaded lists.
        /// </summary>
        private Dictionary<string, List<string>> loadedBindings = new Dictionary<string, List<string>>();
        private Dictionary<string, List<string>> bindings = new Dictionary<string, List<string>>();

        private readonly Button saveButton, undoButton;
        /// <summary>
        /// True while Reload fills the controls, so the change events they raise do not recompute
        /// the buttons halfway through a load.
        /// </summary>
        private bool loading;
        private StackPanel bindingList;
        /// <summary>
        /// The slot button waiting for a key, with the action and slot it stands for; null when no
        /// capture is running.
        /// </summary>
        private Button capturing;
        private string capturingAction;
        private int capturingSlot;
        // A right button press taken as the key; its release must not clear the new binding.
        private bool rightTaken;
        private TextBlock fixText;
        private ComboBox rendererBox;
        /// <summary>
        /// Raised while ShowGraphicsFix sets the box's selection, so that change made by code does
        /// not run SetGraphicsFix and apply the renderer again.
        /// </summary>
        private bool showingRenderer;

        /// <summary>
        /// Builds the page's rows once; the controls stay empty until Reload fills them.
        /// UpdateButtons at the end runs before any values are loaded, so both buttons start
        /// disabled.
        /// </summary>
        public ConfigView(Launcher launcher, Func<bool> windowed, Page page)
        {
            this.launcher = launcher;
            this.windowed = windowed;
            this.page = page;
            Root = Xaml.Load<FrameworkElement>("ConfigView.xaml");
            saveButton = Xaml.Find<Button>(Root, "SaveButton");
            undoButton = Xaml.Find<Button>(Root, "UndoButton");

            saveButton.Click += delegate { Save(); };
            // Undo is a full Reload from disk, which drops every unsaved edit, key bindings
            // included.
            undoButton.Click += delegate { Reload(); };
            Xaml.Find<Button>(Root, "AllButton").Click += delegate { ShowAll(); };
            Xaml.Find<Button>(Root, "ChangeFolderButton").Click += delegate { launcher.ChooseGameFolder(); };
            // The folder is opened through the shell only when EnsureGameFolder returns true.
            Xaml.Find<Button>(Root, "OpenFolderButton").Click += delegate { if (launcher.EnsureGameFolder()) Process.Start(launcher.GameFolder); };
            Xaml.Find<Button>(Root, "EditorButton").Click += delegate { StartEditor(); };
            Xaml.Find<FrameworkElement>(Root, "GameCard").Visibility = page == Page.Game ? Visibility.Visible : Visibility.Collapsed;
            Xaml.Find<FrameworkElement>(Root, "GameLabel").Visibility = page == Page.Game ? Visibility.Visible : Visibility.Collapsed;

            StackPanel left = Xaml.Find<StackPanel>(Root, "LeftColumn"), right = Xaml.Find<StackPanel>(Root, "RightColumn");
            TextBlock save = Xaml.Find<TextBlock>(Root, "SaveText");

            if (page == Page.Game)
            {
                save.Text = "Applies when IGI 2 starts.";
                // Each factory call adds its option to options as it builds the row, so the order
                // of these calls is also the order of loading and saving.
                right.Children.Add(Group("Gameplay",
                    Switch(PatchFile, "CustomMoviesPatch", "ForceSkipIntro", "Skip intro", ""),
                    SwitchOff(PatchFile, "CutscenesPatch", "DisableLetterboxing", "Cutscene black bars", ""),
                    SwitchOff(PatchFile, "CutscenesPatch", "DisableSubtitles", "Cutscene subtitles", ""),
                    SwitchOff(PatchFile, "ThermalGogglesPatch", "DisableWallhack", "Thermal sees through walls", ""),
                    Words(GameFile, "GOIsBlood", "0", "Blood", new[] { "FALSE", "TRUE" }, null, "")));
                right.Children.Add(Group("Seltavo",
                    Switch(SeltavoFile, "CameraSmoothing", "BetaProneCamera", "Beta prone camera", ""),
                    Switch(SeltavoFile, "CameraSmoothing", "IGI1CrouchCamera", "IGI 1 crouch camera", ""),
                    Switch(SeltavoFile, "Weather", "BetaRain", "Beta rain", ""),
                    Switch(SeltavoFile, "Water", "BetaWater", "Beta water", ""),
                    Switch(SeltavoFile, "Effects", "BetaImpactDebris", "Bigger impact debris", ""),
                    Switch(SeltavoFile, "FleshDecals", "Enabled", "Bullet marks on bodies", "")));
            }
            else if (page == Page.Graphics)
            {
                save.Text = "Applies when IGI 2 starts.";
                // Only this page builds rendererBox and fixText. On the other pages they stay null
                // and ShowGraphicsFix returns at once.
                left.Children.Add(GraphicsFixGroup());
                // In the frame-limit choice, the monitor refresh rate is stored as -1 and no limit
                // as 0, while the other entries store their own frame rate.
                left.Children.Add(Group("Screen",
                    ResolutionRow(),
                    Number(PatchFile, "WidescreenPatch", "ViewportFOVPercent", "Field of view", 50, 200, "%", "Default 100."),
                    Choice(PatchFile, "NewFPSLimiterPatch", "MaxRenderFPS", "Frame limit", new[] { -1, 30, 60, 75, 120, 144, 165, 240, 300, 400, 0 }, new[] { "Monitor refresh rate", "30", "60", "75", "120", "144", "165", "240", "300", "400", "Unlimited" }, ""),
                    Switch(SeltavoFile, "Presentation", "ShowCounters", "FPS and ping counter", "", "1"),
                    Choice(PatchFile, "RefreshRatePatch", "FullscreenVSyncMode", "V-sync", new[] { 0, 1, 2 }, new[] { "Off", "On", "On, more precise" }, ""),
                    Choice(SeltavoFile, "Renderer", "VSync", "V-sync (windowed)", new[] { -1, 1, 0 }, new[] { "Follow game", "On — no tearing", "Off" }, "Windowed DX11: On removes the tear line but caps the frame rate to your refresh rate.", "1"),
                    Choice(PatchFile, "RefreshRatePatch", "FullScreenRefreshRate", "Refresh rate", new[] { 0, 60, 75, 100, 120, 144, 165, 240 }, new[] { "Automatic", "60 Hz", "75 Hz", "100 Hz", "120 Hz", "144 Hz", "165 Hz", "240 Hz" }, ""),
                    Switch(SeltavoFile, "Display", "AutoResolution", "Desktop resolution on a new PC", "For copied game folders.")));
                // The maps list falls back to "60" when the key is missing, so a fresh file still
                // shows a value and saving adds the line.
                left.Children.Add(Group("PostFX",
                    Switch(SeltavoFile, "PostFX", "Enabled", "Night look", "Colour grade and glow on the maps below.", "1"),
                    TextOption(SeltavoFile, "PostFX", "Levels", "Maps", "Map numbers, comma separated. 60 is Emerald Swamp, 61 Zarya-9.", "60")));
                // The two distance choices store percents: 100 is listed as the game's own setting
                // and 150 as 1.5x.
                right.Children.Add(Group("Quality",
                    Choice(SeltavoFile, "Renderer", "DrawDistance", "Draw distance", new[] { 100, 150, 200, 300, 400 }, new[] { "As the game sets it", "1.5x", "2x", "3x", "4x" }, "How far bushes, trees and objects stay visible. Far ones use their simplest model, so it costs little.", "100"),
                    Choice(SeltavoFile, "Renderer", "DetailDistance", "Detail distance", new[] { 100, 150, 200, 300 }, new[] { "As the game sets it", "1.5x", "2x", "3x" }, "How far detailed models and terrain reach (terrain: Brenn's DX11). Costs more frame rate.", "100"),
                    Words(GameFile, "GfxOptions_SetTextureDetailFromScript", "0", "Textures", new[] { "GFXOPTIONS_TEXTUREDETAIL_ULTRALOW", "GFXOPTIONS_TEXTUREDETAIL_LOW", "GFXOPTIONS_TEXTUREDETAIL_HIGH" }, new[] { "Lowest", "Low", "High" }, ""),
                    Words(GameFile, "GfxOptions_ConfigSetAntialiasingMode", "0", "Anti-aliasing", new[] { "GFXOPTIONS_ANTIALIASING_DISABLED", "GFXOPTIONS_ANTIALIASING_X2", "GFXOPTIONS_ANTIALIASING_X4", "GFXOPTIONS_ANTIALIASING_X6" }, new[] { "Off", "2x", "4x", "6x" }, ""),
                    Words(GameFile, "GfxOptions_ConfigSetTextureFilteringMode", "0", "Texture filtering", new[] { "DIRECT3DRENDER_FILTERINGTYPE_BILINEAR", "DIRECT3DRENDER_FILTERINGTYPE_TRILINEAR", "DIRECT3DRENDER_FILTERINGTYPE_ANISOTROPIC" }, new[] { "Bilinear", "Trilinear", "Anisotropic" }, ""),
                    Words(GameFile, "GfxOptions_SetWaterQualityLevel", "0", "Water", new[] { "WATERRENDER_QUALITY_NORMAL", "WATERRENDER_QUALITY_HIGH", "WATERRENDER_QUALITY_HIGHEST" }, new[] { "Normal", "High", "Highest" }, ""),
                    Fraction(GameFile, "GfxOptions_SetTerrainDetailLevel", "0", "Terrain detail", ""),
                    Words(GameFile, "GfxOptions_SetStencilShadows", "0", "Shadows", new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetHighQualityForests", "0", "Detailed forests", new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetWindOnForests", "0", "Wind in the trees", new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetLensFlares", "0", "Lens flares", new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetBulletHitEffects", "0", "Bullet hit effects", new[] { "FALSE", "TRUE" }, null, ""),
                    Words(GameFile, "GfxOptions_SetTextureCompression", "0", "Texture compression", new[] { "FALSE", "TRUE" }, null, "")));
            }
            else
            {
                save.Text = "Click a key, press the new one. Right-click clears.";
                left.Children.Add(BindingsGroup());
                // Mouse sensitivity is a 0-1 float in config.qvm, shown as 0-100 percent. The two
                // boosts are whole percents from 10 to 500 in the patch INI.
                right.Children.Add(Group("Mouse",
                    Fraction(GameFile, "GOInMouSens", "0", "Mouse sensitivity", ""),
                    Switch(GameFile, "GOInMouInv", "0", "Invert mouse", ""),
                    Number(PatchFile, "NewFPSLimiterPatch", "MouseSensitivityMultX", "Horizontal boost", 10, 500, "%", ""),
                    Number(PatchFile, "NewFPSLimiterPatch", "MouseSensitivityMultY", "Vertical boost", 10, 500, "%", ""),
                    Switch(PatchFile, "MouseCursorPatch", "ClipCursor", "Lock mouse to window", "")));
                right.Children.Add(Group("Screenshots",
                    Choice(SeltavoFile, "Screenshots", "Key", "Screenshot key", new[] { 123, 122, 121, 120, 119, 0 }, new[] { "F12", "F11", "F10", "F9", "F8", "Off" }, "PNG in the game's screenshots folder. Brenn's DX11 only.", "123")));
                // Preview events reach the page before the focused control, so during a capture a
                // key or click becomes the binding instead of acting on a control. Each handler
                // returns at once when nothing is capturing.
                Root.PreviewKeyDown += CaptureKey;
                Root.PreviewMouseDown += CaptureMouse;
                Root.PreviewMouseWheel += CaptureWheel;
            }

            Xaml.Find<Button>(Root, "AllButton").Visibility = page == Page.Controls ? Visibility.Collapsed : Visibility.Visible;
            UpdateButtons();
        }

        // Heading, then the card.
        private static StackPanel Group(string title, params FrameworkElement[] rows)
        {
            // Rows are separated by one-pixel lines, so a group of n rows holds 2n-1 children
            // inside its card.
            StackPanel card = new StackPanel();
            card.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Style = Xaml.Style("Label"), Margin = new Thickness(2, 0, 0, 8) });
            StackPanel content = new StackPanel { Margin = new Thickness(20, 2, 20, 2) };
            for (int i = 0; i < rows.Length; i++)
            {
                if (i > 0) content.Children.Add(new Border { Height = 1, Background = Xaml.Brush("Line") });
                content.Children.Add(rows[i]);
            }
            card.Children.Add(new Border { Style = Xaml.Style("Card"), Margin = new Thickness(0, 0, 0, 26), Child = content });
            return card;
        }

        // One row: the label on the left, its control on the right. A description, if
        // any, is printed under the label.
        private static Grid LabelledRow(string label, string hint, FrameworkElement control, out StackPanel text)
        {
            // Column 0 takes the remaining width for the label stack, and column 1 is sized to the
            // control. The label stack is handed back through text, so GraphicsFixGroup can add
            // its note under the label.
            Grid grid = new Grid { Margin = new Thickness(0, 13, 0, 13) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            text.Children.Add(new TextBlock { Text = label, Foreground = Xaml.Brush("Text1"), FontSize = 13.5 });
            // Only a non-empty hint adds a second line. Every caller passes an empty string rather
            // than null when there is no hint.
            if (hint.Length > 0) text.Children.Add(new TextBlock { Text = hint, Style = Xaml.Style("Small"), Margin = new Thickness(0, 3, 0, 0) });
            grid.Children.Add(text);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            return grid;
        }

        /// <summary>
        /// Registers the option, binds it to its control and builds its row, adding a value label
        /// for sliders.
        /// </summary>
        private FrameworkElement Row(Option option, Control input)
        {
            option.Control = input;
            // The tag is the INI key or, for a config.qvm argument-0 row, the function name, since
            // "0" alone would be the same on many rows.
            input.Tag = option.Key == "0" ? option.Section : option.Key;
            options.Add(option);
            FrameworkElement control = input;
            // A slider gets a fixed width and a 50-pixel value label beside it. Show and the
            // slider's ValueChanged handler keep that label's text in step.
            if (option.Kind == Kind.Number)
            {
                option.ValueText = new TextBlock { Foreground = Xaml.Brush("Text1"), Width = 50, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                StackPanel pair = new StackPanel { Orientation = Orientation.Horizontal };
                input.Width = 160;
                pair.Children.Add(input);
                pair.Children.Add(option.ValueText);
                control = pair;
            }
            StackPanel text;
            option.Row = LabelledRow(option.Label, option.Hint, control, out text);
            return option.Row;
        }

        // On when the value is not 0, written as 1 (or as the word pair, for a setting
        // IGI 2 reads that way).
        private FrameworkElement Switch(string file, string section, string key, string label, string hint)
        {
            // Click rather than Checked is hooked, so only the user's clicks reach Changed. Show
            // setting IsChecked during Reload raises no Click.
            CheckBox check = new CheckBox { Style = Xaml.Style("Switch") };
            check.Click += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label, Hint = hint, Kind = Kind.Switch }, check);
        }

        // A switch whose line may be missing from the file: then it shows the given value,
        // and saving adds the line.
        private FrameworkElement Switch(string file, string section, string key, string label, string hint, string missing)
        {
            // Like the switch above, but Default is set. When the key is absent, Reload shows that
            // value, and Save writes it with SetOrAdd once it differs from the default.
            CheckBox check = new CheckBox { Style = Xaml.Style("Switch") };
            check.Click += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label, Hint = hint, Kind = Kind.Switch, Default = missing }, check);
        }

        private FrameworkElement SwitchOff(string file, string section, string key, string label, string hint)
        {
            // For a setting named as a disable flag: the box is checked when the file holds 0, and
            // checking it writes 0.
            CheckBox check = new CheckBox { Style = Xaml.Style("Switch") };
            check.Click += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label, Hint = hint, Kind = Kind.SwitchOff }, check);
        }

        private FrameworkElement TextOption(string file, string section, string key, string label, string hint, string missing)
        {
            // Changed runs on every keystroke. The text is trimmed when read back, so surrounding
            // spaces alone never count as an edit.
            TextBox box = new TextBox { Width = 160 };
            box.TextChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label, Hint = hint, Kind = Kind.Text, Default = missing }, box);
        }

        private FrameworkElement Number(string file, string section, string key, string label, int min, int max, string unit, string hint)
        {
            // Snapping with ticks of 5 makes dragging and the arrow keys move in steps of 5; a
            // page step moves 10.
            Slider slider = new Slider { Minimum = min, Maximum = max, IsSnapToTickEnabled = true, TickFrequency = 5, SmallChange = 5, LargeChange = 10 };
            Option option = new Option { File = file, Section = section, Key = key, Label = label, Hint = hint, Kind = Kind.Number, Min = min, Max = max, Unit = unit };
            slider.ValueChanged += delegate
            {
                // Guarded because the value label only exists once Row has run.
                if (option.ValueText != null) option.ValueText.Text = ((int)slider.Value).ToString(CultureInfo.InvariantCulture) + option.Unit;
                Changed();
            };
            return Row(option, slider);
        }

        // A 0-1 value the page shows as whole percents.
        private FrameworkElement Fraction(string file, string function, string argument, string label, string hint)
        {
            // Reuses the Number kind with Scale 100: 0.35 in the file shows as 35%, and the slider
            // at 35 writes back 0.35.
            Slider slider = new Slider { Minimum = 0, Maximum = 100, IsSnapToTickEnabled = true, TickFrequency = 5, SmallChange = 5, LargeChange = 10 };
            Option option = new Option { File = file, Section = function, Key = argument, Label = label, Hint = hint, Kind = Kind.Number, Min = 0, Max = 100, Unit = "%", Scale = 100 };
            slider.ValueChanged += delegate
            {
                if (option.ValueText != null) option.ValueText.Text = ((int)slider.Value).ToString(CultureInfo.InvariantCulture) + option.Unit;
                Changed();
            };
            return Row(option, slider);
        }

        // A numeric list. An unknown value gets its own entry at the end, so saving it
        // unchanged changes nothing.
        private FrameworkElement Choice(string file, string section, string key, string label, int[] values, string[] names, string hint)
        {
            // No items are added here. Show fills them from Names on every Reload and appends any
            // value the list does not hold.
            ComboBox box = new ComboBox { Width = 200 };
            box.SelectionChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label, Hint = hint, Kind = Kind.Choice, Values = values, Names = names }, box);
        }

        // A numeric list whose line may be missing from the file: then it shows the given value.
        private FrameworkElement Choice(string file, string section, string key, string label, int[] values, string[] names, string hint, string missing)
        {
            // Same as the choice above, with Default used when the file holds no line for this
            // key.
            ComboBox box = new ComboBox { Width = 200 };
            box.SelectionChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = section, Key = key, Label = label, Hint = hint, Kind = Kind.Choice, Values = values, Names = names, Default = missing }, box);
        }

        // A word-list setting. No names makes it an on/off switch between the two words.
        private FrameworkElement Words(string file, string function, string argument, string label, string[] words, string[] names, string hint)
        {
            // Section and Key carry the config.qvm function name and argument index. With no
            // names, the two words are an off/on pair, the first meaning off.
            if (names == null)
            {
                CheckBox check = new CheckBox { Style = Xaml.Style("Switch") };
                check.Click += delegate { Changed(); };
                return Row(new Option { File = file, Section = function, Key = argument, Label = label, Hint = hint, Kind = Kind.Switch, Words = words }, check);
            }
            // With names, the i-th name stands for the i-th word, and the value written is the
            // word, not an index or a number.
            ComboBox box = new ComboBox { Width = 200 };
            box.SelectionChanged += delegate { Changed(); };
            return Row(new Option { File = file, Section = function, Key = argument, Label = label, Hint = hint, Kind = Kind.Choice, Words = words, Names = names }, box);
        }

        // The screen mode IGI 2 renders at in full screen, written as "640x480".
        private FrameworkElement ResolutionRow()
        {
            // The mode strings are both the written words and, with spaces around the x, the shown
            // names: "1024x768" is listed as "1024 x 768".
            List<string> modes = KeyNames.ScreenModes();
            ComboBox box = new ComboBox { Width = 200 };
            box.SelectionChanged += delegate { Changed(); };
            return Row(new Option
            {
                File = GameFile, Section = "GOGfxDisp", Key = Resolution, Label = "Resolution", Hint = "In full screen.",
                Kind = Kind.Choice, Words = modes.ToArray(),
                Names = modes.ConvertAll(m => m.Replace("x", " x ")).ToArray()
            }, box);
        }

        private StackPanel GraphicsFixGroup()
        {
            // Its items follow RendererKinds, so a selected index maps straight back to a renderer
            // kind.
            rendererBox = new ComboBox { Width = 200, Tag = "Renderer" };
            foreach (Renderer.Kind kind in RendererKinds)
                rendererBox.Items.Add(Renderer.Name(kind));
            // A pick applies at once rather than waiting for Save, and it is not counted by Dirty.
            rendererBox.SelectionChanged += delegate { if (!showingRenderer) SetGraphicsFix(); };
            StackPanel text;
            // The label stack is kept so the renderer note can sit under the label.
            Grid rows = LabelledRow("Renderer", "", rendererBox, out text);
            fixText = new TextBlock { Style = Xaml.Style("Small"), Foreground = Xaml.Brush("Text2"), Margin = new Thickness(0, 5, 0, 0), Tag = "GraphicsFixText" };
            text.Children.Add(fixText);
            return Group("Renderer", rows,
                Choice(SeltavoFile, "Renderer", "Antialiasing", "Anti-aliasing",
                    new[] { 0, 2, 4, 8 }, new[] { "As the game sets it", "2x", "4x", "8x" },
                    "Brenn's DX11 only.", "0"),
                Choice(SeltavoFile, "Renderer", "Anisotropy", "Texture filtering",
                    new[] { 0, 4, 8, 16 }, new[] { "As the game sets it", "4x", "8x", "16x" },
                    "Brenn's DX11 only.", "0"),
                Switch(SeltavoFile, "Renderer", "AlphaToCoverage", "Smooth foliage",
                    "Brenn's DX11 with anti-aliasing. Faster; off gives the old see-through trees.", "1"));
        }

        /// <summary>
        /// Selects the renderer stored in the launcher's settings and writes a note under the box
        /// about how it will run.
        /// </summary>
        private void ShowGraphicsFix()
        {
            if (rendererBox == null) return;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            Renderer.Kind chosen = Renderer.Of(launcher.Settings.Renderer, launcher.Settings.GraphicsFix);
            showingRenderer = true;
            // A kind missing from RendererKinds gives index -1, which leaves the box with no
            // selection.
            rendererBox.SelectedIndex = Array.IndexOf(RendererKinds, chosen);
            showingRenderer = false;
            // Without a game folder there is nothing to describe, so the note is cleared.
            if (game == null) { fixText.Text = ""; return; }
            // For Sachal, the note depends on Renderer.Supported accepting the folder. For Voodoo,
            // or when the folder holds a fix of kind Other, it is GraphicsFix.Describe's text.
            // Otherwise it is a fixed line.
            if (chosen == Renderer.Kind.Sachal)
                fixText.Text = Renderer.Supported(game)
                    ? "Falls back to Direct3D 8 without DirectX 11."
                    : "Seltavo DLL too old: Direct3D 8 is used.";
            else if (chosen == Renderer.Kind.Voodoo || GraphicsFix.Current(game) == GraphicsFix.Kind.Other)
                fixText.Text = GraphicsFix.Describe(game);
            else
                fixText.Text = "Windows' own Direct3D 8.";
        }

        /// <summary>
        /// Applies a renderer pick at once: it stores the pick in the launcher's settings, writes
        /// the mode into the game folder, then adds or removes the graphics fix to match.
        /// </summary>
        private void SetGraphicsFix()
        {
            // No selection is treated as Direct3D 8.
            Renderer.Kind renderer = rendererBox.SelectedIndex >= 0
                ? RendererKinds[rendererBox.SelectedIndex] : Renderer.Kind.Direct3D8;
            bool voodoo = renderer == Renderer.Kind.Voodoo;
            string game = launcher.HasGame ? launcher.GameFolder : null;
            // Refused while the game runs. ShowGraphicsFix then puts the box back on the stored
            // renderer, and showingRenderer keeps that reset from coming back here.
            if (game != null && Game.IsRunning())
            {
                launcher.Error("IGI 2 is running", "Close IGI 2 first.");
                ShowGraphicsFix();
                return;
            }
            // The launcher's settings are saved before any file work, so they hold the new choice
            // even if the writes below fail.
            launcher.Settings.Renderer = Renderer.Setting(renderer);
            launcher.Settings.GraphicsFix = voodoo;
            launcher.Settings.Save();
            try
            {
                // A failed mode write is dropped without a message, unlike the fix changes below,
                // which report their errors.
                if (game != null) Renderer.WriteMode(game, renderer);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            try
            {
                // Leaving Voodoo takes our graphics fix away again. Choosing it applies
                // the fix when it has been downloaded already.
                if (game != null && !voodoo && GraphicsFix.Current(game) == GraphicsFix.Kind.Ours)
                    GraphicsFix.Remove(game);
                if (game != null && voodoo && GraphicsFix.Cached) GraphicsFix.Apply(game, out _);
            }
            catch (IOException e) { launcher.Error("Could not change the graphics fix", e.Message); }
            catch (UnauthorizedAccessException e) { launcher.Error("Could not change the graphics fix", e.Message); }
            // Voodoo without a cached fix starts the download. Its callback reports any error and
            // then refreshes the note either way.
            if (voodoo && !GraphicsFix.Cached)
            {
                fixText.Text = "Downloading " + GraphicsFix.Use.Name + "...";
                launcher.DownloadGraphicsFix(error =>
                {
                    if (error != null) launcher.Status("Graphics fix download failed: " + error);
                    ShowGraphicsFix();
                });
            }
            else
            {
                launcher.Status("Renderer: " + Renderer.Name(renderer) + ".");
                ShowGraphicsFix();
            }
        }

        /// <summary>
        /// Builds only the heading and an empty card; ShowBindings fills bindingList on each Reload
        /// and after each key change.
        /// </summary>
        private StackPanel BindingsGroup()
        {
            bindingList = new StackPanel { Margin = new Thickness(20, 2, 20, 2) };
            return new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "KEYS", Style = Xaml.Style("Label"), Margin = new Thickness(2, 0, 0, 8) },
                    new Border { Style = Xaml.Style("Card"), Margin = new Thickness(0, 0, 0, 26), Child = bindingList }
                }
            };
        }

        // One line per action, with two key slots.
        private void ShowBindings()
        {
            // Rebuilds the whole list from bindings, replacing every slot button. It returns at
            // once on pages that have no list.
            if (bindingList == null) return;
            bindingList.Children.Clear();
            bindingRows.Clear();

            // An empty map covers a missing config.qvm, a load error or a file without bindings.
            // The load error's text is shown when there is one.
            if (bindings.Count == 0)
            {
                bindingList.Children.Add(new TextBlock
                {
                    Text = gameConfigError ?? "No key bindings yet. Start IGI 2 once.",
                    Style = Xaml.Style("Small"), FontSize = 13, Margin = new Thickness(0, 14, 0, 14)
                });
                return;
            }
            bool first = true;
            foreach (KeyValuePair<string, List<string>> pair in bindings)
            {
                if (!first) bindingList.Children.Add(new Border { Height = 1, Background = Xaml.Brush("Line") });
                first = false;
                BindingRow row = new BindingRow { Action = pair.Key, Slots = new Button[2] };
                Grid line = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                line.ColumnDefinitions.Add(new ColumnDefinition());
                // The action name fills column 0; the two 132-pixel slot buttons sit in columns 1
                // and 3 with an 8-pixel gap between them.
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
                line.Children.Add(new TextBlock { Text = KeyNames.Action(pair.Key), Foreground = Xaml.Brush("Text1"), FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
                for (int slot = 0; slot < 2; slot++)
                {
                    // An empty slot shows "-" in a dimmer colour. Only the first two keys of an
                    // action get buttons.
                    string key = slot < pair.Value.Count ? pair.Value[slot] : null;
                    Button button = new Button { Content = key == null ? "-" : KeyNames.Display(key), Height = 30, Padding = new Thickness(8, 0, 8, 0), Foreground = Xaml.Brush(key == null ? "Text4" : "Text1"), Tag = pair.Key + "|" + slot.ToString(CultureInfo.InvariantCulture) };
                    string action = pair.Key;
                    // index copies slot because a for loop's variable is shared by every closure
                    // made in the loop; without the copy, every handler would see 2.
                    int index = slot;
                    button.Click += delegate { StartCapture(button, action, index); };
                    button.MouseRightButtonUp += delegate(object sender, MouseButtonEventArgs e)
                    {
                        // While a key is being captured, a right-click is taken as the key itself
                        // by CaptureMouse, not as a clear; so is the release of that press.
                        if (capturing != null) return;
                        // Consumes the mark left by CaptureMouse, so only the one release after a
                        // captured right-click is skipped.
                        if (rightTaken)
                        {
                            rightTaken = false;
                            return;
                        }
                        // A right-click outside a capture clears that slot, which moves any key in
                        // slot 1 up into slot 0.
                        SetKey(action, index, null);
                        e.Handled = true;
                    };
                    Grid.SetColumn(button, slot == 0 ? 1 : 3);
                    line.Children.Add(button);
                    row.Slots[slot] = button;
                }
                bindingRows.Add(row);
                bindingList.Children.Add(line);
            }
        }

        /// <summary>
        /// Marks the clicked slot as waiting. The preview handlers then send the next key, button
        /// press or wheel turn to Take.
        /// </summary>
        private void StartCapture(Button button, string action, int slot)
        {
            StopCapture();
            capturing = button;
            capturingAction = action;
            capturingSlot = slot;
            button.Content = "Press a key...";
            button.Foreground = Xaml.Brush("Text1");
            launcher.Status("Press the new key for " + KeyNames.Action(action) + ". Esc cancels.");
        }

        /// <summary>
        /// Ends a capture without changing any binding; rebuilding the list puts the waiting slot's
        /// old key back on screen.
        /// </summary>
        private void StopCapture()
        {
            if (capturing == null) return;
            capturing = null;
            ShowBindings();
        }

        private void CaptureKey(object sender, KeyEventArgs e)
        {
            if (capturing == null) return;
            // Marked handled while capturing, so the key does not also reach the focused button or
            // any other control.
            e.Handled = true;
            // Alt combinations arrive as Key.System with the real key in SystemKey, so that key is
            // unwrapped first.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                StopCapture();
                launcher.Status("");
                return;
            }
            // The number pad's Enter differs from the main Enter only by the extended-key flag.
            // KeyEventArgs keeps that flag in a non-public property, read here by reflection.
            bool keypadEnter = key == Key.Return && (bool)(typeof(KeyEventArgs)
                .GetProperty("IsExtendedKey", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic).GetValue(e, null) ?? false);
            string name = KeyNames.FromKey(key, keypadEnter);
            // A key KeyNames cannot name keeps the capture running, so the user can press another
            // one.
            if (name == null)
            {
                launcher.Status("IGI 2 cannot use " + key + ". Press another key, or Esc.");
                return;
            }
            Take(name);
        }

        private void CaptureMouse(object sender, MouseButtonEventArgs e)
        {
            // Any later press clears the mark, so a release that never reached a slot does not
            // skip the next right-click clear.
            rightTaken = capturing != null && e.ChangedButton == MouseButton.Right;
            if (capturing == null) return;
            e.Handled = true;
            // Any button press is taken while capturing, the left one included. Marking it handled
            // keeps that click from also reaching a slot button.
            Take(KeyNames.FromMouse(e.ChangedButton));
        }

        // The wheel counts as two keys, one per direction.
        private void CaptureWheel(object sender, MouseWheelEventArgs e)
        {
            if (capturing == null) return;
            e.Handled = true;
            // A positive delta counts as wheel up; zero and negative count as down.
            Take(e.Delta > 0 ? "MOUSE_WHEEL_UP" : "MOUSE_WHEEL_DOWN");
        }

        // Pressing a key another action has gives it to the chosen action and leaves the
        // other one without it.
        private void Take(string key)
        {
            // Reads the action and slot before clearing the capture. SetKey's rebuild then redraws
            // the slot with its new key, so StopCapture is not needed.
            string action = capturingAction;
            int slot = capturingSlot;
            capturing = null;
            SetKey(action, slot, key);
        }

        /// <summary>
        /// Rewrites one action's key list. A non-null key is first removed from every other action
        /// and then put into the slot; a null key clears the slot.
        /// </summary>
        private void SetKey(string action, int slot, string key)
        {
            List<string> keys;
            // Actions missing from bindings are ignored.
            if (!bindings.TryGetValue(action, out keys)) return;
            string from = null;
            if (key != null)
                foreach (KeyValuePair<string, List<string>> pair in bindings)
                    if (pair.Key != action && pair.Value.Remove(key)) from = pair.Key;
            // Padding to two entries lets slot 1 be set on an action holding one key. Nulls and
            // repeats are then dropped, so the list packs to the front: [A, B] with slot 0 cleared
            // becomes [B], and setting A into slot 1 of [A] stays [A].
            List<string> next = new List<string>(keys);
            while (next.Count < 2) next.Add(null);
            next[slot] = key;
            next = next.Where(k => k != null).Distinct().ToList();   // one value each
            bindings[action] = next;
            ShowBindings();
            Changed();
            if (key != null)
                launcher.Status(KeyNames.Display(key) + " is now " + KeyNames.Action(action)
                                + (from != null ? " (it was " + KeyNames.Action(from) + ")" : "") + ". Save to keep it.");
        }

        /// <summary>
        /// Compares each action's current list with its loaded one, in order, so swapping two slots
        /// counts as a change. Actions found only in the loaded map are not checked.
        /// </summary>
        private bool BindingsChanged()
        {
            foreach (KeyValuePair<string, List<string>> pair in bindings)
            {
                List<string> was;
                if (!loadedBindings.TryGetValue(pair.Key, out was)
                    || !was.SequenceEqual(pair.Value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reloads from the new folder, which drops any unsaved edits on this page.
        /// </summary>
        public void GameFolderChanged()
        {
            files.Clear();
            Reload();
        }

        // Switching to this tab: another program may have changed the files while it was away.
        public void Activate()
        {
            // Edits in progress are kept: the page reloads only when nothing differs from what was
            // loaded.
            if (!Dirty()) Reload();
        }

        /// <summary>
        /// Rereads everything. INI files load fresh, config.qvm is parsed again, and each option's
        /// control, Loaded value, enabled state and tooltip are reset.
        /// </summary>
        private void Reload()
        {
            loading = true;
            // A capture in progress is dropped without a status message; ShowBindings below
            // rebuilds the slots.
            capturing = null;
            files.Clear();
            string game = launcher.HasGame ? launcher.GameFolder : null;
            Xaml.Find<TextBlock>(Root, "FolderText").Text = game ?? "No game folder yet. Pick igi2.exe with Change folder.";
            Xaml.Find<TextBlock>(Root, "VersionsText").Text = game == null ? "" : Versions(game);
            // The editor button needs a game folder in which Game.EditorProgram finds a program.
            Xaml.Find<Button>(Root, "EditorButton").IsEnabled = game != null && Game.EditorProgram(game) != null;

            gameConfig = null;
            gameConfigError = null;
            // A missing config.qvm is not an error: gameConfig stays null, and its rows show as
            // absent.
            if (game != null && System.IO.File.Exists(GameConfig.PathOf(game)))
            {
                try { gameConfig = GameConfig.Load(GameConfig.PathOf(game)); }
                catch (InvalidDataException e) { gameConfigError = "config.qvm could not be read: " + e.Message; }
                catch (IOException e) { gameConfigError = "config.qvm could not be read: " + e.Message; }
            }

            foreach (Option option in options)
            {
                string value;
                string said = null;
                string where;
                if (option.File == GameFile)
                {
                    value = ReadGame(option);
                    where = "config.qvm, " + option.Section;
                }
                else
                {
                    IniFile file = File(game, option.File);
                    IniEntry entry = null;
                    // When a key appears more than once, the last matching entry wins; section and
                    // key both compare case-insensitively.
                    if (file != null)
                        foreach (IniEntry candidate in file.Entries())
                            if (candidate.Section.Equals(option.Section, StringComparison.OrdinalIgnoreCase)
                                && candidate.Key.Equals(option.Key, StringComparison.OrdinalIgnoreCase))
                                entry = candidate;
                    value = entry == null ? null : entry.Value;
                    if (entry != null) said = entry.Description;
                    where = option.File + ", [" + option.Section + "] " + option.Key;
                    // A Default applies only when the file itself exists. With no file, the row
                    // stays disabled.
                    if (value == null && file != null && option.Default != null)
                    {
                        value = option.Default;
                        said = "Game default.";
                    }
                }
                option.Loaded = value;
                // An absent setting disables and dims its row. The empty value it shows is never
                // saved, because Loaded stays null.
                option.Row.IsEnabled = value != null;
                option.Row.Opacity = value != null ? 1 : 0.45;
                // The tooltip pairs the file's description of the entry with where the value
                // lives, such as "IGI2Patch.ini, [WidescreenPatch] ViewportFOVPercent".
                option.Row.ToolTip = value == null
                    ? "Not in this game's settings (" + where + ")."
                    : (string.IsNullOrEmpty(said) ? "" : said + "\n\n") + where;
                Show(option, value ?? "");
            }
            loadedBindings = new Dictionary<string, List<string>>();
            bindings = new Dictionary<string, List<string>>();
            if (gameConfig != null)
                foreach (KeyValuePair<string, List<string>> pair in gameConfig.Bindings())
                {
                    loadedBindings[pair.Key] = new List<string>(pair.Value);
                    bindings[pair.Key] = new List<string>(pair.Value);
                }
            ShowBindings();
            ShowGraphicsFix();
            // Cleared only after every control is filled; the buttons are then worked out once for
            // the whole page.
            loading = false;
            UpdateButtons();
        }

        private string ReadGame(Option option)
        {
            // Null when config.qvm did not load, which marks every config.qvm row as absent.
            if (gameConfig == null) return null;
            if (option.Key == Resolution)
            {
                // Resolution joins arguments 0 and 1 of its function, so 1024 and 768 become
                // "1024x768". It is null unless both are present.
                string width = gameConfig.Option(option.Section, 0), height = gameConfig.Option(option.Section, 1);
                return width != null && height != null ? width + "x" + height : null;
            }
            // Every other config.qvm key is an argument index written as text.
            return gameConfig.Option(option.Section, int.Parse(option.Key, CultureInfo.InvariantCulture));
        }

        // A file's lines, read once and shared by the options that edit it.
        private IniFile File(string game, string name)
        {
            // No game folder means no file, and nothing is cached.
            if (game == null) return null;
            IniFile file;
            if (files.TryGetValue(name, out file)) return file;
            string path = Path.Combine(game, name);
            // A missing file and one that throws IOException are both cached as null.
            try { file = System.IO.File.Exists(path) ? IniFile.Load(path) : null; }
            catch (IOException) { file = null; }
            files[name] = file;
            return file;
        }

        /// <summary>
        /// Builds the line of installed versions. A missing DLL reads "not installed", and a
        /// Seltavo DLL with an empty version string reads "installed".
        /// </summary>
        private static string Versions(string game)
        {
            string exe = Game.ExeVersion(game);
            string patch = Path.Combine(game, "IGI2Patch.dll");
            string seltavoPath = Path.Combine(game, @"plugins\igi2_unified.dll");
            string seltavo = System.IO.File.Exists(seltavoPath) ? Mods.SeltavoVersion(seltavoPath) : null;
            return "IGI 2 " + (exe.Length > 0 ? exe : "(no version)")
                 + "   IGI2Patch " + (System.IO.File.Exists(patch) ? FileVersionInfo.GetVersionInfo(patch).FileVersion : "not installed")
                 + "   Seltavo patch " + (seltavo == null ? "not installed" : seltavo.Length > 0 ? seltavo : "installed");
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same under any system locale.
        /// Null, blank or non-numeric text gives the fallback.
        /// </summary>
        private static double ToNumber(string text, double fallback)
        {
            double value;
            return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Puts a file value into the option's control. The empty value used for absent settings
        /// reads as the number 0.
        /// </summary>
        private static void Show(Option option, string value)
        {
            double number = ToNumber(value, 0);
            // Reset each time, so an unknown value from an earlier load is not carried over.
            option.Extra = null;
            switch (option.Kind)
            {
                // Word switches are on only when the value equals the second word. Numeric
                // switches are on for any non-zero number, so a loaded 2 shows as on, and toggling
                // it off and on again leaves a change from 2 to 1.
                case Kind.Switch:
                    ((CheckBox)option.Control).IsChecked = option.Words != null
                        ? value.Equals(option.Words[1], StringComparison.OrdinalIgnoreCase)
                        : number != 0;
                    break;
                case Kind.SwitchOff:
                    ((CheckBox)option.Control).IsChecked = number == 0;
                    break;
                case Kind.Number:
                    Slider slider = (Slider)option.Control;
                    // Scaled values round to whole percents, so 0.35 shows as 35.
                    double shown = option.Scale > 0 ? Math.Round(number * option.Scale) : number;
                    // The range widens to hold an out-of-range value instead of clamping it: 250
                    // on a 50-200 slider sets Maximum to 250.
                    slider.Minimum = Math.Min(option.Min, shown);
                    slider.Maximum = Math.Max(option.Max, shown);
                    slider.Value = shown;
                    option.ValueText.Text = ((int)shown).ToString(CultureInfo.InvariantCulture) + option.Unit;
                    break;
                case Kind.Choice:
                    ComboBox choice = (ComboBox)option.Control;
                    // Items are rebuilt on every load, because an earlier load may have appended
                    // an extra entry.
                    choice.Items.Clear();
                    foreach (string name in option.Names) choice.Items.Add(name);
                    // The word list's own spelling, or failing that the number's.
                    int found = option.Words != null
                        ? Array.FindIndex(option.Words, w => w.Equals(value, StringComparison.OrdinalIgnoreCase))
                        : Array.IndexOf(option.Values, (int)number);
                    if (found < 0 && value.Length > 0)
                    {
                        option.Extra = value;
                        // Word lists already read "W x H": resolution is the only one.
                        choice.Items.Add(option.Words != null ? value.Replace("x", " x ") : ((int)number).ToString(CultureInfo.InvariantCulture));
                        found = choice.Items.Count - 1;
                    }
                    // Math.Max turns a not-found index into 0, so an empty value shows the first
                    // name.
                    choice.SelectedIndex = Math.Max(0, found);
                    break;
                case Kind.Text:
                    ((TextBox)option.Control).Text = value;
                    break;
            }
        }

        /// <summary>
        /// Reads the control back as the text to write, the reverse of Show.
        /// </summary>
        private static string Current(Option option)
        {
            switch (option.Kind)
            {
                case Kind.Switch:
                    bool on = ((CheckBox)option.Control).IsChecked == true;
                    return option.Words == null ? (on ? "1" : "0") : option.Words[on ? 1 : 0];
                case Kind.SwitchOff:
                    return ((CheckBox)option.Control).IsChecked == true ? "0" : "1";
                case Kind.Number:
                    double shown = ((Slider)option.Control).Value;
                    // "R" gives text that parses back to the same double, so a slider at 35 writes
                    // "0.35".
                    return option.Scale > 0
                        ? (shown / option.Scale).ToString("R", CultureInfo.InvariantCulture)
                        : ((int)shown).ToString(CultureInfo.InvariantCulture);
                case Kind.Text:
                    return ((TextBox)option.Control).Text.Trim();
                default:
                    ComboBox box = (ComboBox)option.Control;
                    // The listed entries come first, so an index past them can only be the
                    // appended unknown value, which is returned unchanged from Extra. With no
                    // selection, Extra is returned too and may be null.
                    int count = option.Words != null ? option.Words.Length : option.Values.Length;
                    if (box.SelectedIndex >= 0 && box.SelectedIndex < count)
                        return option.Words != null ? option.Words[box.SelectedIndex]
                                                    : option.Values[box.SelectedIndex].ToString(CultureInfo.InvariantCulture);
                    return option.Extra;
            }
        }

        /// <summary>
        /// Tells whether the shown value differs from the loaded one. A setting that was absent
        /// never counts.
        /// </summary>
        private static bool Changed(Option option)
        {
            if (option.Loaded == null) return false;
            string shown = Current(option);
            // Texts, word lists and the resolution compare as trimmed, case-insensitive text.
            if (option.Kind == Kind.Text || option.Words != null || option.Key == Resolution)
                return !option.Loaded.Trim().Equals(shown, StringComparison.OrdinalIgnoreCase);
            // Numbers compare as doubles, so "60" and "60.0" match; text that does not parse
            // becomes NaN, which equals nothing.
            double was = ToNumber(option.Loaded, double.NaN), now = ToNumber(shown, double.NaN);
            // Fractions compare as the control shows them, so 0.755 shown as 76 and written back
            // as 0.76 is not a change.
            return option.Scale > 0 ? Math.Round(was * option.Scale) != Math.Round(now * option.Scale) : was != now;
        }

        /// <summary>
        /// True when any option, or any action's keys, differ from what was loaded.
        /// </summary>
        private bool Dirty() { foreach (Option option in options) if (Changed(option)) return true; return BindingsChanged(); }

        /// <summary>
        /// Called by every control edit; it does nothing while Reload is filling the controls.
        /// </summary>
        private void Changed()
        {
            if (!loading) UpdateButtons();
        }

        private void UpdateButtons()
        {
            bool dirty = Dirty();
            saveButton.IsEnabled = dirty;
            undoButton.IsEnabled = dirty;
        }

        /// <summary>
        /// Writes each changed option to its file, then the changed key lists, then reloads to show
        /// what is on disk.
        /// </summary>
        private void Save()
        {
            string game = launcher.GameFolder;
            List<IniFile> changed = new List<IniFile>();
            bool wroteGame = false;
            bool wroteDetail = false;
            foreach (Option option in options)
            {
                if (!Changed(option)) continue;
                if (option.File == GameFile)
                {
                    if (gameConfig == null) continue;       // Reload said why.
                    string shown = Current(option);
                    if (option.Key == Resolution)
                    {
                        // The resolution splits at x into two integer arguments, width then
                        // height.
                        string[] part = shown.Split('x');
                        gameConfig.SetNumber(option.Section, 0, int.Parse(part[0], CultureInfo.InvariantCulture));
                        gameConfig.SetNumber(option.Section, 1, int.Parse(part[1], CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        int argument = int.Parse(option.Key, CultureInfo.InvariantCulture);
                        // Word options write the word, fractions write a float, and the rest write
                        // an integer.
                        if (option.Words != null) gameConfig.SetName(option.Section, argument, shown);
                        else if (option.Scale > 0) gameConfig.SetFloat(option.Section, argument, (float)ToNumber(shown, 0));
                        else gameConfig.SetNumber(option.Section, argument, (int)ToNumber(shown, 0));
                    }
                    wroteGame = true;
                    // Any change to a GfxOptions_ function sets the detail level to custom below.
                    wroteDetail |= option.Section.StartsWith("GfxOptions_");
                    continue;
                }
                IniFile file = File(game, option.File);
                // Options with a Default may be missing from the file, so they use SetOrAdd. The
                // others use Set, and their file is queued for saving only when Set returns true.
                if (file != null && option.Default != null)
                {
                    file.SetOrAdd(option.Section, option.Key, Current(option));
                    if (!changed.Contains(file)) changed.Add(file);
                }
                else if (file != null && file.Set(option.Section, option.Key, Current(option))
                         && !changed.Contains(file)) changed.Add(file);
                // The launcher's own settings remember whether the frame rate is unlimited.
                if (option.File == PatchFile && option.Section == FrameLimit.Section && option.Key == FrameLimit.Key)
                {
                    // Runs whether or not the INI write happened, comparing the control's current
                    // text with FrameLimit.Unlimited.
                    launcher.Settings.UnlimitedFrames = Current(option) == FrameLimit.Unlimited;
                    launcher.Settings.Save();
                }
            }
            // Only actions whose lists differ from the loaded ones are passed to Bind.
            if (gameConfig != null && BindingsChanged())
            {
                foreach (KeyValuePair<string, List<string>> pair in bindings)
                {
                    List<string> was;
                    if (!loadedBindings.TryGetValue(pair.Key, out was) || !was.SequenceEqual(pair.Value))
                        gameConfig.Bind(pair.Key, pair.Value);
                }
                wroteGame = true;
            }
            // A changed graphics setting marks the game's detail level as custom.
            if (wroteDetail) gameConfig.SetName("GfxOptions_SetDetailLevelFromConfigFile", 0, "GFXOPTIONS_DETAIL_CUSTOM");
            try
            {
                if (wroteGame)
                {
                    // The game writes its values back when it closes; run over, the choices are gone.
                    if (Game.IsRunning())
                        throw new IOException("Close IGI 2 first: it overwrites config.qvm when it closes.");
                    string path = GameConfig.PathOf(game);
                    string backup = path + ".launcher-backup";
                    // The backup is made only when none exists, so the first one is kept and later
                    // saves never overwrite it.
                    if (!System.IO.File.Exists(backup)) System.IO.File.Copy(path, backup);
                    byte[] data = gameConfig.Save();
                    GameConfig.Parse(data);                // never write what IGI 2 would refuse
                    string temporary = path + ".tmp";
                    // Writing a temporary file and swapping it in with File.Replace keeps
                    // config.qvm from being left half written.
                    System.IO.File.WriteAllBytes(temporary, data);
                    System.IO.File.Replace(temporary, path, null);
                }
                // INI files are written after config.qvm, so an exception from the game file
                // leaves them unwritten too.
                foreach (IniFile file in changed) file.Save();
                launcher.Status("Settings saved.");
            }
            catch (IOException error) { launcher.Error("Could not save", error.Message); }
            catch (InvalidDataException error) { launcher.Error("Could not save", error.Message); }
            catch (UnauthorizedAccessException error) { launcher.Error("Could not save", error.Message + "\n\nThe game folder may need administrator rights."); }
            // Reload runs even after an error, which drops the edits that were not written.
            Reload();
        }

        /// <summary>
        /// Opens the all-settings dialog on the two INI files. Unsaved page edits block it, since
        /// the Reload after the dialog would discard them.
        /// </summary>
        private void ShowAll()
        {
            if (!launcher.EnsureGameFolder()) return;
            if (Dirty())
            {
                launcher.Error("Unsaved changes", "Save or undo the changes on this page first.");
                return;
            }
            AllSettingsWindow window = new AllSettingsWindow(launcher.GameFolder, new[] { PatchFile, SeltavoFile });
            window.Owner = launcher.Owner;
            window.ShowActivated = launcher.Owner.ShowActivated;   // a parent held back from focus keeps its dialogs that way
            // The page reloads whatever the dialog result, so it shows anything the dialog wrote.
            if (window.ShowDialog() == true) launcher.Status("Settings saved.");
            Reload();
        }

        /// <summary>
        /// Starts the level editor on level100, adding Window when windowed returns true. It does
        /// nothing without a game folder or an editor program.
        /// </summary>
        private void StartEditor()
        {
            string program = launcher.HasGame ? Game.EditorProgram(launcher.GameFolder) : null;
            if (program != null) launcher.Start(program, "level100" + (windowed() ? " Window" : ""), "Level editor started.", false);
        }
    }
}
