using System.Web.Script.Serialization;

namespace JalsaNex {
    /// <summary>One report file as the Fix It page offers it: name, size, and what will happen
    /// to it when sent.</summary>
    public sealed class ReportFile {
        /// <summary>
        /// Fields start empty rather than null so the page can show them directly.
        /// </summary>
        public string Name = "", Source = "", Note = "";
        public long Size;
        public bool Include = true;
    }
}
