/*
 * One place in controller memory where a pattern matched: where it lies, the bytes read there and
 * their decoded value, and the change tracking that Refresh and the result grid use.
 */
using System;
using zenrelin.s7netplus;

namespace zenrelin.SiemensSearcher
{
    public sealed class SearchHit
    {
        /// <summary>"DB" for data blocks, otherwise the SearchArea name (Input, Output, Merker).</summary>
        public string Area { get; set; }
        public int DbNumber { get; set; }
        public int Offset { get; set; }
        /// <summary>The bit for bit-mode patterns, otherwise -1.</summary>
        public int BitNumber { get; set; }
        public int ByteLength { get; set; }
        public ValuePattern Pattern { get; set; }
        public byte[] Actual { get; set; }
        public byte[] LastActual { get; set; }
        public string Display { get; set; }
        public string DecodedHex { get; set; }
        public bool MatchesPattern { get; set; }
        public int ChangesCount { get; set; }
        public string LastChangeTime { get; set; }

        public static SearchHit Create(AreaTarget area, int offset, int bit, ValuePattern p, byte[] actual, bool approx)
        {
            // Only byte-aligned X patterns test single bits (see ValueCodec.Matches); for the others
            // every bit tried at a place gives the same hit, so the bit is dropped.
            bool bitMode = p.SuggestedS7Type == "X" && p.AlignmentRequired == 1;
            SearchHit h = new SearchHit
            {
                Area = area.Type == SearchArea.DB ? "DB" : area.Type.ToString(),
                DbNumber = area.Type == SearchArea.DB ? area.DbNumber : 0,
                Offset = offset,
                BitNumber = bitMode ? bit : -1,
                ByteLength = actual.Length,
                Pattern = p,
                Actual = actual,
                MatchesPattern = true
            };
            h.Display = ValueCodec.Decode(p, actual, h.BitNumber);
            h.DecodedHex = AddressBook.ToHex(actual) + " → " + h.Display;
            return h;
        }

        public string FullAddress
        {
            get { return AddressBook.Format((DataType)ToAreaTarget().Type, DbNumber, Offset, ByteLength, BitNumber); }
        }

        /// <summary>Same place, same bit and same pattern make the same hit.</summary>
        public string SearchKey
        {
            get { return Area + DbNumber + "@" + Offset + "." + BitNumber + "|" + Pattern.Name + "|" + Pattern.Character; }
        }

        public AreaTarget ToAreaTarget()
        {
            return new AreaTarget { Type = (SearchArea)Enum.Parse(typeof(SearchArea), Area), DbNumber = DbNumber };
        }
    }
}
