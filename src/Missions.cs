/*
 * Builds the list of game missions: Load visits each area folder under MISSIONS and each mission
 * folder in it, and Parse pulls the id, name and description keys, area and folder name out of
 * that folder's mission.qvm. Texts reads LANGUAGE\english\missions.res once per Load into a
 * case-insensitive key-to-text table, which Text uses to replace the keys. A mission whose file is
 * absent, unreadable or not understood is left out, and the result is sorted by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalsaNex
{
	public sealed class MissionInfo
	{
		public int Id;
		public string Name = "";
		public string Description = "";
		public string Folder = "", Area = "", FolderName = "";
		public bool Multiplayer { get { return Area.Equals("multiplayer", StringComparison.OrdinalIgnoreCase); } }
	}

	public static class Missions
	{
		public static List<MissionInfo> Load(string game)
		{
			List<MissionInfo> result = new List<MissionInfo>();
			string missions = Path.Combine(game, "MISSIONS");
			if (!Directory.Exists(missions)) return result;
			Dictionary<string, string> texts = Texts(game);
			foreach (string area in Directory.GetDirectories(missions))
				foreach (string folder in Directory.GetDirectories(area)) {
					string qvm = Path.Combine(folder, "mission.qvm");
					if (!File.Exists(qvm)) continue;
					MissionInfo info; try { info = Parse(File.ReadAllBytes(qvm)); } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
					if (info == null) continue;
					// Cuts the game folder and one separator off: with game C:\G\ the trimmed
					// length is 4, so C:\G\MISSIONS\a\m becomes MISSIONS\a\m.
					info.Folder = folder.Substring(game.TrimEnd('\\').Length + 1);
					info.Name = Text(texts, info.Name); info.Description = Text(texts, info.Description);
					if (info.Area.Length == 0) info.Area = Path.GetFileName(area).ToLowerInvariant();
					if (info.FolderName.Length == 0) info.FolderName = Path.GetFileName(folder).ToLowerInvariant();
					result.Add(info);
				}
			result.Sort(delegate(MissionInfo a, MissionInfo b) { return a.Id.CompareTo(b.Id); });
			return result;
		}

		/// <summary>
		/// Falls back to the key itself when missions.res has no text for it, so a mission still
		/// gets a name when the table is empty.
		/// </summary>
		static string Text(Dictionary<string, string> texts, string key)
		{
			string text; return texts.TryGetValue(key, out text) ? text : key;
		}

		/// <summary>
		/// Returns null when the file is under 52 bytes, lacks the LOOP tag, has header sizes out
		/// of range, or holds no list that reads as a mission entry.
		/// </summary>
		public static MissionInfo Parse(byte[] qvm)
		{
			if (qvm.Length < 52 || Encoding.ASCII.GetString(qvm, 0, 4) != "LOOP") return null;
			int instructions = BitConverter.ToInt32(qvm, 28), data = BitConverter.ToInt32(qvm, 32);
			int literal = BitConverter.ToInt32(qvm, 36), codeLength = BitConverter.ToInt32(qvm, 44), dataLength = BitConverter.ToInt32(qvm, 48);
			if (instructions < 0 || data < 0 || literal < 0 || literal > 4096
				|| codeLength < 0 || dataLength < 0 || instructions + literal > qvm.Length || codeLength + dataLength > qvm.Length) return null;
			List<string> strings = new List<string>();
			// The string table is literal / 4 words starting at offset instructions, each a string
			// position relative to data; a string ends at its first zero byte or at the end of the
			// file.
			for (int i = 0; i < literal / 4; i++) {
				int offset = data + BitConverter.ToInt32(qvm, instructions + i * 4);
				if (offset < 0 || offset >= qvm.Length) return null;
				int end = Array.IndexOf(qvm, (byte)0, offset);
				strings.Add(Encoding.GetEncoding(28591).GetString(qvm, offset, (end < 0 ? qvm.Length : end) - offset));
			}
			// Scans the data section byte by byte for a 7 followed by a count of 13 to 32 and that
			// many operand offsets; count 13, for instance, needs 57 bytes before the section
			// ends. The first such list decides the result.
			for (int ip = codeLength; ip + 5 <= codeLength + dataLength; ip++) {
				if (qvm[ip] != 7) continue;
				int count = BitConverter.ToInt32(qvm, ip + 1);
				if (count < 13 || count > 32 || ip + 5 + count * 4 > codeLength + dataLength) continue;
				object[] args = new object[count];
				for (int i = 0; i < count; i++) {
					int operand = codeLength + BitConverter.ToInt32(qvm, ip + 5 + i * 4);
					if (operand < codeLength || operand + 1 >= codeLength + dataLength) return null;
					// The byte at each operand picks its value: 9 takes the next byte as a number,
					// 21 and 22 give 0 and 1, and 15 takes the string indexed by the next byte.
					// Other bytes leave the argument null.
					switch (qvm[operand]) {
						case 9: args[i] = (int)qvm[operand + 1]; break;
						case 21: args[i] = 0; break;
						case 22: args[i] = 1; break;
						case 15: args[i] = qvm[operand + 1] < strings.Count ? strings[qvm[operand + 1]] : null; break;
					}
				}
				// Argument 0 is the id and 5 the name key; 6, 11 and 12 are optional and become
				// empty when they are not strings.
				if (!(args[0] is int) || !(args[5] is string)) return null;
				return new MissionInfo {
					Id = (int)args[0], Name = (string)args[5], Description = args[6] as string ?? "",
					Area = (args[11] as string ?? "").ToLowerInvariant(), FolderName = (args[12] as string ?? "").ToLowerInvariant() };
			}
			return null;
		}

		static Dictionary<string, string> Texts(string game)
		{
			Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string path = Path.Combine(game, "LANGUAGE\\english\\missions.res");
			if (!File.Exists(path)) return texts;
			byte[] data; try { data = File.ReadAllBytes(path); } catch (IOException) { return texts; }
			if (data.Length < 36 || Encoding.ASCII.GetString(data, 0, 4) != "ILFF" || Encoding.ASCII.GetString(data, 16, 4) != "IRES") return texts;
			int offset = 20; string key = null;
			// Each chunk holds a four-letter id, its length at +4, the step to the next chunk at
			// +12 and its value from +16; the chunk cap and the stop on a step of zero or less
			// keep a damaged file from looping forever.
			for (int i = 0; i < 100000 && offset + 16 <= data.Length; i++) {
				string id = Encoding.ASCII.GetString(data, offset, 4);
				int length = BitConverter.ToInt32(data, offset + 4), next = BitConverter.ToInt32(data, offset + 12);
				if (length < 0 || offset + 16 + length > data.Length) break;
				int end = Array.IndexOf(data, (byte)0, offset + 16, length), valueLength = (end < 0 ? offset + 16 + length : end) - (offset + 16);
				// A NAME value loses everything up to its first colon, then up to its first slash,
				// so a:b/c becomes c. Only a CSTR that follows a NAME is stored, under that key.
				if (id == "NAME") { key = Encoding.ASCII.GetString(data, offset + 16, valueLength); key = key.Substring(key.IndexOf(':') + 1); key = key.Substring(key.IndexOf('/') + 1); }
				else if (id == "CSTR" && key != null) {
					string value;
					// The strict decoder throws on invalid UTF-8, and the text is then read with
					// code page 1252 instead.
					try { value = new UTF8Encoding(false, true).GetString(data, offset + 16, valueLength); }
					catch (ArgumentException) { value = Encoding.GetEncoding(1252).GetString(data, offset + 16, valueLength); }
					texts[key] = value; key = null;
				}
				if (next <= 0) break; offset += next;
			}
			return texts;
		}
	}
}
