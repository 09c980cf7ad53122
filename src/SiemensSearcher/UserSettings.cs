/*
 * Holds the tool's remembered settings and stores them as XML in a settings.xml file under the
 * executable's folder. UserSettings and AreaRow are plain serializable classes whose constructors
 * supply the defaults. SettingsStore reads and writes them, falling back to defaults whenever the
 * file is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace zenrelin.SiemensSearcher
{
    /// <summary>
    /// Serialized by XmlSerializer under the root element Settings, so property names become the
    /// XML element names.
    /// </summary>
    [XmlRoot("Settings")]
    public sealed class UserSettings
    {
        public string Cpu { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public int Rack { get; set; }
        public int Slot { get; set; }
        public int Timeout { get; set; }
        public int MonitorInterval { get; set; }
        public string TargetValue { get; set; }
        public string Encoding { get; set; }
        public string RefreshMode { get; set; }
        public decimal Tolerance { get; set; }
        public List<AreaRow> Areas { get; set; }

        /// <summary>共用的要读写的地址。</summary>
        public string CommAddress { get; set; }
        /// <summary>共用的数据类型（BYTE/BOOL/REAL/SINT...）。</summary>
        public string CommType { get; set; }
        /// <summary>读取长度（仅当 CommType 为 STRING 或 WSTRING 时使用）。</summary>
        public int CommCount { get; set; }
        /// <summary>轮询间隔（毫秒），供共用地址区的读取/监控使用。</summary>
        public int CommInterval { get; set; }
        /// <summary>共用地址区的高字节在前（TIA 默认）勾选框状态。</summary>
        public bool CommBigEndian { get; set; }
        /// <summary>写入目标值：在「写入」按钮左侧文本框中输入；并自动记住上次输入。</summary>
        public string CommValue { get; set; }

        /// <summary>
        /// XmlSerializer calls this constructor before applying the file's elements, so any element
        /// absent from the file keeps the value set here.
        /// </summary>
        public UserSettings()
        {
            Cpu = "S71200";
            Ip = "192.168.0.1";
            Port = 102;
            Rack = 0;
            Slot = 1;
            Timeout = 3000;
            MonitorInterval = 500;
            TargetValue = "";
            Encoding = "UTF-8";
            RefreshMode = "MONITORING";
            Tolerance = -1m;
            Areas = new List<AreaRow>();
            // Defaults to three empty rows, each of kind DB.
            for (int i = 0; i < 3; i++) Areas.Add(new AreaRow());
            CommAddress = "";
            CommType = "BYTE";
            CommCount = 1;
            CommInterval = 500;
            CommBigEndian = true;
            CommValue = "";
        }
    }

    /// <summary>
    /// One search-area row; Db, Start and End are stored as text, are empty by default, and are not
    /// checked here.
    /// </summary>
    public sealed class AreaRow
    {
        public string Kind { get; set; }
        public string Db { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer.
        /// </summary>
        public AreaRow() : this("DB", "", "", "") { }
        public AreaRow(string kind, string db, string start, string end) { Kind = kind; Db = db; Start = start; End = end; }
    }

    public static class SettingsStore
    {
        private static string FilePath
        {
            get
            {
                // The path is based on the application base directory, not on the current working
                // directory.
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string dir = Path.Combine(root, "PLCSetting");
                // The folder is created on every access if it is missing, so Save also works on a
                // fresh copy.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, "settings.xml");
            }
        }

        public static UserSettings Load()
        {
            // Any failure while opening or deserializing yields defaults, so a damaged file resets
            // every setting.
            try
            {
                string file = FilePath;
                // A missing file yields defaults rather than an error.
                if (!File.Exists(file)) return new UserSettings();
                var xs = new XmlSerializer(typeof(UserSettings));
                using (var fs = File.OpenRead(file))
                {
                    var obj = xs.Deserialize(fs) as UserSettings;
                    // XmlSerializer appends the file's rows to the three default rows, so where the
                    // file holds rows, they replace the defaults.
                    if (obj != null && obj.Areas.Count > 3) obj.Areas.RemoveRange(0, 3);
                    return obj ?? new UserSettings();
                }
            }
            catch { return new UserSettings(); }
        }

        public static void Save(UserSettings s)
        {
            try
            {
                string file = FilePath;
                var xs = new XmlSerializer(typeof(UserSettings));
                // File.Create replaces the previous content; errors while saving are swallowed and
                // the caller is not told.
                using (var fs = File.Create(file))
                    xs.Serialize(fs, s);
            }
            catch { }
        }
    }
}
