/*
 * Rows for picture lists. PictureRow holds a brush in Art and tells bindings each time it is set,
 * so a picture given later still shows. The two row kinds add plain properties that do not tell
 * bindings when they change.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace JalsaNex
{
    public abstract class PictureRow: INotifyPropertyChanged
    {
        Brush art;
        public event PropertyChangedEventHandler PropertyChanged;
        public Brush Art
        {
            get { return art; }
            set
            {
                art = value;
                // It is raised on every set, even with the same brush. The name "Art" must match
                // the property, or bindings miss it.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Art"));
            }
        }
    }

    public sealed class MissionRow: PictureRow
    {
        public MissionInfo Mission { get; set; }
        public int Index { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public Visibility LastVisibility { get; set; }
        /// <summary>
        /// With Index 3 and Name "Alpha" this gives "3. Alpha".
        /// </summary>
        public override string ToString() { return Index + ". " + Name; }
    }

    public sealed class HomeServerRow: PictureRow
    {
        public ServerInfo Info { get; set; }
        public string MapKey { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string Players { get; set; }
        public string Tip { get; set; }
        public string Ping { get; set; }
        public Brush PingBrush { get; set; }
    }

}
