/*
 * Drives a serial flash device through 24 hardware registers that the constructor binds by index
 * 0–23. Most operations follow the same pattern: fill the address, width, dummy-count, page and
 * status-polling registers, set mode bits in the control register, then write the instruction to
 * the command register last. Completion is found by polling the verify status register in
 * WaitForSmNotBusyStatus, and EndVerifyData builds on that. EraseDevice, BeginWriteData and
 * BeginVerifyData return without waiting, while the WriteRegister overloads wait by calling
 * EndVerifyData themselves. The chip-select, status-addressing and inverted-clock flags, the sleep
 * count and the current slice address are shared state: ResetCommandInterface folds the flags into
 * the control register, and EndVerifyData uses the slice address to report absolute byte
 * addresses.
 */
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace AlgoApi
{
  public class AlgoFpgaApi : IAlgoApi
  {
    /// <summary>
    /// Register index 0. Writing the instruction here is the last step of every transaction setup,
    /// and the manual-mode routines also clock each single byte out through this register.
    /// </summary>
    protected readonly IRegister _cmd_reg;
    protected readonly IRegister _address_in_reg;
    /// <summary>
    /// Packs the address byte count in the low bits and the address bus width in bits 8–11. The
    /// mode byte count goes in bits 16–19, and bits 24–27 hold either a fixed 1 or the address
    /// width, depending on the caller.
    /// </summary>
    protected readonly IRegister _addrAndMode_WidthAndCntReg;
    protected readonly IRegister _mode_reg;
    protected readonly IRegister _clk_divisor;
    protected readonly IRegister _control_reg;
    /// <summary>
    /// Holds the data bus width in bits 0–3, the command bus width in bits 8–11 and the dummy count
    /// from bit 16. Some callers mask the dummy count to 4 bits and others to 16 bits.
    /// </summary>
    protected readonly IRegister _dummyCntDataWidth;
    protected readonly IRegister _spi_page_count;
    protected readonly IRegister _spi_page_size;
    protected readonly IRegister _status_cmd;
    protected readonly IRegister _wren_cmd_reg;
    protected readonly IRegister _wren2_cmd_reg;
    protected readonly IRegister _verifyExpectedReg;
    protected readonly IRegister _verifyActualReg;
    protected readonly IRegister _verify_address;
    /// <summary>
    /// Polled by WaitForSmNotBusyStatus. A zero value or clear low three bits ends polling, and
    /// bits 3 or 4 end it as errors. EndVerifyData also treats bit 31 as a verify mismatch.
    /// </summary>
    protected readonly IRegister _verifyStatusReg;
    protected readonly IRegister _manual_direction_reg;
    protected readonly IRegister _manual_data_reg;
    protected readonly IRegister _status_expected;
    protected readonly IRegister _status_finished_mask;
    protected readonly IRegister _status_error_mask;
    protected readonly IRegister _spi_read_bytes;
    protected readonly IRegister _timeout;
    protected readonly IRegister _data_read;

    protected readonly IDutData _dutData;
    protected readonly IHardwareControl _control;
    protected readonly IDut _dut;
    protected ClockFrequency _clock;
    protected readonly Stopwatch _timer;
    /// <summary>
    /// Byte offset of the slice last started by BeginWriteData or BeginVerifyData. EndVerifyData
    /// adds it to the hardware's word index to report an absolute byte address.
    /// </summary>
    protected long _currentDevAddress;
    /// <summary>
    /// Milliseconds slept between setup steps and between status polls. ClockSpeed sets it to 10
    /// for Off and Khz48, 5 for 1–6 MHz and 1 for 8 MHz and above.
    /// </summary>
    protected int _threadSleepcnt;
    /// <summary>
    /// Either 0 or 8. The value 8 is bit 3 (_smCs1Cs2SelectBit), which is ORed into every full
    /// low-field control write, and it also makes the manual routines drive EX2 instead of EX1.
    /// </summary>
    protected uint _chipSelect;
    /// <summary>
    /// Either 0 or 1. ResetCommandInterface writes it to control bit 12.
    /// </summary>
    protected uint _addressInStatusCheck;
    /// <summary>
    /// Either 0 or 1. ResetCommandInterface writes it to control bit 13.
    /// </summary>
    protected uint _invertedClockOnEx8;

    protected const int _smAddressByte0 = 0;
    protected const int _smAddressByte1 = 8;
    protected const int _smAddressByte2 = 16;
    protected const int _smAddressByte3 = 24;
    /// <summary>
    /// Bit positions within _control_reg, used as the start argument of WriteBitMask. The latency
    /// field at bit 8 is eight bits wide, so it spans bits 12, 13 and 14 as well.
    /// </summary>
    protected const int _smFpgaBlankCheckEnable = 31;
    protected const int _smSkipStatusCheck = 30;
    protected const int _smDmaBypassEnable = 25;
    protected const int _smReadProvide4kBuffer = 24;
    protected const int _smStallCounterBits = 16;
    protected const int _smBlankCheckType = 14;
    protected const int _smAddressInvertedClockOnEx8 = 13;
    protected const int _smAddressInStatusCheckBit = 12;
    protected const int _smClockLlatencyBits = 8;
    protected const int _smVerifyResetBit = 7;
    protected const int _smVerifyEnableBit = 6;
    protected const int _smTransactionTypeCtrlBits = 4;
    protected const int _smCs1Cs2SelectBit = 3;
    protected const int _smResetBit = 2;
    protected const int _smWrtEnableCmdBit = 1;
    protected const int _smRdWrtBit = 0;

    /// <summary>
    /// Field widths passed as the bit-count argument of WriteBitMask.
    /// </summary>
    protected const int _BitCntOfOne = 1;
    protected const int _BitCntOfTwo = 2;
    protected const int _BitCntOfFour = 4;
    protected const int _BitCntOfSix = 6;
    protected const int _BitCntOfEight = 8;

    /// <summary>
    /// Values written into control fields. The transaction type at bit 4 takes 0 for page writes
    /// and commands and 3 for erase. ManualWriteMode 0x11, written over six bits at bit 0, sets bit
    /// 0 (write) and makes the type 1. ManualReadMode 0x20 clears bit 0 (read) and sets bit 5,
    /// which makes the type 2.
    /// </summary>
    protected const uint BitSet = 0x00000001;
    protected const uint BitReset = 0x00000000;
    protected const uint StdPageOpMode = 0x00000000;
    protected const uint ManualWrtMode = 0x00000001;
    protected const uint ManualRdMode = 0x00000002;
    protected const uint ErasePageMode = 0x00000003;
    protected const uint ManualWriteMode = 0x00000011;
    protected const uint ManualReadMode = 0x00000020;
    protected const uint BitsSet0x1 = 0x00000001;
    protected const uint BitsSet0x2 = 0x00000002;
    protected const uint BitsSet0x3 = 0x00000003;
    protected const uint BitsSet0x4 = 0x00000004;
    protected const uint BitsSet0x5 = 0x00000005;

    public DataBusWidth DataWidth { get; set; }

    public DataXferMode DataMode { get; set; }

    public int DmaTimeoutMs { get; set; }

    public AlgoFpgaApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
    {
      // The field-to-index binding is fixed, and DumpFpgaRegister prints the registers in the same
      // order. _control_reg is assigned before ClockSpeed runs below, which matters because the
      // setter writes latency bits into it.
      _cmd_reg = dutHardware.GetRegister(0);
      _address_in_reg = dutHardware.GetRegister(1);
      _addrAndMode_WidthAndCntReg = dutHardware.GetRegister(2);
      _mode_reg = dutHardware.GetRegister(3);
      _clk_divisor = dutHardware.GetRegister(4);
      _control_reg = dutHardware.GetRegister(5);
      _dummyCntDataWidth = dutHardware.GetRegister(6);
      _spi_page_count = dutHardware.GetRegister(7);
      _spi_page_size = dutHardware.GetRegister(8);
      _status_cmd = dutHardware.GetRegister(9);
      _wren_cmd_reg = dutHardware.GetRegister(10);
      _wren2_cmd_reg = dutHardware.GetRegister(11);
      _verifyExpectedReg = dutHardware.GetRegister(12);
      _verifyActualReg = dutHardware.GetRegister(13);
      _verify_address = dutHardware.GetRegister(14);
      _verifyStatusReg = dutHardware.GetRegister(15);
      _manual_direction_reg = dutHardware.GetRegister(16);
      _manual_data_reg = dutHardware.GetRegister(17);
      _status_expected = dutHardware.GetRegister(18);
      _status_finished_mask = dutHardware.GetRegister(19);
      _status_error_mask = dutHardware.GetRegister(20);
      _spi_read_bytes = dutHardware.GetRegister(21);
      _timeout = dutHardware.GetRegister(22);
      _data_read = dutHardware.GetRegister(23);
      _dutData = data;
      _dut = dut;
      _control = control;
      DataWidth = DataBusWidth.Bit1;
      DataMode = DataXferMode.Sdr;
      ClockSpeed = ClockFrequency.Mhz6;
      DmaTimeoutMs = 1000;
      // This is assigned after ClockSpeed, so the sleep count starts at 1 rather than the 5 that
      // Mhz6 chooses, until ClockSpeed is set again.
      _threadSleepcnt = 1;
      _addressInStatusCheck = 0x00000000;
      _chipSelect = 0x00000000;
      _invertedClockOnEx8 = 0x00000000;
      _timer = new Stopwatch();
      // The three flags are set first because the reset writes them into the control register and
      // then reloads the default register values.
      ResetCommandInterface();
    }

    /// <summary>
    /// Sends a bare instruction with an optional address and returns true only when the status wait
    /// times out. On success it returns false after the optional delay. The page, size and
    /// read-byte counters are zeroed before the instruction is issued.
    /// </summary>
    public bool SendCommand(out UInt32 statusValue, byte command, UInt32 address = 0x00, UInt32 addressByteCount = 0x00, int delay = 0)
    {
      _spi_page_count.Write(0x00);
      _spi_page_size.Write(0x00);
      _spi_read_bytes.Write(0x00);
      // Clears bits 0–5 apart from the chip-select bit, which gives transaction type 0 with the
      // read/write, write-enable and reset bits low.
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      _address_in_reg.Write(address);
      // Example: with a 1-bit address width and addressByteCount 3, the register receives
      // 0x01000103.
      _addrAndMode_WidthAndCntReg.Write(0x01000100 | addressByteCount);
      _dummyCntDataWidth.Write(0x00000101);
      _cmd_reg.Write(command);
      // With a 10 ms limit, the wait busy-polls without sleeping, because it only sleeps when the
      // limit is above 10.
      if (WaitForSmNotBusyStatus(10, out statusValue))
      {
        Console.WriteLine($"  SendCommand() ERROR  0x{statusValue:X}");
        return true;
      }
      if (delay != 0)
      {
        Thread.Sleep(delay);
      }
      return false;
    }

    /// <summary>
    /// Same sequence as SendCommand, but the numeric value of busWidth is used for both the command
    /// and data width nibbles. Example: a value of 4 gives 0x00000404 in _dummyCntDataWidth, and
    /// 0x01000400 ORed with the count in the address/mode register.
    /// </summary>
    public bool SendCommandFlexWidth(out UInt32 statusValue, byte command, UInt32 address, UInt32 addressByteCount, DataBusWidth busWidth, int delay)
    {
      _spi_page_count.Write(0x00);
      _spi_page_size.Write(0x00);
      _spi_read_bytes.Write(0x00);
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      _address_in_reg.Write(address);
      uint value = 0x00000000;
      value |= (0x00000f00 & ((uint)busWidth << 8));
      value |= 0x0000000f & (uint)busWidth;
      _dummyCntDataWidth.Write(value);
      value = 0x01000000 | addressByteCount;
      value |= (0x00000f00 & ((uint)busWidth << 8));
      _addrAndMode_WidthAndCntReg.Write(value);
      _cmd_reg.Write(command);
      if (WaitForSmNotBusyStatus(10, out statusValue))
      {
        Console.WriteLine($"  SendCommand() ERROR  0x{statusValue:X}");
        return true;
      }
      if (delay != 0)
      {
        Thread.Sleep(delay);
      }
      return false;
    }

    /// <summary>
    /// Returns true only when the elapsed time passes initTimeoutMs. Every other exit returns
    /// false, so callers must inspect statusValue to tell success from a device error. The out
    /// value is always the last status read.
    /// </summary>
    public bool WaitForSmNotBusyStatus(UInt32 initTimeoutMs, out UInt32 statusValue)
    {
      long timer = initTimeoutMs;
      _timer.Restart();
      while ((statusValue = _verifyStatusReg.Read()) != 0x00)
      {
        // Example: a status of 0x18 exits here already, because its low three bits are clear, even
        // though error bits are set.
        if ((statusValue & 0x00000007) == 0x00)
        {
          //Success No Pagebuff Error - Normally End of Data Exchange
          break;
        }
        // This branch catches errors reported while a low busy bit is still set, for example 0x09.
        if ((statusValue & 0x00000018) != 0x00)
        {
          //Error returned by the Flash device or our design timout
          break;
        }
        // The comparison is strictly greater, so a 10 ms limit can run slightly past 10 ms before
        // giving up.
        if (_timer.ElapsedMilliseconds > timer)
        {
          _timer.Stop();
          return true;
        }
        else
        {
          // Short limits busy-poll to keep latency low, and longer limits yield the thread for
          // _threadSleepcnt milliseconds between reads.
          if (initTimeoutMs > 10)
          {
            Thread.Sleep(_threadSleepcnt);
          }
        }
      }
      _timer.Stop();
      return false;
    }

    /// <summary>
    /// Starts an erase over numberOfPages pages and returns at once, without polling, so completion
    /// has to be collected separately, for example through EndVerifyData. pageLength must be a
    /// multiple of 4, otherwise the method fails before touching any hardware.
    /// </summary>
    public spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address)
    {
      spiApiResponse ret = new spiApiResponse();
      ret.Fail = false;
      if ((pageLength % 0x04) != 0)
      {
        ret.Fail = true;
        ret.ResponseString = string.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
        return ret;
      }
      // The reset clears the low eight control bits and reloads the register defaults. The
      // command-specific values below overwrite those defaults.
      ResetCommandInterface();
      _status_cmd.Write(command.StatusCheckCmd);
      _wren_cmd_reg.Write(command.WriteEnableCmd);
      _status_expected.Write(command.StatusCheckExp);
      _status_finished_mask.Write(command.StatusCheckMask);
      _status_error_mask.Write(command.StatusCheckError);
      // The dummy count is masked to 4 bits here. Example: Dummy 8, CmdBusWidth 1 and DataBusWidth
      // 1 give 0x00080101.
      uint value = 0x000f0000 & (command.Dummy << 16);
      value |= 0x00000f00 & (command.CmdBusWidth << 8);
      value |= 0x0000000f & (command.DataBusWidth);
      _dummyCntDataWidth.Write(value);
      value = 0x01000000 | command.AddressByteCount;
      value |= 0x00000f00 & (command.AddrBusWidth << 8);
      _addrAndMode_WidthAndCntReg.Write(value);
      _address_in_reg.Write(address);
      _spi_page_count.Write(numberOfPages);
      _spi_page_size.Write(pageLength);
      _spi_read_bytes.Write(0x00);
      _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne); //Write Cmd Mode
      _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne); //Write Mode
      _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne); //Wrt Enable Cmd Mode
      // A transaction type of 3 selects erase, matching the ErasePageMode value.
      _control_reg.WriteBitMask(BitsSet0x3, _smTransactionTypeCtrlBits, _BitCntOfTwo); //Erase Cmd Mode
      _cmd_reg.Write(command.Instruction);
      return ret;
    }

    /// <summary>
    /// Function to write to a Flash device Register
    /// </summary>
    /// <param name="command"></param>
    /// <param name="value"></param>
    /// <param name="byteCount">Number of Bytes (Also indicates if run time verify cmd will be send)</param>
    /// <returns></returns>
    public spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint byteCount)
    {
      // Writes a register whose bytes travel in the address phase. byteCount becomes the address
      // byte count, and value is loaded into the address register. Example: byteCount 2 with value
      // 0x0203 writes 0x01000102 to the address/mode register. The method waits up to 20000 ms
      // through EndVerifyData and returns its result.
      ResetCommandInterface();
      _status_cmd.Write(command.StatusCheckCmd);
      _wren_cmd_reg.Write(command.WriteEnableCmd);
      _status_expected.Write(command.StatusCheckExp);
      _status_finished_mask.Write(command.StatusCheckMask);
      _status_error_mask.Write(command.StatusCheckError);
      uint newValue = 0;
      newValue |= 0x00000101;
      _dummyCntDataWidth.Write(newValue);
      newValue = 0x01000100 | byteCount; //Hardware DataBusWidth = 8.  Only support 1 Bit Width
      _addrAndMode_WidthAndCntReg.Write(newValue);
      _address_in_reg.Write(value);
      _spi_page_count.Write(1);
      _spi_page_size.Write(0x00000000);
      _spi_read_bytes.Write(0x00);
      _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);
      _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
      _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
      // Type 0 makes this a plain write rather than an erase.
      _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);
      _cmd_reg.Write(command.Instruction);
      return EndVerifyData(20000);
    }

    /// <summary>
    /// Function to write to a Flash device Register
    /// </summary>
    /// <param name="command"></param>
    /// <param name="value1">First Byte To write</param>
    /// <param name="value2">Second Bye To write (Optional)</param>
    /// <param name="byteCount">Number of Bytes (Also indicates if run time verify cmd will be send)</param>
    /// <returns></returns>
    public spiApiResponse WriteRegister(SQspiCommandParameters command, uint value1, uint value2, uint byteCount)
    {
      // Counts above 4 spill into the mode phase. Example: byteCount 6 gives 4 address bytes and a
      // mode count of 2, shifted to bit 16 (0x20000). value2 is then sent from the mode register
      // after value1.
      uint addrByteCount, modeByteCount;
      addrByteCount = byteCount;
      modeByteCount = 0x00;
      if (byteCount >= 4)
      {
        addrByteCount = 4;
        modeByteCount = byteCount - 4;
        modeByteCount = modeByteCount << 16;
      }
      ResetCommandInterface();
      _status_cmd.Write(command.StatusCheckCmd);
      _wren_cmd_reg.Write(command.WriteEnableCmd);
      _status_expected.Write(command.StatusCheckExp);
      _status_finished_mask.Write(command.StatusCheckMask);
      _status_error_mask.Write(command.StatusCheckError);
      // Unlike the single-value overload, the dummy count keeps 16 bits, and bits 24–27 carry the
      // address width instead of a fixed 1.
      uint newValue = 0xffff0000 & ((0x0000ffff & command.Dummy) << 16);
      newValue |= 0x00000f00 & ((0x0000000f & command.CmdBusWidth) << 8);
      newValue |= 0x0000000f & (command.DataBusWidth);
      _dummyCntDataWidth.Write(newValue);
      newValue = addrByteCount | modeByteCount;
      newValue |= 0x00000f00 & ((0x0000000f & command.AddrBusWidth) << 8);
      newValue |= 0x0F000000 & ((0x0000000f & command.AddrBusWidth) << 24);
      _addrAndMode_WidthAndCntReg.Write(newValue);
      _address_in_reg.Write(value1);
      _mode_reg.Write(value2);
      _spi_page_count.Write(1);
      _spi_page_size.Write(0x00000000);
      _spi_read_bytes.Write(0x00);
      _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);
      _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);
      _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);
      _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo);
      _cmd_reg.Write(command.Instruction);
      return EndVerifyData(20000);
    }

    public spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceoffset)
    {
      spiApiResponse ret = new spiApiResponse();
      ret.Fail = false;
      // The slice start is pageLength × sliceoffset. Example: 256-byte pages at offset 4 start at
      // byte 1024, and 16 pages give 4096 total bytes. These values are computed before the modulo
      // check, so _currentDevAddress changes even when the method fails. The uint casts keep only
      // the low 32 bits.
      _currentDevAddress = pageLength * sliceoffset;
      uint addressOffset = (uint)(pageLength * sliceoffset);
      uint totalByteWrtCnt = (uint)(pageLength * numberOfPages);
      if ((pageLength % 0x04) != 0)
      {
        ret.Fail = true;
        ret.ResponseString = string.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
        return ret;
      }
      ResetCommandInterface();

      _status_cmd.Write(command.StatusCheckCmd);
      _wren_cmd_reg.Write(command.WriteEnableCmd);
      _status_expected.Write(command.StatusCheckExp);
      _status_finished_mask.Write(command.StatusCheckMask);
      _status_error_mask.Write(command.StatusCheckError);
      uint newValue = 0x000f0000 & (command.Dummy << 16);
      newValue |= 0x00000f00 & (command.CmdBusWidth << 8);
      newValue |= 0x0000000f & (command.DataBusWidth);
      _dummyCntDataWidth.Write(newValue);
      newValue = 0x01000000 | command.AddressByteCount;
      newValue |= 0x00000f00 & (command.AddrBusWidth << 8);
      _addrAndMode_WidthAndCntReg.Write(newValue);
      _address_in_reg.Write(addressOffset);
      _spi_page_count.Write((uint)numberOfPages);
      _spi_page_size.Write((uint)pageLength);
      _spi_read_bytes.Write(totalByteWrtCnt);
      // The reset already cleared bits 0–7. These writes set write mode with the write-enable step
      // and transaction type 0 for page programming.
      _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne); //Write Cmd Mode
      _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne); //Write Mode
      _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne); //Wrt Enable Cmd Mode
      _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo); //Page Write Cmd Mode
      _cmd_reg.Write(command.Instruction);
      return ret;
    }

    /// <summary>
    /// Starts a hardware read-back comparison and returns at once. Results come from EndVerifyData,
    /// which uses the slice base computed here (sliceSizeByte × sliceoffset) to turn the mismatch
    /// word index into a byte address.
    /// </summary>
    public spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceoffset)
    {
      spiApiResponse ret = new spiApiResponse();
      ret.Fail = false;
      _currentDevAddress = sliceSizeByte * sliceoffset;
      uint addressOffset = (uint)(sliceSizeByte * sliceoffset);
      if ((pageLength % 0x04) != 0)
      {
        ret.Fail = true;
        ret.ResponseString = string.Format("AlgoFpgaApi only supports page lengths of modulo of 4 bytes");
        return ret;
      }
      ResetCommandInterface();
      uint newValue = 0xffff0000 & (command.Dummy << 16);
      newValue |= 0x00000f00 & (command.CmdBusWidth << 8);
      newValue |= 0x0000000f & (command.DataBusWidth);
      _dummyCntDataWidth.Write(newValue);
      newValue = command.AddressByteCount;
      newValue |= 0x00000f00 & (command.AddrBusWidth << 8);
      // The mode byte count and mode value let the read instruction send mode bits after the
      // address, and the address width is repeated in bits 24–27.
      newValue |= 0x000f0000 & (command.ModeByteCount << 16);
      newValue |= 0x0f000000 & (command.AddrBusWidth << 24);
      _addrAndMode_WidthAndCntReg.Write(newValue);
      _mode_reg.Write(command.ModeValue);
      _address_in_reg.Write(addressOffset);
      _spi_page_count.Write((uint)numberOfPages);
      _spi_page_size.Write((uint)pageLength);
      _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfOne); //Read Mode. Cmd.
      // ResetCommandInterface pulsed the verify reset bit just before this, so the comparison
      // starts from a cleared state.
      _control_reg.WriteBitMask(BitSet, _smVerifyEnableBit, _BitCntOfOne); //Verify Cmd Mode
      _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo); //Cmd Mode
      _cmd_reg.Write(command.Instruction);
      return ret;
    }

    /// <summary>
    /// Waits up to timeout milliseconds and classifies the result. ResponseValue always holds the
    /// last status. When several error bits are set, only the first matching message is reported,
    /// checked in this order: a timeout, then bit 31 (verify mismatch), then bit 4 (device error
    /// bit), then bit 3 (state-machine timeout).
    /// </summary>
    public spiApiResponse EndVerifyData(uint timeout)
    {
      spiApiResponse ret = new spiApiResponse();
      ret.Fail = false;
      uint statusValue = 0;
      bool status = WaitForSmNotBusyStatus(timeout, out statusValue);
      ret.ResponseValue = statusValue;
      if (status == true)
      {
        //Time Out ERROR
        ret.Fail = true;
        ret.ResponseString = "Time out ERROR (8s) - reduce the MAX sub-range size in the region definition";
      }
      else
      {
        if ((statusValue & 0x80000000) == 0x80000000)
        {
          uint addressValue = _verify_address.Read();
          uint expValue = _verifyExpectedReg.Read();
          uint actValue = _verifyActualReg.Read();
          ret.Fail = true;
          // The hardware reports a 32-bit word index. Example: index 0x10 with a slice base of
          // 0x400 gives bytes 0x440 to 0x443.
          long address = (_BitCntOfFour * addressValue) + _currentDevAddress;
          ret.ResponseString = string.Format("ERROR at Byte address range: 0x{0:X} to 0x{1:X}, Expected: 0x{2:X8}, Actual: 0x{3:X8} ",
            (address), (address + 3), expValue, actValue);
        }
        else if ((statusValue & 0x00000010) == 0x00000010)
        {
          uint actValue = _data_read.Read();
          ret.Fail = true;
          ret.ResponseString = string.Format("State machine detected Device ERROR Bit is set - last Data from Chip {0:X} ", actValue);
        }
        else if ((statusValue & 0x00000008) == 0x00000008)
        {
          uint actValue = _data_read.Read();
          ret.Fail = true;
          ret.ResponseString = string.Format("State machine Timeout ERROR - last Data from Chip {0:X} ", actValue);
        }
      }
      return ret;
    }

    /// <summary>
    /// Reads numberOfSlices pages of pageSize bytes, starting at byte memorySliceOffSet × pageSize,
    /// into data. After starting the instruction it hands the transfer to _dutData.ReadFromDut for
    /// this DUT. pageSize must be a multiple of 4. The start address is a uint product, so large
    /// offsets wrap around.
    /// </summary>
    public spiApiResponse ReadData(SQspiCommandParameters command, uint memorySliceOffSet, uint numberOfSlices, uint pageSize, byte[] data, uint timeout)
    {
      spiApiResponse ret = new spiApiResponse();
      ret.Fail = false;
      if ((pageSize % 4) != 0)
      {
        ret.Fail = true;
        ret.ResponseString = "Error in expected modulo of page size";
        return ret;
      }
      uint reducePollCntBy = numberOfSlices;
      ResetCommandInterface();
      uint newValue = 0xffff0000 & (command.Dummy << 16);
      newValue |= 0x00000f00 & (command.CmdBusWidth << 8);
      newValue |= 0x0000000f & (command.DataBusWidth);
      _dummyCntDataWidth.Write(newValue);
      newValue = command.AddressByteCount;
      newValue |= 0x00000f00 & (command.AddrBusWidth << 8);
      newValue |= 0x000f0000 & (command.ModeByteCount << 16);
      newValue |= 0x0f000000 & (command.AddrBusWidth << 24);
      _addrAndMode_WidthAndCntReg.Write(newValue);
      _mode_reg.Write(command.ModeValue);
      _timeout.Write(0x7a1200);
      _address_in_reg.Write(memorySliceOffSet * pageSize);
      _spi_page_size.Write(pageSize);
      _spi_page_count.Write(reducePollCntBy);
      _spi_read_bytes.Write(0x00);
      // Writing 0 over two bits at bit 0 clears both the read/write and the write-enable bits,
      // which selects a read.
      _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfTwo);
      _control_reg.WriteBitMask(BitReset, _smTransactionTypeCtrlBits, _BitCntOfTwo); //Read Data
      // This 4k-buffer bit stays set until the next ResetCommandInterface clears it.
      _control_reg.WriteBitMask(BitsSet0x1, _smReadProvide4kBuffer, _BitCntOfOne); //Read Buffer 4k
      Thread.Sleep(_threadSleepcnt);
      _cmd_reg.Write(command.Instruction);
      _dutData.ReadFromDut(_dut.Id, data);
      return ret;
    }

    /// <summary>
    /// Sends data to this DUT only, by passing a one-element id array. dataLength is narrowed to
    /// int.
    /// </summary>
    public void SetTargetData(long dataLength, byte[] data)
    {
      int length = (int)dataLength;
      _dutData.WriteToDuts(new int[] { _dut.Id }, data, length); //Write out the new OTP Data
    }

    /// <summary>
    /// Function to perform a SPI command
    /// </summary>
    /// <param name="command">spi Command to be performed</param>
    /// <param name="dataLength">number of bytes to read</param>
    /// <param name="timeout">read data timeout in mSeconds</param>
    /// <param name="delay">delay after command in mSeconds</param>
    /// <returns></returns>
    public apiResponseDetails ReadSpecialData(byte command, uint dataLength, uint timeout, int delay = 0)
    {
      // Manual single-bit read: chip select is driven false, the instruction is clocked out in
      // manual write mode, and the mode switches to manual read. The instruction byte is then
      // written again for each 4-byte word. Status results from the waits are ignored, and Status
      // is always Success.
      uint statusValue;
      apiResponseDetails spiApiResponse = new apiResponseDetails();
      spiApiResponse.Status = spiApiResponseStatus.Success;
      spiApiResponse.ResponseData = new byte[dataLength];

      if (delay != 0)
      {
        Thread.Sleep(delay);
      }
      _spi_page_count.Write(0x1);
      _spi_page_size.Write(0x1);
      _address_in_reg.Write(0x00);
      _addrAndMode_WidthAndCntReg.Write(0x01000100);
      _dummyCntDataWidth.Write(0x00000101);
      // A _chipSelect of 8 picks chip-select pin 2 (EX2), and any other value picks pin 1 (EX1).
      ChipSelectPin(false, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      _cmd_reg.Write(command);
      WaitForSmNotBusyStatus(timeout, out statusValue);
      _control_reg.WriteBitMask(ManualReadMode | _chipSelect, 0, _BitCntOfSix); //Read Cmd Mode
      int currByteCount = 1;
      int arrayIndex = 0;
      // Runs ceil(dataLength / 4) times, and a dataLength of 0 skips the loop. Example: for 6
      // bytes, pass 1 copies 4 bytes at index 0, pass 2 copies 2 bytes at index 4, and then the
      // count 9 exceeds 6.
      while (currByteCount <= dataLength)
      {
        _spi_page_size.Write(0x04);
        _cmd_reg.Write(command); //9 - Excess clock cycles
        WaitForSmNotBusyStatus(timeout, out statusValue);
        uint value1 = _data_read.Read();
        // Reversing and then splitting most-significant byte first places the register's low byte
        // first. Example: a raw value of 0x44332211 yields 11 22 33 44.
        value1 = ReverseEndian(value1);
        byte[] bArr = ToArray(value1);
        int cnt = (int)dataLength - arrayIndex;
        if (cnt > 4)
        {
          cnt = 4;
        }
        Array.Copy(bArr, 0, spiApiResponse.ResponseData, arrayIndex, cnt);
        arrayIndex += 4;
        currByteCount += 4;
      }
      // Chip select is driven back true before the control bits return to type 0, ending the
      // manual frame.
      ChipSelectPin(true, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      return spiApiResponse;
    }

    /// <summary>
    /// Function to perform a SPI command
    /// </summary>
    /// <param name="command">spi Command to be performed</param>
    /// <param name="dataLength">number of bytes to read</param>
    /// <param name="timeout">read data timeout in mSeconds</param>
    /// <param name="delay">delay after command in mSeconds</param>
    /// <returns></returns>
    public apiResponseDetails ReadSpecialData(SQspiCommandParameters command, uint dataLength, uint timeout, int delay)
    {
      // Same manual read as the byte overload, but the widths, dummy count and address byte count
      // come from command. The address register is still zero.
      uint statusValue;
      apiResponseDetails spiApiResponse = new apiResponseDetails();
      spiApiResponse.Status = spiApiResponseStatus.Success;
      spiApiResponse.ResponseData = new byte[dataLength];
      if (delay != 0)
      {
        Thread.Sleep(delay);
      }
      _spi_page_count.Write(0x1);
      _spi_page_size.Write(0x1);
      _address_in_reg.Write(0x00);
      uint newValue = 0xffff0000 & (command.Dummy << 16);
      newValue |= 0x00000f00 & (command.CmdBusWidth << 8);
      newValue |= 0x0000000f & (command.DataBusWidth);
      _dummyCntDataWidth.Write(newValue);
      newValue = 0x01000000 | command.AddressByteCount;
      newValue |= 0x00000f00 & (command.AddrBusWidth << 8);
      _addrAndMode_WidthAndCntReg.Write(newValue);
      ChipSelectPin(false, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      _cmd_reg.Write(command.Instruction);
      WaitForSmNotBusyStatus(timeout, out statusValue);
      _control_reg.WriteBitMask(ManualReadMode | _chipSelect, 0, _BitCntOfSix); //Read Cmd Mode
      int currByteCount = 1;
      int arrayIndex = 0;
      while (currByteCount <= dataLength)
      {
        _spi_page_size.Write(0x04);
        _cmd_reg.Write(command.Instruction); //9 - Excess clock cycles
        WaitForSmNotBusyStatus(timeout, out statusValue);
        uint value1 = _data_read.Read();
        value1 = ReverseEndian(value1);
        byte[] bArr = ToArray(value1);
        int cnt = (int)dataLength - arrayIndex;
        if (cnt > 4)
        {
          cnt = 4;
        }
        Array.Copy(bArr, 0, spiApiResponse.ResponseData, arrayIndex, cnt);
        arrayIndex += 4;
        currByteCount += 4;
      }
      ChipSelectPin(true, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      return spiApiResponse;
    }

    /// <summary>
    /// Sends every command byte as its own manual write and then reads dataLength bytes. width sets
    /// the data, command and address widths together and also fills bits 24–27. The loop counts
    /// from 0 with a strict less-than, which gives the same ceil(dataLength / 4) word reads as
    /// ReadSpecialData.
    /// </summary>
    public apiResponseDetails ReadSpecialMemory(byte[] command, uint dataLength, uint timeout, int delay, uint width)
    {
      uint statusValue;
      apiResponseDetails spiApiResponse = new apiResponseDetails();
      spiApiResponse.Status = spiApiResponseStatus.Success;
      spiApiResponse.ResponseData = new byte[dataLength];

      if (delay != 0)
      {
        Thread.Sleep(delay);
      }
      _spi_page_count.Write(0x1);
      _spi_page_size.Write(0x1);
      _address_in_reg.Write(0x00);
      uint newValue = 0x00000000;
      newValue |= 0x00000f00 & (width << 8);
      newValue |= 0x0000000f & (width);
      _dummyCntDataWidth.Write(newValue);
      newValue = 0x0F000000 & (width << 24);
      newValue |= 0x00000f00 & (width << 8);
      _addrAndMode_WidthAndCntReg.Write(newValue);
      ChipSelectPin(false, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      foreach (byte cmd in command) //Step 3.1
      {
        _cmd_reg.Write(cmd);
        WaitForSmNotBusyStatus(timeout, out statusValue);
      }
      _control_reg.WriteBitMask(ManualReadMode | _chipSelect, 0, _BitCntOfSix); //Read Cmd Mode
      int currByteCount = 0;
      int arrayIndex = 0;
      while (currByteCount < dataLength)
      {
        _spi_page_size.Write(0x04); //Step - 4.2.2 (4.2.1 is above) - Master
        // 0xFF is only filler, written so that one word is clocked in per pass.
        _cmd_reg.Write(0xFF); //dummy data that is ignored and 9 - Excess clock cycles
        WaitForSmNotBusyStatus(timeout, out statusValue); //Wait for Busy status

        uint value1 = _data_read.Read();
        value1 = ReverseEndian(value1);
        byte[] bArr = ToArray(value1); //convert to bytearray
        int cnt = (int)dataLength - arrayIndex;
        if (cnt > 4)
        {
          cnt = 4;
        }
        Array.Copy(bArr, 0, spiApiResponse.ResponseData, arrayIndex, cnt);
        arrayIndex += 4;
        currByteCount += 4;
      }
      ChipSelectPin(true, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      return spiApiResponse;
    }

    /// <summary>
    /// Clocks each command byte and then each data byte out separately, waiting after each one
    /// inside one chip-select frame. A null or empty data array sends only the command. The delay
    /// comes after chip select is released, and Fail is always false.
    /// </summary>
    public spiApiResponse WriteSpecialMemory(byte[] command, byte[] data, uint timeout, int delay)
    {
      uint statusValue;
      spiApiResponse spiApiResponse = new spiApiResponse();
      spiApiResponse.Fail = false;
      _spi_page_count.Write(0x1);
      _spi_page_size.Write(0x1);
      _address_in_reg.Write(0x00);
      _addrAndMode_WidthAndCntReg.Write(0x01000100);
      _dummyCntDataWidth.Write(0x00000101);
      ChipSelectPin(false, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(ManualWriteMode | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      foreach (byte cmd in command)
      {
        _cmd_reg.Write(cmd);
        WaitForSmNotBusyStatus(timeout, out statusValue);
      }
      if (data != null)
      {
        if (data.Length > 0)
        {
          foreach (byte cmd in data)
          {
            _cmd_reg.Write(cmd);
            WaitForSmNotBusyStatus(timeout, out statusValue);
          }
        }
      }
      ChipSelectPin(true, ((_chipSelect == 8) ? 2 : 1));
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfSix); //ManualCmd
      if (delay != 0)
      {
        Thread.Sleep(delay);
      }
      return spiApiResponse;
    }

    /// <summary>
    /// Set a pin within the Xpod
    /// </summary>
    /// <param name="pinName">Name of the pine to set</param>
    /// <param name="pinValue">Value of the Pin</param>
    public void SetPin(string pinName, bool pinValue)
    {
      // Looks the pin up by exact name. A missing pin only prints a console message, and nothing
      // is thrown.
      IPinResource PinVar = _control.PinResources.Find(x => x.PinName == pinName);
      if (PinVar != null)
      {
        PinVar.SetPin(_dut, _control, pinValue);
      }
      else
      {
        Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
      }
    }

    /// <summary>
    /// Read a pin within the Xpod
    /// </summary>
    /// <param name="pinName">Name of the pine to read</param>
    public bool ReadPin(string pinName)
    {
      // A missing pin returns false, which callers cannot tell apart from a pin that reads low.
      IPinResource PinVar = _control.PinResources.Find(x => x.PinName == pinName);
      if (PinVar != null)
      {
        return PinVar.ReadPin(_dut, _control);
      }
      else
      {
        Console.WriteLine("DUT{0} - Pin does not exist", _dut.Id);
        return false;
      }
    }

    /// <summary>
    /// Selects EX1 unless chipSelectNumber is 2, in which case it selects EX2.
    /// </summary>
    public void ChipSelectPin(bool value, int chipSelectNumber)
    {
      // Looks up EX1 first and replaces it with EX2 only when chipSelectNumber is 2.
      IPinResource PinVar = _control.PinResources.Find(x => x.PinName == "EX1");
      if (chipSelectNumber == 2)
      {
        PinVar = _control.PinResources.Find(x => x.PinName == "EX2");

      }
      PinVar.SetPin(_dut, _control, value);
    }

    /// <summary>
    /// Function to Tooggles the Reset pin in the Device
    /// </summary>
    public void ResetPin(bool value)
    {
      IPinResource PinVar = _control.PinResources.Find(x => x.PinName == "EX5");
      PinVar.SetPin(_dut, _control, value);
    }

    /// <summary>
    /// Function to Tooggles the ScopeSignal pin in the Device
    /// </summary>
    public void ScopeSignalPin(bool value)
    {
      IPinResource PinVar = _control.PinResources.Find(x => x.PinName == "EX8");
      PinVar.SetPin(_dut, _control, value);
    }

    /// <summary>
    /// Function to Reset the Command interface
    /// </summary>
    public void ResetCommandInterface()
    {
      // Clears bits 0–7 while keeping the chip-select bit, then clears the 4k-buffer bit. Bits
      // 8–11, 14–23 and 25–31, including the latency and stall fields, are left untouched.
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfEight);
      _control_reg.WriteBitMask(BitReset, _smReadProvide4kBuffer, _BitCntOfOne);
      Thread.Sleep(_threadSleepcnt);
      // The reset and verify-reset bits are held high for 3 ms. The next eight-bit clear drops
      // both of them again, keeping only the chip-select bit.
      _control_reg.WriteBitMask(BitSet, _smResetBit, _BitCntOfOne); //1
      _control_reg.WriteBitMask(BitSet, _smVerifyResetBit, _BitCntOfOne); //1
      Thread.Sleep(3);
      _control_reg.WriteBitMask(BitReset | _chipSelect, 0, _BitCntOfEight);
      // Bits 12 and 13 are restored from the flags here because the latency write in ClockSpeed,
      // which spans bits 8–15, zeroes them.
      _control_reg.WriteBitMask(_addressInStatusCheck, _smAddressInStatusCheckBit, _BitCntOfOne);
      _control_reg.WriteBitMask(_invertedClockOnEx8, _smAddressInvertedClockOnEx8, _BitCntOfOne);
      Thread.Sleep(_threadSleepcnt);
      // Reloads the default register values, so any earlier per-command settings do not carry
      // over.
      InitializeSmInterface();
    }

    /// <summary>
    /// Each Enable method stores its flag and then runs a full reset, so the flag reaches the
    /// control register immediately and every setup register returns to its default.
    /// </summary>
    public void EnableChipSelect2(bool value)
    {
      _chipSelect = (uint)(value == true ? 8 : 0);
      ResetCommandInterface();
    }

    public void EnableAddressingInStatusCheck(bool value)
    {
      _addressInStatusCheck = (uint)(value == true ? 1 : 0);
      ResetCommandInterface();
    }

    public void EnableInvertedClockOnEx8(bool value)
    {
      _invertedClockOnEx8 = (uint)(value == true ? 1 : 0);
      ResetCommandInterface();
    }

    /// <summary>
    /// Packs four write-enable bytes into _wren2_cmd_reg, with wren20 in bits 0–7 up to wren23 in
    /// bits 24–31, and puts the count in bits 16–23 of the clock divisor register. ClockSpeed
    /// replaces the whole divisor register, so setting the clock afterwards clears this count.
    /// </summary>
    public void EnableWren2(byte wren2Cnt = 0x00, byte wren20 = 0x00, byte wren21 = 0x00, byte wren22 = 0x00, byte wren23 = 0x00)
    {
      _clk_divisor.WriteBitMask(wren2Cnt, 16, 8);
      _wren2_cmd_reg.WriteBitMask(wren20, 0, 8);
      _wren2_cmd_reg.WriteBitMask(wren21, 8, 8);
      _wren2_cmd_reg.WriteBitMask(wren22, 16, 8);
      _wren2_cmd_reg.WriteBitMask(wren23, 24, 8);
    }

    /// <summary>
    /// Off and Khz48 write the same divisor. An unsupported value throws before anything is
    /// written, and _clock changes only after the divisor, the latency bits and the sleep have been
    /// applied.
    /// </summary>
    public ClockFrequency ClockSpeed
    {
      get { return _clock; }
      set
      {
        switch (value)
        {
          case ClockFrequency.Off:
            _clk_divisor.Write(0x411);
            _threadSleepcnt = 10;
            break;
          case ClockFrequency.Khz48:
            _clk_divisor.Write(0x411);
            _threadSleepcnt = 10;
            break;
          case ClockFrequency.Mhz1:
            _clk_divisor.Write(0x31);
            _threadSleepcnt = 5;
            break;
          case ClockFrequency.Mhz2:
            _clk_divisor.Write(0x18);
            _threadSleepcnt = 5;
            break;
          case ClockFrequency.Mhz4:
            _clk_divisor.Write(0xC);
            _threadSleepcnt = 5;
            break;
          case ClockFrequency.Mhz6:
            _clk_divisor.Write(0x0A);
            _threadSleepcnt = 5;
            break;
          case ClockFrequency.Mhz8:
            _clk_divisor.Write(0x06);
            _threadSleepcnt = 1;
            break;
          case ClockFrequency.Mhz12:
            _clk_divisor.Write(0x03);
            _threadSleepcnt = 1;
            break;
          case ClockFrequency.Mhz25:
            _clk_divisor.Write(0x01);
            _threadSleepcnt = 1;
            break;
          case ClockFrequency.Mhz50:
            _clk_divisor.Write(0x00);
            _threadSleepcnt = 1;
            break;
          default:
            throw new ArgumentException("Unsupported Clock Speed");
        }
        // Also zeroes control bits 12 and 13 until the next ResetCommandInterface, because the
        // latency field written there spans bits 8–15.
        SetupCtrlLatencyValue(value);
        System.Threading.Thread.Sleep(_threadSleepcnt);
        _clock = value;
      }
    }

    /// <summary>
    /// The power calls pass straight through to the hardware control for this DUT.
    /// </summary>
    public void VccPowerUp(float vccVoltage)
    {
      _control.VccPowerUp(_dut, vccVoltage);
    }

    public void VioPowerUp(float vioVoltage)
    {
      _control.VioPowerUp(_dut, vioVoltage);
    }

    public void VccPowerDown()
    {
      _control.VccPowerDown(_dut);
    }

    public void VioPowerDown()
    {
      _control.VioPowerDown(_dut);
    }

    /// <summary>
    /// No DUT is passed here, unlike the power calls above.
    /// </summary>
    public void SetOcLevel(int mAVccLimit, int mAVioLimit)
    {
      _control.SetOCLimits(mAVccLimit, mAVioLimit);
    }

    // used to convert buffer to string - temp usage.
    public string CreateStringFromBuffer(string startText, byte[] buffer)
    {
      var sb = new StringBuilder();
      sb.Append(startText);
      if (buffer != null)
      {
        foreach (byte txt in buffer)
        {
          sb.Append(string.Format("{0:X2} ", txt));
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Latency is 2 at 50 MHz, 1 at 25 MHz and 0 at every other clock. The stall counter is always
    /// 4.
    /// </summary>
    private void SetupCtrlLatencyValue(ClockFrequency clkFreq)
    {
      UInt32 value;
      if (clkFreq == ClockFrequency.Mhz50)
      {
        value = 0x00000002;
      }
      else if (clkFreq == ClockFrequency.Mhz25)
      {
        value = 0x00000001;
      }
      else
      {
        value = 0x00000000;
      }
      _control_reg.WriteBitMask(value, _smClockLlatencyBits, _BitCntOfEight);
      //Set up Stall Counter
      _control_reg.WriteBitMask(0x04, _smStallCounterBits, _BitCntOfEight);
      Thread.Sleep(_threadSleepcnt);
    }

    /// <summary>
    /// Function used to Initialize the State machine Interface
    /// </summary>
    private void InitializeSmInterface()
    {
      // Restores single-bit widths, a zero address and mode, and the default status-check and
      // write-enable instruction bytes and masks. Erase, write and register writes overwrite these
      // from their command parameters.
      _address_in_reg.Write(0x00);
      _addrAndMode_WidthAndCntReg.Write(0x01000100);
      _mode_reg.Write(0x00000000);
      _dummyCntDataWidth.Write(0x00000101);
      _status_cmd.Write(0x05);
      _wren_cmd_reg.Write(0x06);
      _status_expected.Write(0x00);
      _status_finished_mask.Write(0xFFFFFFFE);
      _status_error_mask.Write(0xFFFFFF9F);
      _timeout.Write(0x7a1200);
      Thread.Sleep(_threadSleepcnt);
    }

    /// <summary>
    /// A cnt of 0 only drives the pin high. Otherwise the pin gets cnt low pulses, each followed by
    /// DelayUs(9472), and it always ends high.
    /// </summary>
    private void applyScopeSignal(int cnt)
    {
      if (cnt == 0)
      {
        ScopeSignalPin(true);
      }
      else
      {
        for (int i = 0; i < cnt; i++)
        {
          ScopeSignalPin(false);
          DelayUs(9472);
          ScopeSignalPin(true);
        };
      }
    }

    /// <summary>
    /// Helper function to reverse for little big endian
    /// </summary>
    public UInt32 ReverseEndian(UInt32 val)
    {
      // Example: 0x11223344 becomes 0x44332211.
      return ((val & 0x000000ff) << 24) | ((val & 0x0000ff00) << 8) | ((val & 0x00ff0000) >> 8) | ((val & 0xff000000) >> 24);
    }

    public UInt16 ReverseWordEndian(UInt16 val)
    {
      // Example: 0x1234 becomes 0x3412.
      return (UInt16)(((val & 0x000000ff) << 8) | ((val & 0x0000ff00) >> 8));
    }

    // Convert byte to array
    private static byte[] ToArray(uint val)
    {
      // Splits the value most-significant byte first. Example: 0x11223344 gives {0x11, 0x22, 0x33,
      // 0x44}.
      byte[] bArr = new byte[4];
      bArr[0] = ((byte)((val >> 24) & 0xFF));
      bArr[1] = ((byte)((val >> 16) & 0xFF));
      bArr[2] = ((byte)((val >> 8) & 0xFF));
      bArr[3] = ((byte)((val >> 0) & 0xFF));
      return bArr;
    }

    private static void DelayUs(uint val)
    {
      // Takes time by looping val times over a local value that is never returned. The parity of
      // val picks the same branch on every pass, and the time taken depends on the processor
      // rather than on any fixed unit.
      uint delay = ((val & 0x000000ff) << 24) | ((val & 0x0000ff00) << 8) | ((val & 0x00ff0000) >> 8) | ((val & 0xff000000) >> 24);
      for (long i = 0; i < val; i++)
      {
        if ((val & 0x00000001) == 0x00000001)
        {
          delay = delay >> 2;
        }
        else
        {
          delay = delay + 1;
        }
      }
    }

    private void DumpFpgaRegister()
    {
      // Reads every bound register in index order and prints it as eight hex digits, for checking
      // register state from the console.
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
      Console.WriteLine(" Reg(21):_spi_read_bytes - Value:{0:X8} ", _spi_read_bytes.Read());
      Console.WriteLine(" Reg(22):_timeout - Value:{0:X8} ", _timeout.Read());
      Console.WriteLine(" Reg(23):_data_read - Value:{0:X8} ", _data_read.Read());
    }
  }
}
