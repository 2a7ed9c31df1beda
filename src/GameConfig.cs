/*
 * Reads the game's compiled settings script into a header, two string tables and a list of calls,
 * lets callers read and rewrite call arguments and key bindings, and writes it all back. Parse
 * copies the 64-byte header, reads the name and text tables through the offsets it holds, then
 * cuts each statement of the code section into a Call whose arguments stay raw bytes. The setters
 * and Bind only replace, add or reorder those byte arrays, appending to the name table when a new
 * name is needed. Save rebuilds the tables and code from the lists, patches the header's offsets
 * and lengths to match, and appends the saved trailer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JalsaNex
{
    /// <summary>
    /// config.qvm, the game's saved settings. It is not a key=value list but a compiled script: a run of calls,
    /// each a name followed by its encoded arguments and closed with 24.
    /// 
    /// Strings are a byte of type (19 name, 15 string), an index into a table, a NUL. Numbers are 21 for 0,
    /// 22 for 1, 9 then a byte, or 10 then little-endian 16 bits; 11 is a float.
    /// 
    /// The header and anything after the code are written back exactly as they were read.
    /// </summary>
    public sealed class GameConfig
    {
        /// <summary>
        /// Function name of the calls that bind a key; Bindings and Bind only use them with exactly
        /// three arguments: action name, device name, key name.
        /// </summary>
        public const string Remap = "GOInRemap";

        /// <summary>
        /// The name table; a name argument holds a one-byte index into it, so existing entries must
        /// keep their place, and NameIndex only appends.
        /// </summary>
        readonly List<string> names = new List<string>();
        /// <summary>
        /// The text table, read for string arguments but never added to.
        /// </summary>
        readonly List<string> texts = new List<string>();
        /// <summary>
        /// The header as read; Save clones it and overwrites only the offset and length fields,
        /// keeping every other byte.
        /// </summary>
        readonly byte[] header;
        /// <summary>
        /// Bytes after the code section, written back unchanged by Save.
        /// </summary>
        byte[] trailer;

        /// <summary>One call, "name"(arguments). Arguments stay as encoded bytes: anything worth reading goes through Read.</summary>
        public sealed class Call
        {
            /// <summary>
            /// Resolved from the name table in Parse and looked up again by its text in Save.
            /// </summary>
            public string Function;
            /// <summary>
            /// Each entry is one argument's encoded bytes, closing NUL included; Save writes them
            /// back to back in this order.
            /// </summary>
            public readonly List<byte[]> Arguments = new List<byte[]>();
        }
        /// <summary>
        /// Statements in file order; Save writes exactly this list, so removing or reordering
        /// entries changes the saved script.
        /// </summary>
        public readonly List<Call> Calls = new List<Call>();

        /// <summary>
        /// Instances come only from Parse, which fills the tables, calls and trailer.
        /// </summary>
        GameConfig(byte[] header) { this.header = header; }

        public static string PathOf(string game) { return Path.Combine(game, "config.qvm"); }
        public static GameConfig Load(string path) { return Parse(File.ReadAllBytes(path)); }

        //  The game's file is Latin-1; 'é' crosses it as the single byte it is.
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // A 64 byte header starting with "LOOP".
        public static GameConfig Parse(byte[] d)
        {
            // Needs at least the full 64-byte header, and the first four bytes must read as the
            // magic text.
            if (d.Length < 64 || Latin1.GetString(d, 0, 4) != "LOOP") throw new InvalidDataException("not a game script");
            // Whatever is not named here is written back exactly as it was read.
            byte[] header = new byte[64];
            Buffer.BlockCopy(d, 0, header, 0, 64);
            GameConfig config = new GameConfig(header);

            // Header fields 12, 16 and 20 give the name table's position, the position of its
            // string data and the table's size in bytes; 28, 32 and 36 do the same for the texts.
            ReadTable(d, Read32(d, 12), Read32(d, 16), Read32(d, 20), config.names);
            ReadTable(d, Read32(d, 28), Read32(d, 32), Read32(d, 36), config.texts);

            // Fields 44 and 48 give where the code starts and how many bytes it has; everything
            // after it becomes the trailer.
            int code = Read32(d, 44), codeLength = Read32(d, 48);
            if (code + codeLength > d.Length) throw new InvalidDataException("code past the end");
            int offset = code, end = code + codeLength;
            // Every statement starts with 19; the first byte that isn't 19 ends the run of calls.
            while (offset < end && d[offset] == 19)
            {
                // Statement layout: 19, a one-byte name index, 7, a 32-bit argument count, then
                // that many 32-bit argument offsets.
                if (offset + 7 > end || d[offset + 2] != 7) throw new InvalidDataException("unknown statement at " + (offset - code));
                Call call = new Call { Function = config.Name(d[offset + 1]) };
                int n = Read32(d, offset + 3);
                int[] o = new int[n];
                for (int i = 0; i < n; i++) o[i] = Read32(d, offset + 7 + 4 * i);
                // Right after the offsets comes the argument block: 3, its 32-bit length, then the
                // arguments' bytes.
                int block = offset + 7 + 4 * n;
                if (d[block] != 3) throw new InvalidDataException("no argument block at " + (offset - code));
                int length = Read32(d, block + 1);
                // Offsets count from the start of the code, so subtracting the block's data
                // position turns them into positions inside the block. For a statement at code
                // offset 0 with two arguments, the block sits at 15 and its data at 20, so an
                // offset of 20 is the block's first byte.
                int data = block + 5 - code;     //  the offsets count from here
                for (int i = 0; i < n; i++)
                {
                    // Each argument runs to where the next begins, the last to the end of the
                    // block; offsets out of order or outside the block throw.
                    int from = o[i] - data, to = i + 1 < n ? o[i + 1] - data : length;
                    if (from < 0 || to > length || to < from) throw new InvalidDataException("bad argument offsets at " + (offset - code));
                    byte[] argument = new byte[to - from];
                    Buffer.BlockCopy(d, block + 5 + from, argument, 0, argument.Length);
                    call.Arguments.Add(argument);
                }
                // A 24 must follow the block to close the statement.
                offset = block + 5 + length;
                if (d[offset] != 24) throw new InvalidDataException("statement not closed at " + (offset - code));
                offset += 1;
                config.Calls.Add(call);
            }
            // The code must end with a single 0 as its last byte, the one Save writes after the
            // calls.
            if (offset != end - 1 || d[offset] != 0) throw new InvalidDataException("code does not end where the header says");

            config.trailer = new byte[d.Length - end];
            Buffer.BlockCopy(d, end, config.trailer, 0, config.trailer.Length);
            return config;
        }

        /// <summary>
        /// The table holds size/4 offsets, each relative to the data start, and every string runs
        /// to its NUL.
        /// </summary>
        static void ReadTable(byte[] d, int table, int data, int size, List<string> into)
        {
            for (int i = 0; i < size / 4; i++)
            {
                int at = data + Read32(d, table + 4 * i);
                int end = Array.IndexOf(d, (byte)0, at);
                into.Add(Latin1.GetString(d, at, end - at));
            }
        }

        string Name(int index)
        {
            // Name indices come from one byte of the file, so an index past the table means the
            // file and its table disagree.
            if (index >= names.Count) throw new InvalidDataException("name " + index + " missing");
            return names[index];
        }

        /// <summary>
        /// Tables are rebuilt in list order, so the indices held in name and text arguments keep
        /// pointing at the same strings.
        /// </summary>
        public byte[] Save()
        {
            MemoryStream namesTable = new MemoryStream(), namesData = new MemoryStream();
            Table(names, namesTable, namesData);
            MemoryStream textsTable = new MemoryStream(), textsData = new MemoryStream();
            Table(texts, textsTable, textsData);

            MemoryStream code = new MemoryStream();
            foreach (Call call in Calls)
            {
                int name = names.IndexOf(call.Function), count = call.Arguments.Count;
                // at is where this call's argument data begins, counted from the start of the code
                // as Parse expects: the statement's 7 bytes, 4 per offset, then 5 for the block's
                // 3 and length. Two arguments at code offset 0 give 20.
                int statement = (int)code.Length, at = statement + 7 + 4 * count + 5;
                code.WriteByte(19); code.WriteByte((byte)name); code.WriteByte(7); Write32(code, count);
                int offset = at, length = 0;
                // Offsets run on from at by each argument's length, and length totals them for the
                // block header.
                foreach (byte[] a in call.Arguments) { Write32(code, offset); offset += a.Length; length += a.Length; }
                code.WriteByte(3); Write32(code, length);
                foreach (byte[] a in call.Arguments) code.Write(a, 0, a.Length);
                code.WriteByte(24);
            }
            // The closing 0 that Parse checks for as the code's last byte.
            code.WriteByte(0);

            MemoryStream output = new MemoryStream();
            byte[] header = (byte[])this.header.Clone();
            // Sections follow the header in this order: name table, name data, text table, text
            // data, code.
            int position = 64;
            // Fields 12, 16, 28, 32 and 44 get positions and 20, 24, 36, 40 and 48 get lengths;
            // the lengths at 20 and 36 are what Parse reads as table sizes.
            Put32(header, 12, position); Put32(header, 20, (int)namesTable.Length); position += (int)namesTable.Length;
            Put32(header, 16, position); Put32(header, 24, (int)namesData.Length); position += (int)namesData.Length;
            Put32(header, 28, position); Put32(header, 36, (int)textsTable.Length); position += (int)textsTable.Length;
            Put32(header, 32, position); Put32(header, 40, (int)textsData.Length); position += (int)textsData.Length;
            Put32(header, 44, position); Put32(header, 48, (int)code.Length);
            // Field 60 gets the end of the code, where the trailer starts.
            Put32(header, 60, position + (int)code.Length);

            output.Write(header, 0, header.Length);
            namesTable.WriteTo(output); namesData.WriteTo(output);
            textsTable.WriteTo(output); textsData.WriteTo(output);
            code.WriteTo(output);
            output.Write(trailer, 0, trailer.Length);
            return output.ToArray();
        }

        /// <summary>
        /// Writes one 32-bit offset per string into table, relative to the start of data, and the
        /// string with its NUL into data.
        /// </summary>
        static void Table(List<string> list, MemoryStream table, MemoryStream data)
        {
            foreach (string s in list)
            {
                Write32(table, (int)data.Length);
                byte[] b = Latin1.GetBytes(s);
                data.Write(b, 0, b.Length);
                data.WriteByte(0);
            }
        }

        /// <summary>
        /// Returns the name's index, appending the name if absent. Indices are written as one byte,
        /// so the table stops growing at 255 names.
        /// </summary>
        int NameIndex(string name)
        {
            int i = names.IndexOf(name);
            if (i < 0)
            {
                if (names.Count >= 255) throw new InvalidDataException("no room for another name in config.qvm");
                names.Add(name);
                i = names.Count - 1;
            }
            return i;
        }

        public static string Describe(GameConfig config, byte[] argument) { return config.Read(argument); }

        //  Only what this file is seen to hold; anything else is reported rather than guessed at.
        public string Read(byte[] a)
        {
            // Each form must match its full length and closing NUL; a name or text index past its
            // table, or any other layout, gives null.
            if (a.Length == 3 && a[0] == 19 && a[2] == 0) return a[1] < names.Count ? names[a[1]] : null;
            if (a.Length == 3 && a[0] == 9 && a[2] == 0) return a[1].ToString(CultureInfo.InvariantCulture);
            // Bytes 1 and 2 are read as a signed 16-bit value, so NumberArgument(-5) reads back as
            // "-5".
            if (a.Length == 4 && a[0] == 10 && a[3] == 0) return BitConverter.ToInt16(a, 1).ToString(CultureInfo.InvariantCulture);
            if (a.Length == 6 && a[0] == 11 && a[5] == 0) return BitConverter.ToSingle(a, 1).ToString("R", CultureInfo.InvariantCulture);
            if (a.Length == 2 && a[1] == 0 && (a[0] == 21 || a[0] == 22)) return a[0] == 21 ? "0" : "1";
            // Texts come back quoted, so a text and a name with the same letters read differently.
            if (a.Length == 3 && a[0] == 15 && a[2] == 0) return a[1] < texts.Count ? "'" + texts[a[1]] + "'" : null;
            return null;
        }

        //  Argument encodings: a name, a number, a float.
        public byte[] NameArgument(string name) { return new byte[] { 19, (byte)NameIndex(name), 0 }; }

        /// <summary>
        /// Picks the shortest form: 0 and 1 take two bytes, 2 to 255 take 9 and one byte, other
        /// values in the signed 16-bit range take 10 and two bytes low first. For 300 that is 10,
        /// 44, 1, 0; values outside the range throw.
        /// </summary>
        public static byte[] NumberArgument(int value)
        {
            if (value == 0) return new byte[] { 21, 0 };
            if (value == 1) return new byte[] { 22, 0 };
            if (value > 1 && value < 256) return new byte[] { 9, (byte)value, 0 };
            if (value < -32768 || value > 32767) throw new ArgumentOutOfRangeException("value");
            return new byte[] { 10, (byte)value, (byte)(value >> 8), 0 };
        }

        /// <summary>
        /// The float's four bytes follow the 11, and the array's last byte stays the closing NUL,
        /// giving the six bytes Read expects.
        /// </summary>
        public static byte[] FloatArgument(float value)
        {
            byte[] a = new byte[6];
            a[0] = 11;
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, a, 1, 4);
            return a;
        }

        /// <summary>
        /// The first call whose name matches, ignoring case, or null; Option and the setters act on
        /// that call only.
        /// </summary>
        public Call First(string function)
        {
            return Calls.Find(c => c.Function.Equals(function, StringComparison.OrdinalIgnoreCase));
        }

        public string Option(string function, int argument)
        {
            Call call = First(function);
            // Null if there is no such call, the index is past its arguments, or Read does not
            // know the encoding.
            return call != null && argument < call.Arguments.Count ? Read(call.Arguments[argument]) : null;
        }

        public bool SetName(string function, int argument, string name)
        {
            Call call = First(function);
            if (call == null || argument >= call.Arguments.Count) return false;
            // Only this argument's bytes are replaced, so the call keeps its place and argument
            // count.
            call.Arguments[argument] = NameArgument(name);
            return true;
        }

        public bool SetNumber(string function, int argument, int value)
        {
            Call call = First(function);
            if (call == null || argument >= call.Arguments.Count) return false;
            call.Arguments[argument] = NumberArgument(value);
            return true;
        }

        public bool SetFloat(string function, int argument, float value)
        {
            Call call = First(function);
            if (call == null || argument >= call.Arguments.Count) return false;
            call.Arguments[argument] = FloatArgument(value);
            return true;
        }

        /// <summary>Each action with the keys bound to it, in the order the file holds them.</summary>
        public List<KeyValuePair<string, List<string>>> Bindings()
        {
            List<KeyValuePair<string, List<string>>> bindings = new List<KeyValuePair<string, List<string>>>();
            foreach (Call call in Calls)
            {
                // The second argument, the device, is not read; calls whose action or key Read
                // cannot decode are skipped.
                if (call.Function != Remap || call.Arguments.Count != 3) continue;
                string action = Read(call.Arguments[0]);
                string key = Read(call.Arguments[2]);
                if (action == null || key == null) continue;
                // Actions keep the order of their first binding, and keys the order of their
                // calls.
                int i = bindings.FindIndex(p => p.Key == action);
                if (i < 0)
                {
                    bindings.Add(new KeyValuePair<string, List<string>>(action, new List<string>()));
                    i = bindings.Count - 1;
                }
                bindings[i].Value.Add(key);
            }
            return bindings;
        }

        /// <summary>
        /// Binds the keys to the action alone: the action's old bindings go, and so does any other action's
        /// binding of these keys. The new ones take the place of the action's first binding, or follow the last.
        /// </summary>
        public void Bind(string action, IList<string> keys)
        {
            Func<Call, bool> isRemap = c => c.Function == Remap && c.Arguments.Count == 3;
            // The new bindings go at the action's first remap call, or just past the last remap
            // call of any action if it has none.
            int at = Calls.FindIndex(c => isRemap(c) && Read(c.Arguments[0]) == action);
            if (at < 0) at = Calls.FindLastIndex(c => isRemap(c)) + 1;
            // Without any remap call there is no place to put bindings.
            if (!Calls.Exists(c => isRemap(c))) throw new InvalidDataException("config.qvm has no key bindings");

            List<Call> kept = new List<Call>();
            int insert = -1;
            for (int i = 0; i < Calls.Count; i++)
            {
                // insert is counted in kept, so it stays right even when calls before it are
                // dropped.
                if (i == at) insert = kept.Count;
                Call call = Calls[i];
                // A remap call is dropped if it binds this action or any of the keys. With [A,
                // R(jump,space), B, R(fire,space)] and Bind("jump", ["space"]), both remaps go,
                // kept is [A, B] and insert is 1.
                if (!isRemap(call) || Read(call.Arguments[0]) != action && !keys.Contains(Read(call.Arguments[2]))) kept.Add(call);
            }
            // at was one past the last call, so the new bindings go at the end.
            if (insert < 0) insert = kept.Count;
            Calls.Clear();
            Calls.AddRange(kept);

            List<Call> added = new List<Call>();
            foreach (string key in keys)
            {
                Call call = new Call { Function = Remap };
                call.Arguments.Add(NameArgument(action));
                // Keys with a MOUSE_ prefix are bound to the mouse device, all others to the
                // keyboard.
                call.Arguments.Add(NameArgument(key.StartsWith("MOUSE_") ? "INPUTPORT_DEVICE_MOUSE" : "INPUTPORT_DEVICE_KEYBOARD"));
                call.Arguments.Add(NameArgument(key));
                added.Add(call);
            }
            Calls.InsertRange(insert, added);
        }

        /// <summary>
        /// BitConverter uses the machine's byte order in all three helpers.
        /// </summary>
        static int Read32(byte[] d, int at) { return BitConverter.ToInt32(d, at); }

        static void Put32(byte[] d, int at, int value) { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, d, at, 4); }

        static void Write32(Stream s, int value) { s.Write(BitConverter.GetBytes(value), 0, 4); }
    }
}
