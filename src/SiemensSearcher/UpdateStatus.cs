/*
 * Update states; Failed is zero, so an unset field reads as Failed.
 */
namespace zenrelin.SiemensSearcher
{
    internal enum UpdateStatus
    {
        Failed,
        NoPackage,
        UpToDate,
        Newer
    }
}
