namespace zenrelin.s7netplus.Protocol
{
    /// <summary>
    /// Read and write result codes held in one byte; a value not listed here, such as 2 or 4, can
    /// still be cast to this type.
    /// </summary>
    internal enum ReadWriteErrorCode : byte
    {
        Reserved = 0,
        HardwareFault = 1,
        AccessingObjectNotAllowed = 3,
        AddressOutOfRange = 5,
        DataTypeNotSupported = 6,
        DataTypeInconsistent = 7,
        ObjectDoesNotExist = 10,
        /// <summary>
        /// 255, the top of the byte range.
        /// </summary>
        Success = byte.MaxValue
    }
}
