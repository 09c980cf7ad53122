namespace zenrelin.s7netplus
{
    /// <summary>
    /// Memory areas with explicit codes: Input at 129 makes Output 130, Memory 131, DataBlock 132.
    /// </summary>
    public enum DataType
    {
        Input = 129,
        Output,
        Memory,
        DataBlock,
        Timer = 29,
        Counter = 28
    }
}
