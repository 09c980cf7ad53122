/*
 * Builds the version and window-title texts from the first meaningful line of posdll.fst, reading
 * the file again on every access.
 */
using System;
using System.IO;
using System.Reflection;

namespace zenrelin.SiemensSearcher
{
    /// <summary>
    /// 版本号统一来源：posdll.fst（项目文件目录下的首选版本清单）。
    /// 复制到任何电脑运行时，都从 exe 所在目录读取，无需改程序即可修改版本。
    /// 读取失败时回退 1.1.0.0。
    /// </summary>
    internal static class AppInfo
    {
        private const string Fallback = "1.1.0.0";

        public static string VersionNumber
        {
            get
            {
                try
                {
                    // The base directory is tried first, then the folder of the executing
                    // assembly.
                    string[] paths = new string[]
                    {
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posdll.fst"),
                        Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "posdll.fst")
                    };
                    foreach (var p in paths)
                    {
                        if (!File.Exists(p)) continue;
                        foreach (var line in File.ReadAllLines(p))
                        {
                            string t = line.Trim();
                            if (string.IsNullOrEmpty(t) || t.StartsWith("#")) continue;
                            return t;
                        }
                    }
                }
                catch { }
                return Fallback;
            }
        }

        public static string VersionText { get { return "V" + VersionNumber; } }
        /// <summary>窗口标题：PELVEVIK VX.X.X.X。</summary>
        public static string WindowTitle { get { return "PELVEVIK " + VersionText; } }
        /// <summary>
        /// Environment.Version reports the common language runtime version, not the framework
        /// release number.
        /// </summary>
        public static string FrameworkText { get { return ".NET Framework " + Environment.Version.ToString(); } }
    }
}
