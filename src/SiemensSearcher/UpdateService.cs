/*
 * Update support. An update moves the running executable aside under the name OldExecutablePath
 * before the new one takes its place; CleanupOldExecutable removes that file at the next start.
 * Check reads the update manifest whose address the appSetting UpdateManifestUrl gives: its first
 * meaningful line is the version, the next the package address (relative to the manifest).
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace zenrelin.SiemensSearcher
{
    internal static class UpdateService
    {
        /// <summary>Where an update leaves the executable it replaced: beside the exe, ending in .old.</summary>
        public static string OldExecutablePath { get { return Application.ExecutablePath + ".old"; } }

        public static void CleanupOldExecutable()
        {
            // A file still locked by the exiting old process is left for the next start.
            try
            {
                if (File.Exists(OldExecutablePath)) File.Delete(OldExecutablePath);
            }
            catch (Exception) { }
        }

        public static UpdateResult Check()
        {
            return Check(ConfigurationManager.AppSettings["UpdateManifestUrl"]);
        }

        /// <summary>Reads the manifest at address (a URL, or a path relative to the exe folder) and compares its version with AppInfo.VersionNumber.</summary>
        public static UpdateResult Check(string address)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(address)) return new UpdateResult { Status = UpdateStatus.Failed, Error = "未配置更新地址 UpdateManifestUrl" };
                Uri manifest = new Uri(new Uri(AppDomain.CurrentDomain.BaseDirectory), address.Trim());
                if (manifest.IsFile && !File.Exists(manifest.LocalPath)) return new UpdateResult { Status = UpdateStatus.NoPackage };
                string text;
                using (WebClient client = new WebClient()) text = client.DownloadString(manifest);
                string version = null, package = null;
                foreach (string line in text.Split('\n'))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (version == null) version = t;
                    else { package = t; break; }
                }
                if (version == null) return new UpdateResult { Status = UpdateStatus.NoPackage };
                UpdateResult result = new UpdateResult { OnlineVersion = version };
                result.Status = new Version(version) > new Version(AppInfo.VersionNumber) ? UpdateStatus.Newer : UpdateStatus.UpToDate;
                if (package != null) result.DownloadUrl = new Uri(manifest, package).AbsoluteUri;
                return result;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
            {
                return new UpdateResult { Status = UpdateStatus.NoPackage };
            }
            catch (Exception ex)
            {
                return new UpdateResult { Status = UpdateStatus.Failed, Error = SearchEngine.ShortMessage(ex) };
            }
        }

        /// <summary>Downloads the package, moves the running exe to OldExecutablePath and puts the package in its place.</summary>
        public static void Install(UpdateResult result)
        {
            byte[] package;
            using (WebClient client = new WebClient()) package = client.DownloadData(result.DownloadUrl);
            string exe = Application.ExecutablePath;
            if (File.Exists(OldExecutablePath)) File.Delete(OldExecutablePath);
            File.Move(exe, OldExecutablePath);
            File.WriteAllBytes(exe, package);
        }
    }
}
