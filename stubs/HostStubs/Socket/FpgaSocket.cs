// Stand-in for the programmer's FPGA socket (one DUT position): the 31 numbered registers that run SPI
// transactions as AlgoFpgaApi / AlgoFpgaApiv04 start them, the pins EX1-EX18, the supplies and the chip
// in the socket. Not the real FPGA: every operation finishes the moment register 0 is written.
using DataIO.Viper.DriverInterface.Driver;

namespace HostStubs
{
    /// <summary>
    /// Turns register writes into SPI traffic on the chip: writing register 0 runs one transaction
    /// with the opcode in its low byte, chosen by register 5 (bits 4-5 pick a manual frame byte, a
    /// manual read word or a multi-page erase; otherwise bit 25 selects a FIFO write or read, bit 0
    /// a register write or page program, bit 6 a verify or blank check, and a nonzero page count a
    /// plain page read), and its status lands in register 15. Registers 1, 7, 8 and 30 give the
    /// address, page count, page size and page step. Driving EX1 or EX2 low opens a manual frame on
    /// that chip select, and driving it high sends the collected bytes as one command. Data from
    /// WriteToDuts feeds program and verify, ReadFromDut hands out the last page read, and a CRC-32
    /// runs over the data when register 5 bits 27-29 ask for it, seeded from register 28 when bit
    /// 26 rises.
    /// </summary>
    public class FpgaSocket : IHardware, IHardwareControl, IDutData, IDut
    {
        private readonly uint[] _registers = new uint[31];
        private readonly Queue<uint> _writeFifo = new();
        private readonly Queue<uint> _readFifo = new();
        private readonly ChipDescription _description;
        private byte[] _targetData = Array.Empty<byte>();
        private byte[] _lastRead = Array.Empty<byte>();
        private List<byte> _frame;
        private int _frameReadPosition;
        private int _frameChipSelect;
        private uint _crc;

        /// <summary>The chip in the socket, or null when the socket is empty.</summary>
        public Chip Chip { get; }
        public int Id => 0;
        public List<IPinResource> PinResources { get; }
        public float VccVolts { get; private set; }
        public float VioVolts { get; private set; }
        public DutState Display { get; private set; }

        public FpgaSocket(ChipDescription description)
        {
            _description = description;
            Chip = description.Size > 0 ? new Chip(description) : null;
            PinResources = Enumerable.Range(1, 18).Select(n => (IPinResource)new Pin(this, "EX" + n)).ToList();
        }

        public IRegister GetRegister(int index) => new Register(this, index);

        public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins) =>
            pins.Where(p => _description.OpenPins.Contains(p.PinName)).ToList();

        public void SetDutDisplay(IDut dut, DutState state) => Display = state;
        public bool IsDutEmpty(IDut dut) => Chip == null;
        public void VccPowerUp(IDut dut, float volts) => VccVolts = volts;
        public void VioPowerUp(IDut dut, float volts) => VioVolts = volts;
        public void VccPowerDown(IDut dut) => VccVolts = 0;
        public void VioPowerDown(IDut dut) => VioVolts = 0;
        public void SetOCLimits(int mAVccLimit, int mAVioLimit) { }

        public void ReadFromDut(int dutId, byte[] data) => Array.Copy(_lastRead, data, Math.Min(_lastRead.Length, data.Length));
        public void WriteToDuts(int[] dutIds, byte[] data, int length) => _targetData = data.Take(length).ToArray();

        private uint Read(int index)
        {
            if (index == 25)
                return _readFifo.Count > 0 ? _readFifo.Dequeue() : 0;
            return _registers[index];
        }

        private void Write(int index, uint value)
        {
            uint old = _registers[index];
            _registers[index] = value;
            if (index == 0)
                Run((byte)value);
            else if (index == 24)
                _writeFifo.Enqueue(value);
            else if (index == 5 && (value & 0x4) != 0)
            {
                _registers[15] = 0;
                _writeFifo.Clear();
                _readFifo.Clear();
            }
            if (index == 5 && (value & (1u << 26)) != 0 && (old & (1u << 26)) == 0)
                _crc = _registers[28];
        }

        /// <summary>Chip select 1 or 2: the chip answers only on its own.</summary>
        private Chip Selected(int chipSelect) => chipSelect == _description.ChipSelect ? Chip : null;

        private void SetPin(string name, bool value)
        {
            int chipSelect = name == "EX1" ? 1 : name == "EX2" ? 2 : 0;
            if (chipSelect == 0)
                return;
            if (!value)
            {
                _frame = new List<byte>();
                _frameReadPosition = 0;
                _frameChipSelect = chipSelect;
            }
            else if (_frame != null)
            {
                if (_frame.Count > 0)
                    Selected(_frameChipSelect)?.Command(_frame[0], 0, _frame.Skip(1).ToArray());
                _frame = null;
            }
        }

        private void Run(byte opcode)
        {
            uint control = _registers[5];
            uint status = 0;
            var chip = Selected((control & 0x8) != 0 ? 2 : 1);
            switch ((control >> 4) & 0x3)
            {
                case 1:
                    _frame?.Add(opcode);
                    break;
                case 2:
                    ManualRead();
                    break;
                case 3:
                    status = Erase(chip, opcode, control);
                    break;
                default:
                    if ((control & (1u << 25)) != 0)
                        status = (control & 0x1) != 0 ? FifoWrite(chip, opcode, control) : FifoRead(chip, opcode);
                    else if ((control & 0x1) != 0)
                        status = _registers[8] == 0 ? RegisterWrite(chip, opcode, control) : PageProgram(chip, opcode, control);
                    else if ((control & 0x40) != 0 && _registers[7] != 0)
                        status = Verify(chip, opcode, (control & (1u << 31)) != 0);
                    else if (_registers[7] != 0)
                        _lastRead = CrcRead(Pages(chip, opcode).SelectMany(p => p).ToArray());
                    else
                        chip?.Command(opcode, _registers[1], Array.Empty<byte>());
                    break;
            }
            _registers[15] = status;
        }

        private void ManualRead()
        {
            var chip = _frame == null || _frame.Count == 0 ? null : Selected(_frameChipSelect);
            var answer = chip?.Answer(_frame[0], 0, 0, _frameReadPosition + 4);
            uint word = 0;
            for (int i = 0; i < 4; i++)
                word |= (uint)(answer == null ? 0xFF : answer[_frameReadPosition + i]) << (8 * i);
            _frameReadPosition += 4;
            _registers[23] = word;
        }

        private int AddressCount => (int)(_registers[2] & 0xFF);
        private uint Step => _registers[30] != 0 ? _registers[30] : _registers[8];

        /// <summary>The data bytes of a register write: the address bytes, most significant first.</summary>
        private byte[] AddressBytes() =>
            Enumerable.Range(0, AddressCount).Select(i => (byte)(_registers[1] >> (8 * (AddressCount - 1 - i)))).ToArray();

        private uint Erase(Chip chip, byte opcode, uint control)
        {
            for (uint i = 0; i < _registers[7]; i++)
            {
                WriteEnable(chip, control);
                chip?.Command(opcode, _registers[1] + i * Step, Array.Empty<byte>());
                uint status = StatusCheck(chip);
                if (status != 0)
                    return status;
            }
            return 0;
        }

        private uint RegisterWrite(Chip chip, byte opcode, uint control)
        {
            WriteEnable(chip, control);
            chip?.Command(opcode, 0, AddressBytes());
            return StatusCheck(chip);
        }

        private uint PageProgram(Chip chip, byte opcode, uint control)
        {
            uint size = _registers[8];
            for (uint page = 0; page < _registers[7]; page++)
            {
                var data = new byte[size];
                Array.Fill(data, (byte)0xFF);
                Array.Copy(_targetData, Math.Min(page * size, _targetData.Length), data, 0,
                    Math.Max(0, Math.Min(size, _targetData.Length - page * size)));
                WriteEnable(chip, control);
                chip?.Command(opcode, _registers[1] + page * Step, data);
                CrcWrite(data);
                uint status = StatusCheck(chip);
                if (status != 0)
                    return status;
            }
            return 0;
        }

        private IEnumerable<byte[]> Pages(Chip chip, byte opcode)
        {
            for (uint page = 0; page < _registers[7]; page++)
                yield return Answer(chip, opcode, _registers[1] + page * Step, (int)_registers[8], log: true);
        }

        private uint Verify(Chip chip, byte opcode, bool blank)
        {
            var read = CrcRead(Pages(chip, opcode).SelectMany(p => p).ToArray());
            for (int i = 0; i < read.Length; i++)
            {
                byte expected = blank ? (byte)0xFF : i < _targetData.Length ? _targetData[i] : (byte)0xFF;
                if (read[i] != expected)
                {
                    int word = i / 4;
                    _registers[14] = (uint)word;
                    _registers[12] = Word(w => blank ? (byte)0xFF : w < _targetData.Length ? _targetData[w] : (byte)0xFF, word * 4);
                    _registers[13] = Word(w => w < read.Length ? read[w] : (byte)0xFF, word * 4);
                    return 0x80000000;
                }
            }
            return 0;
        }

        private static uint Word(Func<int, byte> at, int start)
        {
            uint value = 0;
            for (int i = 0; i < 4; i++)
                value |= (uint)at(start + i) << (8 * i);
            return value;
        }

        /// <summary>FIFO words hold their first byte in bits 0-7; a partial last word holds its bytes at the top.</summary>
        private uint FifoWrite(Chip chip, byte opcode, uint control)
        {
            int length = (int)_registers[8];
            var data = new List<byte>();
            while (data.Count < length)
            {
                int count = Math.Min(4, length - data.Count);
                uint word = _writeFifo.Count > 0 ? _writeFifo.Dequeue() : 0;
                for (int i = 0; i < count; i++)
                    data.Add((byte)(word >> (32 - 8 * count + 8 * i)));
            }
            WriteEnable(chip, control);
            chip?.Command(opcode, _registers[1], data.ToArray());
            CrcWrite(data);
            return (control & (1u << 30)) != 0 ? 0 : StatusCheck(chip);
        }

        private uint FifoRead(Chip chip, byte opcode)
        {
            var data = CrcRead(Answer(chip, opcode, _registers[1], (int)_registers[26], log: true));
            for (int start = 0; start < data.Length; start += 4)
            {
                int count = Math.Min(4, data.Length - start);
                uint word = 0;
                for (int i = 0; i < count; i++)
                    word |= (uint)data[start + i] << (32 - 8 * count + 8 * i);
                _readFifo.Enqueue(word);
            }
            return 0;
        }

        private byte[] Answer(Chip chip, byte opcode, uint address, int count, bool log)
        {
            if (chip == null)
                return Enumerable.Repeat((byte)0xFF, count).ToArray();
            return log ? chip.Read(opcode, address, AddressCount, count) : chip.Answer(opcode, address, AddressCount, count);
        }

        private void WriteEnable(Chip chip, uint control)
        {
            if ((control & 0x2) != 0)
                chip?.Command((byte)_registers[10], 0, Array.Empty<byte>());
        }

        /// <summary>
        /// Polls the status opcode of register 9: done when (status &amp; ~finished mask) == expected, an error
        /// when (status &amp; ~error mask) != 0. An instant chip never becomes done later, so not done is a timeout.
        /// </summary>
        private uint StatusCheck(Chip chip)
        {
            uint value = Answer(chip, (byte)_registers[9], 0, 1, log: false)[0];
            _registers[23] = value;
            if ((value & ~_registers[20]) != 0)
                return 0x10;
            return (value & ~_registers[19]) == _registers[18] ? 0u : 0x08u;
        }

        private uint CrcMode => (_registers[5] >> 27) & 0x7;

        private byte[] CrcRead(byte[] data)
        {
            if ((CrcMode & 0x2) != 0)
                Crc(data);
            return data;
        }

        private void CrcWrite(IEnumerable<byte> data)
        {
            if ((CrcMode & 0x1) != 0)
                Crc(data);
        }

        /// <summary>Reflected CRC-32 (polynomial 0xEDB88320), running value in register 29.</summary>
        private void Crc(IEnumerable<byte> data)
        {
            foreach (byte b in data)
            {
                _crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    _crc = (_crc & 1) != 0 ? (_crc >> 1) ^ 0xEDB88320 : _crc >> 1;
            }
            _registers[29] = _crc;
        }

        private class Register : IRegister
        {
            private readonly FpgaSocket _socket;
            private readonly int _index;

            public Register(FpgaSocket socket, int index)
            {
                _socket = socket;
                _index = index;
            }

            public uint Read() => _socket.Read(_index);
            public void Write(uint value) => _socket.Write(_index, value);

            public void WriteBitMask(uint value, int startBit, int bitCount)
            {
                uint mask = bitCount >= 32 ? uint.MaxValue : (1u << bitCount) - 1;
                Write((_socket._registers[_index] & ~(mask << startBit)) | ((value & mask) << startBit));
            }
        }

        private class Pin : IPinResource
        {
            private readonly FpgaSocket _socket;
            private bool _value = true;

            public Pin(FpgaSocket socket, string name)
            {
                _socket = socket;
                PinName = name;
            }

            public string PinName { get; }

            public void SetPin(IDut dut, IHardwareControl control, bool value)
            {
                _value = value;
                _socket.SetPin(PinName, value);
            }

            public bool ReadPin(IDut dut, IHardwareControl control) => _value;
        }
    }
}
