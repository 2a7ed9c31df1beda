using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    /// <summary>
    /// One key line of an ini file, with the comment that goes with it.
    /// </summary>
    public sealed class IniEntry
    {
        public string Section = "";
        public string Key = "";
        public string Value = "";
        // The comment lines since the previous key or section, then the note after the value.
        public string Description = "";
        // The value the comment gives as "Default x"; null when it names none.
        public string Default;
        internal int Line;
    }

    /// <summary>
    /// An ini file kept as its lines: [Section], key=value trimmed, ';' starts a comment to the
    /// end of the line, and a later duplicate wins. Sections and keys match with case ignored.
    /// Save writes back every line it did not change with its exact text. The game's files are
    /// Windows-1252; a mod.ini from the market is UTF-8.
    /// </summary>
    public sealed class IniFile
    {
        // For example "Default 100.", "default: -1" or "Default is 1.5" give 100, -1 and 1.5.
        static readonly Regex DefaultNote = new Regex(@"\bdefault(?:\s+is|\s*[:=])?\s*(-?\d+(?:\.\d+)?)\b", RegexOptions.IgnoreCase);

        readonly string path;
        readonly List<string> lines = new List<string>();
        Encoding encoding = GameSpy.Text;
        string newline = "\r\n";
        bool endsWithNewline = true;

        IniFile(string path) { this.path = path; }

        public static IniFile Load(string path)
        {
            IniFile file = new IniFile(path);
            // A file that is not there reads as empty; Save writes it (FreeCamOption.Set).
            if (!File.Exists(path)) return file;
            string text;
            byte[] data = File.ReadAllBytes(path);
            // A byte order mark wins; else text with valid UTF-8 past ASCII is UTF-8, else
            // Windows-1252 (as Missions reads). Save keeps the encoding that was read.
            Encoding guess = Array.Exists(data, b => b >= 0x80) ? new UTF8Encoding(false, true) : GameSpy.Text;
            try { guess.GetString(data); }
            catch (ArgumentException) { guess = GameSpy.Text; }
            using (StreamReader reader = new StreamReader(new MemoryStream(data), guess, true))
            {
                text = reader.ReadToEnd();
                file.encoding = reader.CurrentEncoding;
            }
            // The file's own line ending is written back, and so is a last line without one.
            if (text.IndexOf('\n') >= 0 && text.IndexOf("\r\n", StringComparison.Ordinal) < 0) file.newline = "\n";
            file.endsWithNewline = text.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal);
            file.lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
            if (file.endsWithNewline) file.lines.RemoveAt(file.lines.Count - 1);
            return file;
        }

        // A file that is not there yet; Save writes it.
        public static IniFile Create(string path)
        {
            return new IniFile(path);
        }

        public IEnumerable<IniEntry> Entries()
        {
            List<IniEntry> entries = new List<IniEntry>();
            List<string> notes = new List<string>();
            string section = "";
            for (int i = 0; i < lines.Count; i++)
            {
                string header = Header(lines[i]);
                if (header != null)
                {
                    // A comment above a section header is the section's, not the next key's.
                    section = header;
                    notes.Clear();
                    continue;
                }
                int semicolon = lines[i].IndexOf(';');
                string body = semicolon < 0 ? lines[i] : lines[i].Substring(0, semicolon);
                string note = semicolon < 0 ? "" : lines[i].Substring(semicolon).Trim(';', ' ', '\t');
                int equals = body.IndexOf('=');
                if (note.Length > 0) notes.Add(note);
                // Lines with no key before '=' only carry their comment on to the next key.
                if (equals < 0 || body.Substring(0, equals).Trim().Length == 0) continue;
                IniEntry entry = new IniEntry
                {
                    Section = section,
                    Key = body.Substring(0, equals).Trim(),
                    Value = body.Substring(equals + 1).Trim(),
                    Description = string.Join("\n", notes.ToArray()),
                    Line = i
                };
                Match said = DefaultNote.Match(entry.Description);
                if (said.Success) entry.Default = said.Groups[1].Value;
                entries.Add(entry);
                notes.Clear();
            }
            return entries;
        }

        public string Get(string section, string key)
        {
            IniEntry entry = Find(section, key);
            return entry == null ? null : entry.Value;
        }

        // Rewrites the value of the line that wins, keeping its spacing and comment; false when
        // there is no such line or it already holds the value.
        public bool Set(string section, string key, string value)
        {
            IniEntry entry = Find(section, key);
            if (entry == null) return false;
            string line = lines[entry.Line];
            int end = line.IndexOf(';');
            if (end < 0) end = line.Length;
            int start = line.IndexOf('=') + 1;
            while (start < end && char.IsWhiteSpace(line[start])) start++;
            while (end > start && char.IsWhiteSpace(line[end - 1])) end--;
            string changed = line.Substring(0, start) + value + line.Substring(end);
            if (changed == line) return false;
            lines[entry.Line] = changed;
            return true;
        }

        // As Set, but a missing key is added after the section's last key (or its header), and a
        // missing section at the end of the file.
        public void SetOrAdd(string section, string key, string value)
        {
            if (Find(section, key) != null)
            {
                Set(section, key, value);
                return;
            }
            int at = -1;
            for (int i = 0; i < lines.Count; i++)
                if (section.Equals(Header(lines[i]), StringComparison.OrdinalIgnoreCase)) at = i;
            foreach (IniEntry entry in Entries())
                if (entry.Section.Equals(section, StringComparison.OrdinalIgnoreCase)) at = Math.Max(at, entry.Line);
            if (at < 0)
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[" + section + "]");
                at = lines.Count - 1;
            }
            lines.Insert(at + 1, key + "=" + value);
        }

        public void Save()
        {
            string text = string.Join(newline, lines.ToArray());
            if (endsWithNewline && lines.Count > 0) text += newline;
            File.WriteAllText(path, text, encoding);
        }

        // The last key line that matches, since a later duplicate wins.
        IniEntry Find(string section, string key)
        {
            IniEntry found = null;
            foreach (IniEntry entry in Entries())
                if (entry.Section.Equals(section, StringComparison.OrdinalIgnoreCase)
                    && entry.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                    found = entry;
            return found;
        }

        // The name of a "[Section]" line, or null for any other line.
        static string Header(string line)
        {
            int semicolon = line.IndexOf(';');
            string body = (semicolon < 0 ? line : line.Substring(0, semicolon)).Trim();
            return body.StartsWith("[") && body.EndsWith("]") ? body.Substring(1, body.Length - 2).Trim() : null;
        }
    }
}
