/*
 * Record layouts suggested for text patterns; None is zero and stands for numeric patterns, which
 * suggest no string record.
 */
namespace zenrelin.SiemensSearcher
{
    public enum RecordType
    {
        None,
        String,
        WString,
        S7String,
        S7WString
    }
}
