namespace zenrelin.s7netplus
{
    /// <summary>
    /// Data kinds for variable access, numbered from zero, so Bit is 0 and DateTimeLong is 14.
    /// </summary>
    public enum VarType
    {
        Bit,
        Byte,
        Word,
        DWord,
        Int,
        DInt,
        Real,
        LReal,
        String,
        /// <summary>
        /// Implicitly 9, and S7WString 10, the same numbers S7StringType gives these kinds.
        /// </summary>
        S7String,
        S7WString,
        Timer,
        Counter,
        DateTime,
        DateTimeLong
    }
}
