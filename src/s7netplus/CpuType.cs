namespace zenrelin.s7netplus
{
    /// <summary>
    /// Controller models; values run 0 to 2, then jump in tens from 10 to 40.
    /// </summary>
    public enum CpuType
    {
        S7200,
        Logo0BA8,
        S7200Smart,
        S7300 = 10,
        S7400 = 20,
        S71200 = 30,
        S71500 = 40
    }
}
