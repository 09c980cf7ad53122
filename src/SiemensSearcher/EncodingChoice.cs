/*
 * One entry of the encoding drop-down: the encoding and the label shown for it.
 */
namespace zenrelin.SiemensSearcher
{
    public sealed class EncodingChoice
    {
        public ValueEncoding Code { get; set; }
        public string Label { get; set; }
    }
}
