using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace JalsaNex
{
    /// <summary>
    /// What the launcher remembers between starts, kept per user in settings.json beside its
    /// other data. An empty address means the code's own default.
    /// </summary>
    public sealed class Settings
    {
        public string Name = "";
        public bool Windowed;
        public bool GraphicsFix;
        public string Renderer = "";
        public bool UnlimitedFrames;
        public bool StartMenuEntry = true;
        public bool AutoUpdate = true;
        public string UpdateUrl = "";
        public string MarketUrl = "";
        public string ReportUrl = "";
        public string ClanUrl = "";
        public string DownloadsFolder = "";
        public long UpdateSerial;
        public string GameFolder;
        public int LastMission;
        public bool HideEmpty;
        public bool FavouritesOnly;
        public string Address = "";
        public List<string> Favourites = new List<string>();
        public string Contact = "";
        public string RelayAddress = "";
        public string BanToken = "";
        public string BanUrl = "";

        /// <summary>
        /// The folder the launcher runs from; a launcher placed in the game folder finds the
        /// game there. Not kept, since it is wherever the launcher is now.
        /// </summary>
        [ScriptIgnore]
        public string LauncherFolder = AppDomain.CurrentDomain.BaseDirectory;

        static string FilePath
        {
            get { return Path.Combine(Reports.DataFolder, "settings.json"); }
        }

        /// <summary>The kept settings, or the defaults when there are none or they cannot be read.</summary>
        public static Settings Load()
        {
            Settings settings = null;
            try
            {
                if (File.Exists(FilePath))
                    settings = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            if (settings == null) settings = new Settings();
            // A file edited by hand may hold nulls where the callers expect text.
            settings.Name = settings.Name ?? "";
            settings.Renderer = settings.Renderer ?? "";
            settings.UpdateUrl = settings.UpdateUrl ?? "";
            settings.MarketUrl = settings.MarketUrl ?? "";
            settings.ReportUrl = settings.ReportUrl ?? "";
            settings.ClanUrl = settings.ClanUrl ?? "";
            settings.DownloadsFolder = settings.DownloadsFolder ?? "";
            settings.Address = settings.Address ?? "";
            settings.Favourites = settings.Favourites ?? new List<string>();
            settings.Contact = settings.Contact ?? "";
            settings.RelayAddress = settings.RelayAddress ?? "";
            settings.BanToken = settings.BanToken ?? "";
            settings.BanUrl = settings.BanUrl ?? "";
            return settings;
        }

        /// <summary>Writes the settings; a folder that cannot be written loses them quietly.</summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Reports.DataFolder);
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
