/*
 * Refresh modes numbered zero to three; UpdateOnly is zero, so it is the default.
 */
namespace zenrelin.SiemensSearcher
{
    public enum RefreshMode
    {
        UpdateOnly,
        KeepMatched,
        KeepChanged,
        KeepUnchanged
    }
}
