// Stand-ins for small platform helpers: ini reading (NovelHelper) and the logging of unhandled
// exceptions (Novel.CommonUtil.Helpers).
using System;
using System.IO;
using NovelLogManagement;

namespace NovelHelper
{
    public static class IniHelper
    {
        /// <summary>The value of key in [section] of the ini file, or def when either is missing.</summary>
        public static string Read(string section, string key, string def, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return def;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(filePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return def;
        }
    }
}

namespace Novel.CommonUtil.Helpers
{
    public static class ExceptionHelper
    {
        public static void Init()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                NovelLog.WriteLog(Log4NetLevel.Fatal, "ExceptionHelper", "UnhandledException", "{0}", e.ExceptionObject);
        }
    }
}
