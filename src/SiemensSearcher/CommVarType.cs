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
        Bcd32
    }
}
