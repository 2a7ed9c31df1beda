/*
 * Starts the launcher. A recognised link on the command line is first offered to Links.HandOver,
 * and when that takes it this process ends with 0 at once. Otherwise the WPF application is built
 * with its theme resources and error handlers, and the main window is created from the loaded
 * settings and joins the link once it has loaded. Xaml loads layouts and pictures embedded in the
 * assembly and fetches theme resources, so those lookups work only after LauncherApp.Create has
 * set the resources.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    public static class Program
    {
        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string link = null;
            foreach (string arg in args)
                if (Links.Address(arg) != null) link = arg;

            if (link != null && Links.HandOver(link)) return 0;

            Application app = LauncherApp.Create();
            MainWindow window = new MainWindow(Settings.Load());
            // Deferred to Loaded so the window is up before the join starts.
            if (link != null) window.Loaded += delegate { window.JoinLink(link); };
            return app.Run(window);
        }
    }

    public static class LauncherApp
    {
        public static Application Create()
        {
            // The main window closing is what ends the process.
            Application app = Application.Current ?? new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Assigning replaces any resources an existing Application already had; Logos.xaml is
            // then merged on top.
            app.Resources = Xaml.Load<ResourceDictionary>("Theme.xaml");
            app.Resources.MergedDictionaries.Add(Xaml.Load<ResourceDictionary>("Logos.xaml"));
            app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                Reports.LogLauncherError(e.Exception);
                Dialog.Show(app.MainWindow, "Something went wrong",
                    e.Exception.Message + "\n\nSaved to " + Reports.LauncherErrorLog +
                    ". Send it from Settings, Reports.");
                // Marking it handled keeps the launcher running after the dialog.
                e.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, System.UnhandledExceptionEventArgs e)
            {
                // Not worth an interruption, but worth keeping in the error log.
                Exception failure = e.ExceptionObject as Exception;
                if (failure != null) Reports.LogLauncherError(failure);
            };
            return app;
        }
    }

    /// <summary>
    /// The window layouts and pictures are built into the launcher as resources.
    /// </summary>
    internal static class Xaml
    {
        public static T Load<T>(string name) where T : class
        {
            // Resources are found by "JalsaNex.ui." plus the file name, so the file must be built
            // in under that name.
            using (Stream stream = typeof(Xaml).Assembly.GetManifestResourceStream("JalsaNex.ui." + name))
            {
                if (stream == null) throw new InvalidOperationException(name + " is not built into the launcher");
                // The cast throws if the resource's root element is not a T.
                return (T)XamlReader.Load(stream);
            }
        }

        public static T Find<T>(FrameworkElement root, string name) where T : class
        {
            // Null whether the name is absent or names an element of another type; both cases
            // throw below.
            T found = root.FindName(name) as T;
            if (found == null) throw new InvalidOperationException(name + " is missing in the layout");
            return found;
        }

        public static BitmapFrame Picture(string name)
        {
            using (Stream stream = typeof(Xaml).Assembly.GetManifestResourceStream("JalsaNex.assets." + name))
            {
                if (stream == null) throw new InvalidOperationException(name + " is not built into the launcher");
                // OnLoad decodes the whole picture now, so it stays usable after the stream is
                // disposed.
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        public static Brush Brush(string key)
        {
            // Looks only in the application's resources, so LauncherApp.Create must have run
            // first.
            return (Brush)Application.Current.Resources[key];
        }

        public static Style Style(string key)
        {
            return (Style)Application.Current.Resources[key];
        }
    }
}
