/*
 * Drives an FPGA engine, through its registers, that runs SPI flash erase, write, verify, read,
 * blank-check and CRC operations for one DUT, and adds seven registers (indices 24 to 30) to those
 * of AlgoFpgaApi. Each operation resets the command interface and programs the command, address,
 * size and control registers. It writes the instruction to the command register last, which starts
 * the hardware. EraseDevice, BeginWriteData and BeginVerifyData return as soon as they start,
 * while WriteCmdFifoData, ReadDataFifo and BlankCheckDevice wait through EndVerifyData.
 * BeginWriteData, BeginVerifyData and BlankCheckDevice also store their start address in the
 * shared _currentDevAddress.
 */
using DataIO.Viper.DriverInterface.Driver;
using System;

namespace AlgoApi
{
    public class AlgoFpgaApiv04 : AlgoFpgaApi, IAlgoFpgaV04
    {
        //**************************************************************************************
        // Direct register access
        //**************************************************************************************
        protected readonly IRegister _writeFifo;
        /// <summary>
        /// The seven registers are looked up once, in the constructor, and never reassigned.
        /// _writeFifo and _readFifo move 32-bit words through the FPGA FIFO, and _fifoTranferSize
        /// holds the byte total for ReadDataFifo. _crcLoadValueReg takes the CRC seed and
        /// _crcResultReg is read by GetCrcResultRegisterValue. Every page operation writes
        /// _pageSizeIncrement.
        /// </summary>
        protected readonly IRegister _readFifo;
        protected readonly IRegister _fifoTranferSize;
        protected readonly IRegister _fifoStatus;
        protected readonly IRegister _crcLoadValueReg;
        protected readonly IRegister _crcResultReg;
        protected readonly IRegister _pageSizeIncrement;
        //**************************************************************************************

        public AlgoFpgaApiv04(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data) : base(dutHardware, control, dut, data)
        {
            // The base constructor runs first and sets up the inherited registers; the extra
            // registers are then fetched here by fixed index, matching the Reg(27) and Reg(30)
            // labels printed by DumpFpgaRegister.
            Console.WriteLine(" --> Init AlgoFpgaApiv04 <--- ");
            _writeFifo = dutHardware.GetRegister(24);
            _readFifo = dutHardware.GetRegister(25);
            _fifoTranferSize = dutHardware.GetRegister(26);
            _fifoStatus = dutHardware.GetRegister(27);
            _crcLoadValueReg = dutHardware.GetRegister(28);
            _crcResultReg = dutHardware.GetRegister(29);
            _pageSizeIncrement = dutHardware.GetRegister(30);
        }

        /// <summary>
        /// Starts an erase of numberOfPages pages of pageLength bytes beginning at address and
        /// passes pageSizeInc to register 30. It does not wait, so completion has to be checked
        /// separately, as the waiting methods below do with EndVerifyData.
        /// </summary>
        public spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address, uint pageSizeInc)
        {

            // Fail is set only by the length check. The register writes below never change the
            // response, so a success here means the erase was started, not that it finished.
            var response = new spiApiResponse() { Fail = false };

            // page length must be modulo 4 bytes
            if ((pageLength % 4) != 0)
            {
                // A length such as 258 gives 258 % 4 = 2 and is rejected before any register is
                // touched, so the hardware keeps its previous setup.
                response.Fail = true;
                response.ResponseString = String.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return response;
            }

            // Resetting first keeps settings from the previous operation out of this one; the
            // registers this erase needs are then written again below.
            ResetCommandInterface();

            // Set command
            _status_cmd.Write(command.StatusCheckCmd);
            // The status-check command and the write-enable command are loaded before the
            // expected, finished and error masks; all five come straight from the command
            // parameters.
            _wren_cmd_reg.Write(command.WriteEnableCmd);

            // Set status parameters
            _status_expected.Write(command.StatusCheckExp);
            _status_finished_mask.Write(command.StatusCheckMask);
            _status_error_mask.Write(command.StatusCheckError);

            // Dummy goes in bits 16-19, CmdBusWidth in bits 8-11 and DataBusWidth in bits 0-3,
            // each cut to 4 bits by its mask. For example, Dummy 8, CmdBusWidth 1 and DataBusWidth
            // 4 give 0x00080104, while Dummy 20 (0x14) would keep only 4.
            uint cmdRegisterValues;

            // Set data dummy, values
            cmdRegisterValues = (0x000F0000 & (command.Dummy << 16));
            cmdRegisterValues |= (0x00000F00 & (command.CmdBusWidth << 8));
            cmdRegisterValues |= (0x0000000F & (command.DataBusWidth));
            _dummyCntDataWidth.Write(cmdRegisterValues);

            // Set address byte count, and widths, mode byte count
            cmdRegisterValues = command.AddressByteCount;
            // AddressByteCount goes unmasked in the low bits, AddrBusWidth in bits 8-11 and again
            // in bits 24-27, and ModeByteCount in bits 16-19. For example, 3 address bytes, width
            // 1 and one mode byte give 0x01010103.
            cmdRegisterValues |= (0x00000F00 & (command.AddrBusWidth << 8));
            cmdRegisterValues |= (0x000F0000 & (command.ModeByteCount << 16));
            cmdRegisterValues |= (0x0F000000 & (command.AddrBusWidth << 24));
            _addrAndMode_WidthAndCntReg.Write(cmdRegisterValues);

            // Set mode value
            _mode_reg.Write(command.ModeValue);

            // Set address
            _address_in_reg.Write(address);

            // Set page count and size
            _spi_page_count.Write(numberOfPages);
            _spi_page_size.Write(pageLength);

            // Set Page Size increment
            _pageSizeIncrement.Write(pageSizeInc);

            // Set read byte count to 0 (because this is an erase - no data)
            _spi_read_bytes.Write(0);

            // Set program control
            _control_reg.WriteBitMask(0, 6, 1);
            // With bit 6 cleared above, bits 0 and 1 are set and the 2-bit field at bit 4 gets 3.
            // BeginWriteData writes the same bits except that this field is 0.
            _control_reg.WriteBitMask(1, 0, 1);
            _control_reg.WriteBitMask(1, 1, 1);
            _control_reg.WriteBitMask(3, 4, 2);

            // Start Operation
            _cmd_reg.Write(command.Instruction);

            // The response is returned while the erase may still be running on the device.
            return response;
        }

        /// <summary>
        /// Starts a page program of numberOfPages pages. The start address is pageLength *
        /// sliceOffset (pageLength 256 and sliceOffset 4 give 1024) and the byte total is
        /// pageLength * numberOfPages; both are cast to 32 bits before they reach the registers.
        /// </summary>
        public spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceOffset, long pageSizeInc)
        {
            var response = new spiApiResponse() { Fail = false };

            // _currentDevAddress keeps the full long product while the register below gets the
            // uint cast. It is set before the length check, so it changes even when the call is
            // rejected.
            _currentDevAddress = pageLength * sliceOffset;

            // adress is offset
            uint memoryOffsetAddress = (uint)(pageLength * sliceOffset);

            // Total size in bytes
            uint totalByteCount = (uint)(pageLength * numberOfPages);

            // page length must be modulo 4 bytes
            if ((pageLength % 4) != 0)
            {
                response.Fail = true;
                response.ResponseString = String.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return response;
            }


            ResetCommandInterface();

            // Set command
            _status_cmd.Write(command.StatusCheckCmd);
            _wren_cmd_reg.Write(command.WriteEnableCmd);

            // Set status parameters
            _status_expected.Write(command.StatusCheckExp);
            _status_finished_mask.Write(command.StatusCheckMask);
            _status_error_mask.Write(command.StatusCheckError);

            uint cmdRegisterValues;

            // Set data dummy, values
            cmdRegisterValues = (0x000F0000 & (command.Dummy << 16));
            cmdRegisterValues |= (0x00000F00 & (command.CmdBusWidth << 8));
            cmdRegisterValues |= (0x0000000F & (command.DataBusWidth));
            _dummyCntDataWidth.Write(cmdRegisterValues);

            // Set address byte count, and widths, mode byte count
            cmdRegisterValues = 0x01000000 | command.AddressByteCount;
            // Bit 24 is forced to 1 by the 0x01000000 literal rather than taken from AddrBusWidth,
            // and the mode-count field in bits 16-19 is written as 0; _mode_reg is not written in
            // this method.
            cmdRegisterValues |= (0x00000F00 & (command.AddrBusWidth << 8));
            _addrAndMode_WidthAndCntReg.Write(cmdRegisterValues);

            // Set address
            _address_in_reg.Write(memoryOffsetAddress);

            // Set page count and size
            _spi_page_count.Write((uint)numberOfPages);
            _spi_page_size.Write((uint)pageLength);

            // Set byte count
            _spi_read_bytes.Write(totalByteCount);

            // Set Page Size increment
            _pageSizeIncrement.Write((uint)pageSizeInc);

            // Set Program control
            _control_reg.WriteBitMask(0, 6, 1);
            // Bit 6 cleared, bits 0 and 1 set, and the field at bit 4 set to 0 (EraseDevice sets 3
            // there).
            _control_reg.WriteBitMask(1, 0, 1);
            _control_reg.WriteBitMask(1, 1, 1);
            _control_reg.WriteBitMask(0, 4, 2);

            // Start Operation
            _cmd_reg.Write(command.Instruction);

            return response;
        }

        /// <summary>
        /// Starts a compare of flash content against data held by the FPGA. Unlike BeginWriteData,
        /// the start address is sliceSizeByte * sliceOffset (65536 and 2 give 131072), and
        /// pageLength only sets the page size and the byte total. No status-check or write-enable
        /// registers are written here.
        /// </summary>
        public spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceOffset, long pageSizeInc)
        {
            var response = new spiApiResponse() { Fail = false };

            _currentDevAddress = sliceSizeByte * sliceOffset;

            // adress is offset
            uint memoryOffsetAddress = (uint)(sliceSizeByte * sliceOffset);
            // Total size in bytes
            uint totalByteCount = (uint)(pageLength * numberOfPages);

            // page length must be modulo 4 bytes
            if ((pageLength % 4) != 0)
            {
                response.Fail = true;
                response.ResponseString = String.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return response;
            }

            ResetCommandInterface();

            // Set data dummy, values
            uint cmdRegisterValues = (0xFFFF0000 & (command.Dummy << 16));
            cmdRegisterValues |= (0x00000F00 & (command.CmdBusWidth << 8));
            cmdRegisterValues |= (0x0000000F & (command.DataBusWidth));
            _dummyCntDataWidth.Write(cmdRegisterValues);

            // Set address byte count, and widths, mode byte count
            cmdRegisterValues = command.AddressByteCount;
            cmdRegisterValues |= (0x00000F00 & (command.AddrBusWidth << 8));
            cmdRegisterValues |= (0x000F0000 & (command.ModeByteCount << 16));
            cmdRegisterValues |= (0x0F000000 & (command.AddrBusWidth << 24));
            _addrAndMode_WidthAndCntReg.Write(cmdRegisterValues);

            // Set mode value
            _mode_reg.Write(command.ModeValue);

            // Set address
            _address_in_reg.Write(memoryOffsetAddress);

            // Set page count and size
            _spi_page_count.Write((uint)numberOfPages);
            _spi_page_size.Write((uint)pageLength);

            // Set read byte count (number of byte to be read from SPI port (Used for VerifyData and Read)
            _spi_read_bytes.Write(totalByteCount);

            // Set Page Size increment
            _pageSizeIncrement.Write((uint)pageSizeInc);

            // Set Program control
            _control_reg.WriteBitMask(0, 0, 1);
            // Bit 0 is cleared and bit 6 set, the reverse of erase and write, and the field at bit
            // 4 is zeroed; bit 1 is left as it is.
            _control_reg.WriteBitMask(1, 6, 1);
            _control_reg.WriteBitMask(0, 4, 2);

            // Start Operation
            _cmd_reg.Write(command.Instruction);

            return response;
        }

        /// <summary>
        /// Reads numberOfSlices pages of pageSize bytes starting at memorySliceOffSet * pageSize
        /// (offset 3 with size 256 starts at byte 768). The bytes are then pulled into data through
        /// the DUT data channel with ReadFromDut, which runs after the start instruction is
        /// written.
        /// </summary>
        public spiApiResponse ReadData(SQspiCommandParameters command, uint memorySliceOffSet, uint numberOfSlices, uint pageSize, uint pageSizeInc, byte[] data, uint timeout)
        {
            var response = new spiApiResponse() { Fail = false };

            // page length must be modulo 4 bytes
            if ((pageSize % 4) != 0)
            {
                // Same 4-byte rule as the other operations, but with its own message text.
                response.Fail = true;
                response.ResponseString = "Error in expected modulo of page size";
                return response;
            }

            // Custom read command uses count as slice count
            uint count = numberOfSlices;

            ResetCommandInterface();

            // Set data dummy, values
            uint cmdRegData = (0xFFFF0000 & (command.Dummy << 16));
            cmdRegData |= (0x00000F00 & (command.CmdBusWidth << 8));
            cmdRegData |= (0x0000000F & (command.DataBusWidth));
            _dummyCntDataWidth.Write(cmdRegData);

            // Set address byte count, and widths, mode byte count
            cmdRegData = (0x0000000F & command.AddressByteCount);
            // AddressByteCount is masked to its low 4 bits here, whereas EraseDevice writes it
            // unmasked.
            cmdRegData |= (0x00000F00 & (command.AddrBusWidth << 8));
            cmdRegData |= (0x000F0000 & (command.ModeByteCount << 16));
            cmdRegData |= (0x0F000000 & (command.AddrBusWidth << 24));
            _addrAndMode_WidthAndCntReg.Write(cmdRegData);

            // Set mode value
            _mode_reg.Write(command.ModeValue);

            // Set timeout count
            _timeout.Write(9000000); // (maximum count)

            // Offset (number of pages to skip (index*pagesize))
            _address_in_reg.Write(memorySliceOffSet * pageSize);

            // Page size
            _spi_page_size.Write(pageSize);
            // Count
            _spi_page_count.Write(count);

            // Increment size
            _pageSizeIncrement.Write(pageSizeInc);

            // Set number of bytes to read for status check
            _spi_read_bytes.Write(0);

            // Write Mode and SPI width
            _control_reg.WriteBitMask(0, 0, 2);
            // Bits 0-1 and the field at bit 4 are cleared before read-enable bit 24 is set;
            // ReadDataFifo uses bit 25 in place of bit 24.
            _control_reg.WriteBitMask(0, 4, 2);

            // Write Read Enble Bit
            _control_reg.WriteBitMask(1, 24, 1);

            // Dummy delay
            System.Threading.Thread.Sleep(_threadSleepcnt);

            // Write Start Bit
            _cmd_reg.Write(command.Instruction);

            // Read data 
            _dutData.ReadFromDut(_dut.Id, data);

            return response;
        }

        /// <summary>
        /// Sends one software-controlled SPI transfer whose payload goes through the write FIFO
        /// rather than page memory. The data is packed into 32-bit words and the transfer is set up
        /// as a single page of data.Length bytes at address. After the start, the method waits
        /// through EndVerifyData with 20000. Bits 30 and 25 are cleared again before the
        /// EndVerifyData response is returned.
        /// </summary>
        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool doWren = false, bool doCheck = false)
        {
            ResetCommandInterface();
            // Place data into FIFO
            uint tmp;
            // Each byte enters at bit 24 after the word shifts right by 8, so bytes 0x11, 0x22,
            // 0x33, 0x44 become 0x44332211. A short tail of 0x55, 0x66 becomes 0x66550000, its
            // bytes sitting at the top of the word, which the tail shifts in ReadDataFifo reverse.
            // Empty data pushes no words.
            for (uint ii = 0; ii < data.Length;)
            {
                tmp = 0;
                for (uint bb = 0; bb < 4; bb++)
                {
                    if (ii < data.Length)
                    {
                        tmp = tmp >> 8;
                        tmp += (uint)(data[ii++] << 24);
                    }
                }
                _writeFifo.Write(tmp);
            }
            // This is not using Auto WREN... and doesnt have softTriggerMode - because this is not a qSPI tx. it is a regular software controled SPI-Tx
            // Configure FPGA
            _wren_cmd_reg.Write(command.WriteEnableCmd);
            _status_cmd.Write(command.StatusCheckCmd);
            _status_expected.Write(command.StatusCheckExp);
            _status_finished_mask.Write(command.StatusCheckMask);
            _status_error_mask.Write(command.StatusCheckError);
            uint cmdRegisterValues;

            // Set data dummy, values
            cmdRegisterValues = (0xFFFF0000 & (command.Dummy << 16));
            cmdRegisterValues |= (0x00000F00 & (command.CmdBusWidth << 8));
            cmdRegisterValues |= (0x0000000F & (command.DataBusWidth));
            _dummyCntDataWidth.Write(cmdRegisterValues);

            // Set address byte count, and widths, mode byte count
            cmdRegisterValues = 0x01000000 | command.AddressByteCount;
            cmdRegisterValues |= (0x00000F00 & (command.CmdBusWidth << 8));
            _addrAndMode_WidthAndCntReg.Write(cmdRegisterValues);
            _address_in_reg.Write(address);
            // The page count is 1 and the page size is the exact byte count: 6 bytes gives page
            // size 6 although two words (8 bytes) went into the FIFO.
            _spi_page_count.Write(1);
            _spi_page_size.Write((uint)data.Length);

            // Configure BIT MASKS in Control
            _control_reg.WriteBitMask((uint)(doCheck ? 0 : 1), 30, 1);
            _control_reg.WriteBitMask(0, 6, 1);
            _control_reg.WriteBitMask(1, 0, 1);
            _control_reg.WriteBitMask((uint)(doWren ? 1 : 0), 1, 1);
            _control_reg.WriteBitMask(0, 4, 2);
            _control_reg.WriteBitMask(1, 25, 1);
            // START
            _cmd_reg.Write(command.Instruction);

            // Wait until status check is done
            spiApiResponse response = EndVerifyData(20000);

            // Restore Control Register Settings
            _control_reg.WriteBitMask(0, 30, 1);
            _control_reg.WriteBitMask(0, 25, 1);
            return response;
        }

        /// <summary>
        /// Reads numberOfPages * pageSize bytes from address through the read FIFO. It sets up and
        /// starts the transfer, waits through EndVerifyData with 8000, and empties the FIFO into a
        /// new array only on success. dataBytes is assigned either way; on failure it is a
        /// zero-filled array of the full length.
        /// </summary>
        public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint numberOfPages, uint pageSize, out byte[] dataBytes)
        {
            var response = new spiApiResponse() { Fail = false };
            // Two pages of 256 bytes give a 512-byte buffer; the same product goes to
            // _fifoTranferSize below.
            byte[] data = new byte[numberOfPages * pageSize];
            ResetCommandInterface();
            // Configure FPGA
            uint cmdRegisterValues;

            // Set data dummy, values
            cmdRegisterValues = (0xFFFF0000 & (command.Dummy << 16));
            cmdRegisterValues |= (0x00000F00 & (command.CmdBusWidth << 8));
            cmdRegisterValues |= (0x0000000F & (command.DataBusWidth));
            _dummyCntDataWidth.Write(cmdRegisterValues);

            // Set address byte count, and widths, mode byte count
            cmdRegisterValues = 0x01000000 | command.AddressByteCount;
            cmdRegisterValues |= (0x00000F00 & command.CmdBusWidth << 8);
            _addrAndMode_WidthAndCntReg.Write(cmdRegisterValues);

            // Set timeout count 
            _timeout.Write(8000000); // (maximum count)

            _address_in_reg.Write(address);
            _spi_page_size.Write(pageSize);
            _spi_page_count.Write(numberOfPages);
            _fifoTranferSize.Write(pageSize * numberOfPages);

            // Configure BIT MASKS in Control
            _control_reg.WriteBitMask(0, 0, 2);
            _control_reg.WriteBitMask(0, 4, 2);
            _control_reg.WriteBitMask(1, 25, 1);

            // Dummy delay
            System.Threading.Thread.Sleep(_threadSleepcnt);
            // START
            _cmd_reg.Write(command.Instruction);

            // Wait until status check is done
            response = EndVerifyData(8000);
            // On failure the FIFO is not read; the message prints _dut through its string
            // formatting.
            if (response.Fail)
            {
                Console.WriteLine("   DUT{0} - Failed FIFO READ - {1}", _dut, response.ResponseString);
            }
            else
            {
                // Get data from FIFO
                uint tmp;
                // Unpacks four bytes per word, lowest byte first, over every page requested.
                for (uint ii = 0; ii < data.Length;)
                {
                    tmp = _readFifo.Read();
                    // When fewer than four bytes remain, the word is shifted so the valid bytes,
                    // which sit in its top bytes, start at bit 0. With 2 left, 0xBBAA0000 becomes
                    // 0xBBAA, so data gets 0xAA and then 0xBB.
                    if ((data.Length - ii) == 1)
                        tmp = tmp >> 24;

                    if ((data.Length - ii) == 2)
                        tmp = tmp >> 16;

                    if ((data.Length - ii) == 3)
                        tmp = tmp >> 8;

                    // Byte bb is taken from bits 8*bb, and the ii < data.Length guard stops a tail
                    // word from writing past the array.
                    for (uint bb = 0; bb < 4; bb++)
                    {
                        if (ii < data.Length)
                        {
                            if (bb == 0) data[ii++] = (byte)(tmp & 0xFF);
                            if (bb == 1) data[ii++] = (byte)(tmp >> 8 & 0xFF);
                            if (bb == 2) data[ii++] = (byte)(tmp >> 16 & 0xFF);
                            if (bb == 3) data[ii++] = (byte)(tmp >> 24 & 0xFF);
                        }
                    }
                }
            }
            // Restore Control Register Settings
            _control_reg.WriteBitMask(0, 25, 1);
            dataBytes = data;
            return response;
        }

        /// <summary>
        /// Runs an erase check over numberOfPages pages of pageLength bytes from address and waits
        /// through EndVerifyData with 9000, returning its response unchanged. Besides the
        /// verify-style control bits it sets bits 31 and 14; afterwards it clears bit 31 only.
        /// </summary>
        public spiApiResponse BlankCheckDevice(SQspiCommandParameters command, long numberOfPages, long pageLength, long address)
        {
            var response = new spiApiResponse() { Fail = false };
            // Stored before the length check, so a rejected call still updates _currentDevAddress.
            _currentDevAddress = address;

            // adress is offset
            uint opStartAddress = (uint)(address);

            // page length must be modulo 4 bytes
            if ((pageLength % 4) != 0)
            {
                response.Fail = true;
                response.ResponseString = String.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
                return response;
            }

            ResetCommandInterface();

            uint cmdRegisterValues;

            // Set data dummy, values
            cmdRegisterValues = (0xFFFF0000 & (command.Dummy << 16));
            cmdRegisterValues |= (0x00000F00 & (command.CmdBusWidth << 8));
            cmdRegisterValues |= (0x0000000F & (command.DataBusWidth));
            _dummyCntDataWidth.Write(cmdRegisterValues);

            // Set address byte count, and widths, mode byte count
            cmdRegisterValues = 0x01000000 | command.AddressByteCount;
            cmdRegisterValues |= (0x00000F00 & (command.AddrBusWidth << 8));
            _addrAndMode_WidthAndCntReg.Write(cmdRegisterValues);

            // Set address
            _address_in_reg.Write(opStartAddress);

            // Set page count and size
            _spi_page_count.Write((uint)numberOfPages);
            _spi_page_size.Write((uint)pageLength);

            // Configure Control Register Bit Mask
            _control_reg.WriteBitMask(0, 0, 1);
            // With bit 0 cleared, bit 6 is set and the field at bit 4 zeroed, the same as
            // BeginVerifyData, before the two extra bits below are set.
            _control_reg.WriteBitMask(1, 6, 1);
            _control_reg.WriteBitMask(0, 4, 2);

            //Configure Erase Check operation
            _control_reg.WriteBitMask(1, 31, 1);
            _control_reg.WriteBitMask(1, 14, 1);

            // START
            _cmd_reg.Write(command.Instruction);

            // Wait until status check is done
            response = EndVerifyData(9000);

            // Restore Control Register Settings
            _control_reg.WriteBitMask(0, 31, 1);
            return response;
        }

        /// <summary>
        /// Writes the seed to register 28 and then pulses control bit 26 to 1 and back to 0, so the
        /// seed is in place before the pulse. It then sets the 3-bit mode field in bits 27-29 and
        /// returns the whole control register as read back.
        /// </summary>
        public uint SetCrcLoadValue(uint value, DutCrcMode mode)
        {
            _crcLoadValueReg.Write(value);
            _control_reg.WriteBitMask(1, 26, 1);
            _control_reg.WriteBitMask(0, 26, 1);

            // The codes are not the enum values: CrcOnRead (1) writes 0b010, CrcOnWrite (2) writes
            // 0b001, and the buffer modes add 0b100, so CrcOnReadBufferMode writes 0b110. A value
            // outside the five cases leaves bits 27-29 as they were.
            switch (mode)
            {
                case DutCrcMode.DisableSocketCrcEngine:
                    _control_reg.WriteBitMask(0b000, 27, 3);
                    break;
                case DutCrcMode.CrcOnRead:
                    _control_reg.WriteBitMask(0b010, 27, 3);
                    break;
                case DutCrcMode.CrcOnWrite:
                    _control_reg.WriteBitMask(0b001, 27, 3);
                    break;
                case DutCrcMode.CrcOnReadBufferMode:
                    _control_reg.WriteBitMask(0b110, 27, 3);
                    break;
                case DutCrcMode.CrcOnWriteBufferMode:
                    _control_reg.WriteBitMask(0b101, 27, 3);
                    break;
            }

            // A caller can decode the mode as (value >> 27) & 7, which gives 1 after CrcOnWrite.
            return _control_reg.Read();
        }

        /// <summary>
        /// The unsigned register value is widened to long, so the result is never negative.
        /// </summary>
        public long GetCrcResultRegisterValue()
        {
            return _crcResultReg.Read();
        }

        // This is very useful functiont to debug when tweeking with registers.
        private void DumpFpgaRegister(string operation)
        {
            // Reads each listed register and prints it as eight hex digits; registers 24-26, 28
            // and 29 are not printed, so neither FIFO is read.
            Console.WriteLine(" Operation:  {0} ", operation);
            Console.WriteLine(" Reg(0): _cmd_reg - Value:{0:X8} ", _cmd_reg.Read());
            Console.WriteLine(" Reg(1): _address_in_reg - Value:{0:X8} ", _address_in_reg.Read());
            Console.WriteLine(" Reg(2): _addrAndMode_WidthAndCntReg - Value:{0:X8} ", _addrAndMode_WidthAndCntReg.Read());
            Console.WriteLine(" Reg(3): _mode_reg - Value:{0:X8} ", _mode_reg.Read());
            Console.WriteLine(" Reg(4): _clk_divisor - Value:{0:X8} ", _clk_divisor.Read());
            Console.WriteLine(" Reg(5): _control_reg - Value:{0:X8} ", _control_reg.Read());
            Console.WriteLine(" Reg(6): _dummyCntDataWidth - Value:{0:X8} ", _dummyCntDataWidth.Read());
            Console.WriteLine(" Reg(7): _spi_page_count - Value:{0:X8} ", _spi_page_count.Read());
            Console.WriteLine(" Reg(8): _spi_page_size - Value:{0:X8} ", _spi_page_size.Read());
            Console.WriteLine(" Reg(9): _status_cmd - Value:{0:X8} ", _status_cmd.Read());
            Console.WriteLine(" Reg(10):_wren_cmd_reg - Value:{0:X8} ", _wren_cmd_reg.Read());
            Console.WriteLine(" Reg(11): Wren2 / openReg - Value:{0:X8} ", _wren2_cmd_reg.Read());
            Console.WriteLine(" Reg(12):_verifyExpectedReg - Value:{0:X8} ", _verifyExpectedReg.Read());
            Console.WriteLine(" Reg(13):_verifyActualReg - Value:{0:X8} ", _verifyActualReg.Read());
            Console.WriteLine(" Reg(14):_verify_address - Value:{0:X8} ", _verify_address.Read());
            Console.WriteLine(" Reg(15):_verifyStatusReg - Value:{0:X8} ", _verifyStatusReg.Read());
            Console.WriteLine(" Reg(16):_manual_direction_reg - Value:{0:X8} ", _manual_direction_reg.Read());
            Console.WriteLine(" Reg(17):_manual_data_reg - Value:{0:X8} ", _manual_data_reg.Read());
            Console.WriteLine(" Reg(18):_status_expected - Value:{0:X8} ", _status_expected.Read());
            Console.WriteLine(" Reg(19):_status_finished_mask - Value:{0:X8} ", _status_finished_mask.Read());
            Console.WriteLine(" Reg(20):_status_error_mask - Value:{0:X8} ", _status_error_mask.Read());
            Console.WriteLine(" Reg(21):_spi_read_bytes ? - Value:{0:X8} ", _spi_read_bytes.Read());
            Console.WriteLine(" Reg(22):_timeout - Value:{0:X8} ", _timeout.Read());
            Console.WriteLine(" Reg(23):_data_read - Value:{0:X8} ", _data_read.Read());
            Console.WriteLine(" Reg(27):_fifoStatus - Value:{0:X8} ", _fifoStatus.Read());
            Console.WriteLine(" Reg(30):_pageIncrementSize - Value:{0:X8} ", _pageSizeIncrement.Read());
        }
    }
}
