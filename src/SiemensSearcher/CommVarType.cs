/*
 * Names variable kinds for reading controller memory, numbered from zero in declaration order.
 */
namespace zenrelin.SiemensSearcher
{
    public enum CommVarType
    {
        Bool,
        Byte,
        SInt,
        Word,
        Int,
        DWord,
        DInt,
        Real,
        LReal,
        Bcd16,
        Bcd32,
        SByte,
        Short,
        UShort,
        UInt,
        Float,
        Long,
        ULong,
        Double,
        String,
        NumericArray,
        StringArray,
        Bcd64
    }
}
