using System;

namespace AlgoApi
{
    // Some Local Enumerators used for programming the FPGA
    public enum ClockFrequency
    {
        /// <summary>
        /// The enum value is the index into the clock divisor table; its order has to match the
        /// hardware.
        /// </summary>
        Off = 0,     // 0
        Khz48,
        Mhz1,
        Mhz2,
        Mhz4,       // 4
        Mhz6,
        Mhz8,
        Mhz12,
        Mhz25,      // 8
        Mhz50,
    };
    /// <summary>
    /// Determine the SPI bus width used with the SPI command
    /// </summary>
    public enum DataBusWidth
    {
        /// <summary>
        /// Values equal the line count, so they can be written straight into the width register
        /// fields.
        /// </summary>
        Bit1 = 1,
        Bit2 = 2,
        Bit4 = 4,
        Bit8 = 8
    };
    public enum DataXferMode
    {
        Sdr,
        Ddr,
    };
    /// <summary>
    /// Select how the socket CRC engine is used
    /// </summary>
    public enum DutCrcMode
    {
        /// <summary>
        /// These numbers are the API values, not register bits; SetCrcLoadValue maps each to its
        /// own three-bit code.
        /// </summary>
        DisableSocketCrcEngine = 0,
        CrcOnRead = 1,
        CrcOnWrite = 2,
        CrcOnReadBufferMode = 3,
        CrcOnWriteBufferMode = 4,
    };
    /// <summary>
    /// I/O voltage of the part; SetSupplyNominal, SetSupplyHigh and SetSupplyLow pick their levels
    /// from it.
    /// </summary>
    public enum VoltageLevel
    {
        V1_8,
        V2_5,
        V3_3,
    };
    public enum SpiCommandList
    {
        PageProgramming = 0x02,
        DualOutputFastRead = 0x3B,
        WriteSecurityRegister = 0x42,
        ReadSecurityRegister = 0x48,
    };
    public enum BusWidths
    {
        SingleBit = 1,
        DualBit = 2,
    };
    public enum AddressWidths
    {
        ThreeByte = 3,
    };
    public interface IAlgoApi
    {
        /// <summary>
        /// Abort any SPI bus activity and reset the FPGA registers to their
        /// default values
        /// </summary>
        void ResetCommandInterface();

        /// <summary>
        /// Wait for the State Machine to become not busy, usually indicating that
        /// Wren was cleared or a read was completed
        /// </summary>
        /// <param name="initTimeoutMs"></param>
        /// <param name="statusValue"></param>
        /// <returns></returns>
        bool WaitForSmNotBusyStatus(uint initTimeoutMs, out uint statusValue);

        /// <summary>
        /// Toggle the SPI Reset pin, the Reset pin is to talk to an external mux
        /// if required
        /// </summary>
        /// <param name="value"></param>
        void ResetPin(bool value);

        /// <summary>
        /// Sets the select line of chip select 1 (EX1) or 2 (EX2) to the given state.
        /// </summary>
        void ChipSelectPin(bool value, int chipSelectNumber);

        void ScopeSignalPin(bool value);

        /// <summary>
        /// Set the SPI bus clock speed, you should make faster clock speeds are
        /// not out of bounds for the Flash device you are talking to.
        /// Flash devices can have different bus specifications for different commands
        /// </summary>
        ClockFrequency ClockSpeed { get; set; }

        /// <summary>
        /// Set the Bus width to be used for command transactions. The Enum makes sure
        /// you only use values 1, 2 ,4 or 8
        /// </summary>
        DataBusWidth DataWidth { get; set; }

        DataXferMode DataMode { get; set; }

        /// <summary>
        /// Write multiple byte Data into the Flash register - no wrap mode values.
        /// The command will use Wren and check status after the command has been completed.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="value"></param>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint byteCount = 1);

        /// <summary>
        /// Write multiple wrap mode values into flash register.
        /// The command will use Wren and check status after the command has been completed.
        /// Wrap mode values are the only suppoorted commands for Flash registers that require 
        /// multiple bytes, however only a single byte is valid. This is the same as WriteRegister
        /// but with a second value.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        spiApiResponse WriteRegister(SQspiCommandParameters command, uint value1, uint value2, uint byteCount);

        /// <summary>
        /// Call the Erase command of the FPGA, the Flash device will be erased one numberOfPages at a time.
        /// Altera flash devices must be erased one page at a time.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address);

        /// <summary>
        /// Start a QSPI transaction on the bus, the pages of data to be written
        /// must have already been downloaded into the FPGA.
        /// While the device is writing all page data the software should continue to
        /// call the GetFpgaData() method. Once EndWriteData() has also returned a 
        /// successful result the device data write is complete.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <param name="sliceoffset"></param>
        /// <returns></returns>
        spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfPages, long pageLength,
            long sliceoffset);

        /// <summary>
        /// Start a QSPI transaction on the bus, the pages of data to be written
        /// must have already been downloaded into the FPGA.
        /// This is designed to be a slow read action so that the next GetFpgaData
        /// does not have to wait for bus transfers.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="memoryOffSet"></param>
        /// <param name="numberOfSlices"></param>
        /// <param name="pageSize"></param>
        /// <param name="data"></param>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        spiApiResponse ReadData(SQspiCommandParameters command, uint memoryOffSet, uint numberOfSlices, uint pageSize, byte[] data,
            uint timeoutMs);

        /// <summary>
        /// Send a custom command to the Flash device. The command will be restricted
        /// by the bus width parameters for command, address and data segments.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataLength"></param>
        /// <param name="timeout"></param>
        /// <param name="delay"></param>
        /// <returns></returns>
        apiResponseDetails ReadSpecialData(byte command, uint dataLength, uint timeout, int delay = 0);
        /// <summary>
        ///    This is the lowest level API method that allows full programming of a qSPI instruction.
        ///    It takes a QspiSpecial arguments so that it can be called by an AlgoCommand
        ///    
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataLength"></param>
        /// <param name="timeout"></param>
        /// <param name="delay"></param>
        /// <returns></returns>
        apiResponseDetails ReadSpecialData(SQspiCommandParameters command, uint dataLength, uint timeout, int delay = 0);

        /// <summary>
        /// Read special memory , this is architechtually similar to the above funtionBUT it adds a multiplexer for 8 bit width support
        /// and it also enables controls (chip_select_1, wren2), for the regular read above this is disabled.
        /// This is used for special memory ior 8 bit memory registers.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataLength"></param>
        /// <param name="timeout"></param>
        /// <param name="delay"></param>
        /// <returns></returns>
        apiResponseDetails ReadSpecialMemory(byte[] command, uint dataLength, uint timeout, int delay, uint width = 1);

        /// <summary>
        ///     Write special memory , this is to write addtitional special memory.  '
        ///     This is based on the Read Special memory command.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <param name="delay"></param>
        /// <returns></returns>
        spiApiResponse WriteSpecialMemory(byte[] command, byte[] data, uint timeout, int delay);

        /// <summary>
        /// Verify Data currently in the Flash against the data that
        /// has been downloaded into the FPGA registers.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <param name="sliceSizeByte"></param>
        /// <param name="sliceoffset"></param>
        /// <returns></returns>
        spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte,
            long sliceoffset);

        /// <summary>
        /// Wait until the last command has finished. Test all bits of the status register
        /// as configured by the last command. Returns a success or failure.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        spiApiResponse EndVerifyData(uint timeout = 9000);

        /// <summary>
        /// Set a config pin
        /// </summary>
        /// <param name="pinName"></param>
        /// <param name="pinValue"></param>
        void SetPin(string pinName, bool pinValue);

        /// <summary>
        /// Read a config pin
        /// </summary>
        /// <param name="pinName"></param>
        /// <returns></returns>
        bool ReadPin(string pinName);

        /// <summary>
        /// Force Chip Select#2 on, this must be done to read devices with 8 segments
        /// </summary>
        /// <param name="value"></param>
        void EnableChipSelect2(bool value);

        /// <summary>
        /// Force addressing in status check command
        /// </summary>
        /// <param name="value"></param>
        void EnableAddressingInStatusCheck(bool value);

        /// <summary>
        /// Enable inverted Clock on EX8
        /// </summary>
        /// <param name="value"></param>
        void EnableInvertedClockOnEx8(bool value);

        /// <summary>
        /// Set WREN2 for Micron devices
        /// wren2Cnt : 0 = issue wren command once
        /// wren2Cnt : 1 = issue wren once, then read EX18 for ex17 value 0/1 times, active gives the wren command again
        /// wren2Cnt : 2 = issue wren command two times
        /// </summary>
        void EnableWren2(byte wren2Cnt = 0, byte wren20 = 0, byte wren21 = 0, byte wren22 = 0, byte wren23 = 0);

        /// <summary>
        /// Returns whether the command finished before the timeout; statusValue holds the last
        /// status read.
        /// </summary>
        bool SendCommand(out uint statusValue, byte command, uint address = 0, uint addressByteCount = 0, int delay = 0);

        bool SendCommandFlexWidth(out uint statusValue, byte command, uint address = 0, uint addressByteCount = 0,
            DataBusWidth busWidth = DataBusWidth.Bit4, int delay = 0);

        string CreateStringFromBuffer(string startText, byte[] buffer);

        /// <summary>
        /// Byte-swaps a 32-bit value, e.g. 0x11223344 becomes 0x44332211.
        /// </summary>
        uint ReverseEndian(uint val);

        ushort ReverseWordEndian(ushort val);

        void VccPowerUp(float vccVoltage);
        void VioPowerUp(float vioVoltage);
        void VccPowerDown();
        void VioPowerDown();
        void SetOcLevel(int mAVccLimit, int mAVioLimit);
    }
}
