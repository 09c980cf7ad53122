namespace zenrelin.s7netplus
{
    /// <summary>
    /// Error codes in groups: 0 to 3 implicit, then 10 and 11, then 20, 30 and 50.
    /// </summary>
    public enum ErrorCode
    {
        NoError,
        WrongCPU_Type,
        ConnectionError,
        IPAddressNotAvailable,
        WrongVarFormat = 10,
        WrongNumberReceivedBytes,
        SendData = 20,
        ReadData = 30,
        WriteData = 50
    }
}
