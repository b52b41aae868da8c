using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json.Linq;


namespace SelsaRen
{
    /// <summary>
    /// Settings, logging and JSON checks shared by the tasks.
    /// </summary>
    internal static class modShare
    {
        /// <summary>
        /// The log folder beside the exe, made when first used.
        /// </summary>
        public static readonly string logPath = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log")).FullName;

        /// <summary>
        /// Reads and writes setting.ini beside the exe: "[SECTION]" lines and "KEY=VALUE" lines.
        /// </summary>
        public static class settingIni
        {
            private static readonly string iniFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting.ini");

            /// <summary>
            /// The value of key in section, or defaultValue when the key or the file is missing.
            /// </summary>
            public static string ReadIni(string section, string key, string defaultValue)
            {
                string current = "";
                foreach (string line in readLines())
                {
                    string l = line.Trim();
                    if (l.StartsWith("[") && l.EndsWith("]"))
                    {
                        current = l.Substring(1, l.Length - 2).Trim();
                    } else if (current.Equals(section, StringComparison.OrdinalIgnoreCase) && isKey(l, key))
                    {
                        return l.Substring(l.IndexOf('=') + 1).Trim();
                    }
                }
                return defaultValue;
            }

            /// <summary>
            /// Sets key in section to value, adding the key or the section when missing and
            /// keeping every other line of the file.
            /// </summary>
            public static void WriteIni(string section, string key, string value)
            {
                List<string> lines = readLines();
                string current = "";
                int insertAt = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    string l = lines[i].Trim();
                    if (l.StartsWith("[") && l.EndsWith("]"))
                    {
                        current = l.Substring(1, l.Length - 2).Trim();
                        if (current.Equals(section, StringComparison.OrdinalIgnoreCase)) insertAt = i + 1;
                    } else if (l != "" && current.Equals(section, StringComparison.OrdinalIgnoreCase))
                    {
                        if (isKey(l, key))
                        {
                            lines[i] = key + "=" + value;
                            File.WriteAllLines(iniFile, lines);
                            return;
                        }
                        insertAt = i + 1;
                    }
                }

                if (insertAt < 0)
                {
                    lines.Add("[" + section + "]");
                    insertAt = lines.Count;
                }
                lines.Insert(insertAt, key + "=" + value);
                File.WriteAllLines(iniFile, lines);
            }

            private static List<string> readLines()
            {
                return File.Exists(iniFile) ? new List<string>(File.ReadAllLines(iniFile)) : new List<string>();
            }

            private static bool isKey(string line, string key)
            {
                int eq = line.IndexOf('=');
                return eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Appends one time-stamped line to the log file.
        /// </summary>
        public static void writeLog(string file, string text)
        {
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }

        /// <summary>
        /// False for empty text or text that is not JSON, such as the empty reply of a failed call.
        /// </summary>
        public static bool isValidJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                JToken.Parse(text);
                return true;
            } catch (Exception)
            {
                return false;
            }
        }
    }
}
