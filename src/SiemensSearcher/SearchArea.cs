/*
 * Memory areas a search can read; each carries the S7 area code of the matching DataType, so the
 * two convert by a plain cast.
 */
using zenrelin.s7netplus;

namespace zenrelin.SiemensSearcher
{
    public enum SearchArea
    {
        DB = DataType.DataBlock,
        Input = DataType.Input,
        Output = DataType.Output,
        Merker = DataType.Memory
    }
}
