namespace AlgoApi
{
    /// <summary>
    /// Everything the hardware needs for one SPI transaction: opcode, phase widths, byte counts and
    /// status-check settings.
    /// </summary>
    public struct SQspiCommandParameters
    {
        // This structure contains all values needed for the FPGA to configure all parameters for QSPI transactions
        //

        //**********
        // Debug data
        public string AlgoOpCommand;
        //**********

        //// Main Settings
        public uint Instruction; // Device Command to Sent
        /// <summary>
        /// Packed into bits 0-7 of the address register; should stay below 256.
        /// </summary>
        public uint AddressByteCount;
        public uint ModeByteCount;
        public uint ModeValue;
        /// <summary>
        /// Packed into a four-bit field in erase and write, so values above 15 are cut there.
        /// </summary>
        public uint Dummy;
        //
        public uint CmdBusWidth; // Transaction bus segment widths
        public uint AddrBusWidth;
        public uint DataBusWidth;
        //
        // STATUS CHECK Settings
        public uint StatusCheckCmd;                 // 1 byte
        public uint WriteEnableCmd;                 // 1 byte
        public uint StatusCheckMask;                // Full bit mask (4 bytes)
        public uint StatusCheckExp;                 // Expected Value when command is done
        /// <summary>
        /// Any set bit under this mask in the status value means failure.
        /// </summary>
        public uint StatusCheckError;               // Error bit Value mask (1 bit active enough), 4 bytes mask.
        //
        public SQspiCommandParameters(string command, uint instr,
            uint cmdBusWidth, uint addressBusWidth, uint dataBusWidth,
            uint addressByteCnt, uint mode, uint dummyClocks,
            uint statusCheckCmd, uint writeEnableCmd,
            uint statusCheckMask, uint statusCheckExp = 0, uint statusCheckError = uint.MaxValue)
        {
            AlgoOpCommand = command;        // debug

            Instruction = instr;            // Device Command to Sent

            CmdBusWidth = cmdBusWidth;      // Transaction bus segment widths
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;

            AddressByteCount = addressByteCnt;

            ModeValue = mode;
            // This form always sends no mode bytes; ModeValue is stored but only goes out if
            // ModeByteCount is nonzero.
            ModeByteCount = 0;

            Dummy = dummyClocks;

            StatusCheckCmd = statusCheckCmd;           // Set 1 Byte command for status check
            WriteEnableCmd = writeEnableCmd;           // Set write enable command

            StatusCheckMask = statusCheckMask;
            StatusCheckExp = statusCheckExp;
            StatusCheckError = statusCheckError;
        }
        /// <summary>
        /// Form without status checking: expected 0 and both masks all ones.
        /// </summary>
        public SQspiCommandParameters(string command, uint instr,
            uint cmdBusWidth, uint addressBusWidth, uint dataBusWidth,
            uint addressByteCnt, uint modeValue, uint modeByteCount, uint dummyClocks)
        {
            AlgoOpCommand = command;        // debug

            Instruction = instr;            // Device Command to Sent

            CmdBusWidth = cmdBusWidth;      // Transaction bus segment widths
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;

            AddressByteCount = addressByteCnt;

            ModeValue = modeValue;
            ModeByteCount = modeByteCount;

            Dummy = dummyClocks;

            StatusCheckCmd = 0x00000000;           // Set 1 Byte command for status check
            WriteEnableCmd = 0x00000000;           // Set write enable command

            StatusCheckExp = 0;
            // All-ones masks with an expected value of 0 treat the command as finished only when
            // the status reads 0.
            StatusCheckMask = uint.MaxValue;
            StatusCheckError = uint.MaxValue;
        }
        public SQspiCommandParameters(string command, uint instr,
                            uint cmdBusWidth, uint addressBusWidth, uint dataBusWidth,
                            uint addressByteCnt, uint mode, uint dummyClocks)
        {
            AlgoOpCommand = command;        // debug

            Instruction = instr;            // Device Command to Sent

            CmdBusWidth = cmdBusWidth;      // Transaction bus segment widths
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;

            AddressByteCount = addressByteCnt;

            ModeValue = mode;
            ModeByteCount = 0;

            Dummy = dummyClocks;

            StatusCheckCmd = 0x00000000;           // Set 1 Byte command for status check
            WriteEnableCmd = 0x00000000;           // Set write enable command

            StatusCheckExp = 0;
            StatusCheckMask = uint.MaxValue;
            StatusCheckError = uint.MaxValue;
        }
    }
}
