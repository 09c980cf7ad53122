/*
 * Update support. An update moves the running executable aside under the name OldExecutablePath
 * before the new one takes its place; CleanupOldExecutable removes that file at the next start.
 */
using System;
using System.IO;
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
    }
}
