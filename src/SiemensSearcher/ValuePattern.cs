/*
 * One byte pattern built by ValueCodec from the value to find: the raw bytes or, for Real and
 * LReal, the number compared within Tolerance, plus the hints that the search and the result
 * columns use (alignment, S7 type letter, suggested string record and capacity).
 */
namespace zenrelin.SiemensSearcher
{
    public sealed class ValuePattern
    {
        public ValueEncoding Encoding { get; set; }
        public string Name { get; set; }
        /// <summary>Text shown for the pattern: the parsed value or a "[Word 大端] 01 2C" label.</summary>
        public string Character { get; set; }
        public byte[] RawBytes { get; set; }
        public int ByteLength { get; set; }
        public int AlignmentRequired { get; set; }
        /// <summary>S7 width letter: B, W or X.</summary>
        public string SuggestedS7Type { get; set; }
        public RecordType SuggestedRecord { get; set; }
        public int SuggestedStringCapacity { get; set; }
        public bool IsAmbiguousRecord { get; set; }
        public bool CapacityIsExplicit { get; set; }
        public long TargetInt { get; set; }
        /// <summary>The byte order a numeric pattern was built in; Decode reads its bytes the same way.</summary>
        public bool BigEndian { get; set; }
        public float TargetFloat { get; set; }
        public double TargetDouble { get; set; }
        public bool Approximation { get; set; }
        public double Tolerance { get; set; }
    }
}
