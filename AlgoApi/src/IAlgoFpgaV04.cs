namespace AlgoApi
{
    /// <summary>
    /// The calls of the newer register layout (AlgoFpgaApiv04) that operations make: FIFO transfers,
    /// multi-page erase, write, verify and read with a page size increment, blank check and the socket
    /// CRC engine.
    /// </summary>
    public interface IAlgoFpgaV04 : IAlgoApi
    {
        spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address, uint pageSizeInc);

        spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceOffset, long pageSizeInc);

        spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceOffset, long pageSizeInc);

        spiApiResponse ReadData(SQspiCommandParameters command, uint memorySliceOffSet, uint numberOfSlices, uint pageSize, uint pageSizeInc, byte[] data, uint timeout);

        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool doWren = false, bool doCheck = false);

        spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint numberOfPages, uint pageSize, out byte[] dataBytes);

        spiApiResponse BlankCheckDevice(SQspiCommandParameters command, long numberOfPages, long pageLength, long address);

        uint SetCrcLoadValue(uint value, DutCrcMode mode);

        long GetCrcResultRegisterValue();

        void SetTargetData(long dataLength, byte[] data);
    }
}
