namespace zenrelin.SiemensSearcher
{
    /// <summary>
    /// Encodings for turning raw bytes into a number, text or hex, numbered from zero.
    /// </summary>
    public enum ValueEncoding
    {
        /// <summary>
        /// Zero, so an unset encoding field defaults to Auto.
        /// </summary>
        Auto,
        Bool,
        Byte,
        Word,
        Int,
        DWord,
        DInt,
        Real,
        LReal,
        StringAscii,
        StringUtf8,
        StringGbk,
        StringUtf16Be,
        S7String,
        S7WString,
        Bcd16,
        Bcd32,
        HexBytes
    }
}
