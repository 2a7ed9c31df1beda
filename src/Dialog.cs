/*
 * Shows a borderless, transparent, non-resizable modal window built from the Dialog.xaml template,
 * filling in its title and message and adding one button per label. It is centred on a loaded
 * owner, or on the screen otherwise. Every button click, and the Escape key, goes through Choose,
 * which stores the answer and closes the window. Ask offers Yes and No and returns true only when
 * the first button was chosen; Show offers a single OK button and ignores the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalsaNex
{
    // replacement for MessageBox: themed, draggable, no taskbar entry.
    public sealed class Dialog : System.Windows.Window
    {
        public string Message { get; private set; }
        /// <summary>
        /// Starts false, so closing the window any way other than the first button (Escape, No, or
        /// a closed window) makes Ask return false.
        /// </summary>
        bool answer;

        Dialog(Window owner, string title, string message, string[] buttons)
        {
            Message = message;
            Title = title;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            UseLayoutRounding = true;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 13;
            Foreground = Xaml.Brush("Text2");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // An owner that is not yet loaded cannot be used for centring, so the dialog falls
            // back to the screen centre and has no owner.
            if (owner != null && owner.IsLoaded)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowActivated = owner.ShowActivated;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            var panel = Xaml.Load<Border>("Dialog.xaml");
            panel.Width = 470;
            Content = panel;
            Xaml.Find<TextBlock>(panel, "TitleText").Text = title;
            Xaml.Find<TextBlock>(panel, "MessageText").Text = message;
            // The window has no system frame, so dragging the Header border is the only way to
            // move it.
            Xaml.Find<Border>(panel, "Header").MouseLeftButtonDown += (s, e) => DragMove();

            var actions = Xaml.Find<StackPanel>(panel, "Buttons");
            // Buttons are added from last to first, so the children end up in reverse label order.
            // Only index 0 gets the Primary style and IsDefault, which lets Enter choose it.
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                bool yes = i == 0;
                var b = new Button { Content = buttons[i], MinWidth = 88, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
                if (yes) b.Style = Xaml.Style("Primary");
                b.IsDefault = yes;
                b.Click += (s, e) => Choose(yes);
                actions.Children.Add(b);
            }
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Choose(false); };
        }

        public void Choose(bool yes)
        {
            answer = yes;
            Close();
        }

        public static bool Ask(Window owner, string title, string message)
        {
            var d = new Dialog(owner, title, message, new[] { "Yes", "No" });
            d.ShowDialog();
            // Read after ShowDialog returns, when Choose has already set it or left it false.
            return d.answer;
        }

        public static void Show(Window owner, string title, string message)
        {
            new Dialog(owner, title, message, new[] { "OK" }).ShowDialog();
        }
    }
}
