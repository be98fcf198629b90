/*
 * The program's options file, StartlePPI.config in the StartlePPI folder under the user's Documents:
 * "[Section]" lines, each followed by its "Key=Value" lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StartlePPI.Classes
{
    internal static class IniFile
    {
        internal static string FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "StartlePPI", "StartlePPI.config");

        private static List<string> Lines() => File.Exists(FileName) ? File.ReadAllLines(FileName).ToList() : new List<string>();

        /// <summary>Index of the first line of section and the index after its last line; -1 when missing.</summary>
        private static (int Start, int End) Find(List<string> lines, string section)
        {
            int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0) return (-1, -1);
            int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            return (start, end < 0 ? lines.Count : end);
        }

        private static int KeyLine(List<string> lines, (int Start, int End) s, string key) =>
            s.Start < 0 ? -1 : lines.FindIndex(s.Start + 1, s.End - s.Start - 1, l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));

        /// <summary>The value of key in section, or null.</summary>
        internal static string ReadValue(string section, string key)
        {
            var lines = Lines();
            int i = KeyLine(lines, Find(lines, section), key);
            return i < 0 ? null : lines[i].Substring(lines[i].IndexOf('=') + 1);
        }

        internal static void WriteValue(string section, string key, string value)
        {
            lock (FileName)
            {
                var lines = Lines();
                var s = Find(lines, section);
                if (s.Start < 0)
                {
                    lines.Add("[" + section + "]");
                    s = (lines.Count - 1, lines.Count);
                }
                int i = KeyLine(lines, s, key);
                if (i >= 0) lines[i] = key + "=" + value;
                else lines.Insert(s.End, key + "=" + value);
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                File.WriteAllLines(FileName, lines);
            }
        }
    }
}
