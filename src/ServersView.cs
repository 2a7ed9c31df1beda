using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace JalsaNex
{
    /// <summary>A server in the list. Notifies when its art, flag or country change.</summary>
    public sealed class ServerRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain properties do not notify; only Art, Flag and Country raise change events, so the
        /// others must be set before the row is bound.
        /// </summary>
        public ServerInfo Info { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string Version { get; set; }
        public Brush VersionFore { get; set; }
        public Visibility VersionVisibility { get; set; }
        public string Players { get; set; }
        public string PlayerNames { get; set; }
        public double FillWidth { get; set; }
        public string Ping { get; set; }
        public Brush PingBrush { get; set; }
        public Visibility StarVisibility { get; set; }
        public Visibility LockVisibility { get; set; }
        public double Opacity { get; set; }

        public Brush Art { get { return art; } set { art = value; Changed("Art"); } }

        /// <summary>The server's country flag.</summary>
        public Brush Flag
        {
            get { return flag; }
            // FlagVisibility is derived from flag, so it is announced together with Flag.
            set { flag = value; Changed("Flag"); Changed("FlagVisibility"); }
        }

        public Visibility FlagVisibility { get { return flag == null ? Visibility.Collapsed : Visibility.Visible; } }

        public string Country { get { return country; } set { country = value; Changed("Country"); } }
        public Brush ClanLogo { get; set; }
        public Visibility ClanLogoVisibility { get; set; }
        public string ClanTag { get; set; }
        public Visibility ClanTagVisibility { get; set; }
        public string ClanTip { get; set; }

        Brush art;
        Brush flag;
        /// <summary>
        /// Starts empty, not null, so bindings show nothing.
        /// </summary>
        string country = "";

        public event PropertyChangedEventHandler PropertyChanged;

        void Changed(string name)
        {
            // Reads PropertyChanged once, so a handler removed on another thread cannot leave it
            // null between the check and the call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>A player in the bottom panel.</summary>
    public sealed class PlayerRow
    {
        public string Name { get; set; }
        public string Team { get; set; }
        public string Score { get; set; }
        public string Ping { get; set; }
        public Brush PingBrush { get; set; }
    }

    /// <summary>One line of the selected server's rules.</summary>
    public sealed class RuleRow
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
