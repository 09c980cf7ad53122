namespace zenrelin.s7netplus.Types
{
    /// <summary>
    /// String kinds whose explicit values 9 and 10 match VarType's S7String and S7WString.
    /// </summary>
    public enum S7StringType
    {
        S7String = 9,
        S7WString = 10
    }
}
