/*
 * Holds one update check's outcome; HasDownload is true only when a non-empty download URL is set.
 */
namespace zenrelin.SiemensSearcher
{
    sealed class UpdateResult
    {
        public UpdateStatus Status { get; set; }
        public string OnlineVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Error { get; set; }
        public bool HasDownload { get { return !string.IsNullOrEmpty(DownloadUrl); } }
    }
}
