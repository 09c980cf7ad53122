/*
 * Checks UpdateService.Check on a manifest reached by file path or URL. The results cover a
 * current version, a missing manifest, an unreachable server, and a newer version whose package
 * path is resolved against the manifest's folder.
 */
using System;
using System.IO;
using zenrelin.SiemensSearcher;
using Xunit;

namespace SiemensSearcher.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// CodeBase is a URI, so LocalPath gives the assembly's folder. The stub folder is five
        /// levels above it.
        /// </summary>
        private static readonly string StubFolder = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(UpdateTests).Assembly.CodeBase).LocalPath), "../../../../../stubs/UpdateServer/"));

        [Fact]
        public void CheckReadsTheManifestAndComparesVersions()
        {
            UpdateResult same = UpdateService.Check(Path.Combine(StubFolder, "manifest.txt"));
            Assert.Equal(UpdateStatus.UpToDate, same.Status);
            // The stub manifest lists the running version, so Check reports it as up to date.
            Assert.Equal(AppInfo.VersionNumber, same.OnlineVersion);

            Assert.Equal(UpdateStatus.NoPackage, UpdateService.Check(Path.Combine(StubFolder, "missing.txt")).Status);
            // Nothing answers on loopback port 9, so the check fails instead of reporting no
            // package.
            Assert.Equal(UpdateStatus.Failed, UpdateService.Check("http://127.0.0.1:9/manifest.txt").Status);

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string manifest = Path.Combine(folder, "manifest.txt");
            // The manifest holds a comment line, the version, then a package path relative to the
            // manifest.
            File.WriteAllText(manifest, "# next\n99.0.0.0\npkg/SiemensSearcher.exe\n");
            UpdateResult newer = UpdateService.Check(manifest);
            Assert.Equal(UpdateStatus.Newer, newer.Status);
            // The relative package path becomes an absolute file URI inside the manifest's folder.
            Assert.Equal(new Uri(Path.Combine(folder, "pkg", "SiemensSearcher.exe")).AbsoluteUri, newer.DownloadUrl);
            Directory.Delete(folder, true);
        }
    }
}
