/*
 * Reads an ini file into a list of raw lines, choosing the text encoding from the file's
 * byte-order mark: UTF-16 little-endian, UTF-8 with a mark, or UTF-8 without one otherwise. Get
 * and Set scan that list for a section header and then for a key line, and Set edits or inserts
 * single lines in place. Save joins the list with CRLF and writes the same kind of byte-order mark
 * the file was loaded with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixnero
{
    // reads and writes a plain .ini while keeping comments, order and unknown keys (uses [Section], Key=Value)
    public class IniFile
    {
        /// <summary>
        /// Destination of Save; Load sets it to the path that was read.
        /// </summary>
        public string Path;
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// Starts as UTF-8 without a byte-order mark; Load replaces it when the file begins with
        /// one, and Save writes its preamble, so a file keeps its original mark.
        /// </summary>
        Encoding enc = new UTF8Encoding(false);

        public static IniFile Load(string path)
        {
            IniFile f = new IniFile { Path = path };
            byte[] raw = File.ReadAllBytes(path);
            // FF FE marks UTF-16 little-endian; any file without this mark or EF BB BF is decoded
            // as UTF-8.
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) f.enc = new UnicodeEncoding(false, true);
            else if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) f.enc = new UTF8Encoding(true);
            string s = f.enc.GetString(raw);
            // GetString leaves a leading byte-order-mark character in the text, and without this
            // step it would stick to the first line and break a header match there.
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            // A trailing newline yields a final empty entry, which Save joins back: "a\r\nb\r\n"
            // becomes ["a","b",""] and is written again as "a\r\nb\r\n". A lone \r is kept inside
            // its line.
            f.lines.AddRange(s.Replace("\r\n", "\n").Split('\n'));
            return f;
        }

        /// <summary>
        /// Returns the index of the first matching header, compared trimmed and ignoring case, or
        /// -1; with duplicate sections only the first is ever read or changed.
        /// </summary>
        int SectionStart(string section)
        {
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public string Get(string section, string key)
        {
            int s = SectionStart(section);
            if (s < 0) return null;
            for (int i = s + 1; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                // Any line whose trimmed text starts with '[' ends the section.
                if (t.StartsWith("[")) break;
                int eq = t.IndexOf('=');
                // The key is split at the first '=', so "Name = a=b" gives key Name and value
                // "a=b"; eq > 0 skips lines that begin with '='.
                if (eq > 0 && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(eq + 1).Trim();
            }
            return null;
        }

        public void Set(string section, string key, string value)
        {
            int s = SectionStart(section);
            if (s < 0)
            {
                while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
                // Trailing blank lines are removed first so that exactly one blank line separates
                // the new section from the previous content.
                lines.Add(""); lines.Add("[" + section + "]"); lines.Add(key + "=" + value); lines.Add("");
                return;
            }
            int last = s; // last non-empty line of the section
            for (int i = s + 1; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[")) break;
                // last follows the section's last non-empty line, so a new key goes before the
                // blank lines ahead of the next header: header at 4, keys at 5 and 6, blank at 7
                // and the next header at 8 gives an insert at 7.
                if (t.Length > 0) last = i;
                int eq = t.IndexOf('=');
                if (eq > 0 && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    // The whole line is rewritten, dropping its original spacing, and the key
                    // takes the casing of the argument.
                    lines[i] = key + "=" + value;
                    return;
                }
            }
            lines.Insert(last + 1, key + "=" + value);
        }

        public void Save()
        {
            string content = string.Join("\r\n", lines);
            File.WriteAllBytes(Path, enc.GetPreamble().Concat(enc.GetBytes(content)).ToArray());
        }
    }
}
