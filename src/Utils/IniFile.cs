using System;
using System.Collections.Generic;
using System.IO;

namespace BatchCompressor.Utils
{
    /// <summary>
    /// Reads and writes the "[section]" and "key=value" lines of an INI file. A relative name lands
    /// in the working directory. Section and key names match without regard to case.
    /// </summary>
    public class IniFile
    {
        private String path;

        public IniFile(String iniPath)
        {
            path = iniPath;
        }

        /// <summary>
        /// Replaces the key's value inside its section, else adds the key after the section's last
        /// line, else adds the section at the end. The file is created when missing and every other
        /// line is kept.
        /// </summary>
        public void IniWriteValue(String section, String key, String value)
        {
            List<String> lines = File.Exists(path) ? new List<String>(File.ReadAllLines(path)) : new List<String>();
            int sectionEnd;
            int index = FindKey(lines, section, key, out sectionEnd);
            String entry = key + "=" + value;
            if (index != -1)
                lines[index] = entry;
            else if (sectionEnd != -1)
                lines.Insert(sectionEnd, entry);
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// A missing file, section or key reads as "", never as null.
        /// </summary>
        public String IniReadValue(String section, String key)
        {
            if (!File.Exists(path))
                return "";

            String[] lines = File.ReadAllLines(path);
            int sectionEnd;
            int index = FindKey(lines, section, key, out sectionEnd);
            if (index == -1)
                return "";
            return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Returns the index of the key's line inside the section, or -1. sectionEnd is the index
        /// after the section's last non-blank line, or -1 when there is no such section.
        /// </summary>
        private int FindKey(IList<String> lines, String section, String key, out int sectionEnd)
        {
            sectionEnd = -1;
            Boolean inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                String line = lines[i].Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && equals != -1 &&
                    String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
                if (inSection && line.Length != 0)
                    sectionEnd = i + 1;
            }
            return -1;
        }
    }
}
