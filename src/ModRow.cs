using System.Collections.Generic;
using System.Windows;

namespace JalsaNex
{
    /// <summary>One row of the Mods tab: a mod, a plugin or an option.</summary>
    public sealed class ModRow
    {
        /// <summary>
        /// The section the row is listed under.
        /// </summary>
        public string Group { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string Right { get; set; }
        public string Icon { get; set; }
        public bool On { get; set; }
        public object Item { get; set; }
        /// <summary>The kinds of file a mod brings.</summary>
        public List<string> Kinds { get; set; }
    }
}
