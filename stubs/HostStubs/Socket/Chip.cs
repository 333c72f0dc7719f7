// Stand-in for the serial flash chip in the programmer's socket: a memory array, its registers and,
// for Giantec parts, its security registers, loaded from a description file in stubs/chips.
// Not a model of any one part's timing: every command finishes at once.
using System.Text.Json;

namespace HostStubs
{
    /// <summary>One transaction the chip saw: opcode, address and the bytes written or read.</summary>
    public record Transaction(byte Opcode, uint Address, byte[] Data);

    /// <summary>The description file of one chip (see stubs/chips).</summary>
    public class ChipDescription
    {
        public string Name { get; set; }
        /// <summary>Array size in bytes; 0 means the socket is empty.</summary>
        public long Size { get; set; }
        /// <summary>Read opcode (hex) to the bytes it answers (hex, space separated).</summary>
        public Dictionary<string, string> Registers { get; set; } = new();
        /// <summary>Write opcode to the registers its data bytes go to, in order; a name given n times takes n bytes.</summary>
        public Dictionary<string, string[]> Writes { get; set; } = new();
        /// <summary>Opcode without data that sets bits in registers: opcode to (register to bits).</summary>
        public Dictionary<string, Dictionary<string, string>> Locks { get; set; } = new();
        /// <summary>Register to the bits that stay set once set.</summary>
        public Dictionary<string, string> OneTime { get; set; } = new();
        /// <summary>Start addresses (hex) of the security registers (0x42 program, 0x48 read, 0x44 erase).</summary>
        public string[] SecurityRegisters { get; set; } = Array.Empty<string>();
        public int SecurityRegisterSize { get; set; }
        public string[] OpenPins { get; set; } = Array.Empty<string>();
        /// <summary>Optional image file loaded into the array, relative to the description.</summary>
        public string Image { get; set; }
        /// <summary>The chip select (1 or 2) the chip sits on.</summary>
        public int ChipSelect { get; set; } = 1;

        public static ChipDescription Load(string path)
        {
            var description = JsonSerializer.Deserialize<ChipDescription>(File.ReadAllText(path));
            if (description.Image != null)
                description.Image = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), description.Image);
            return description;
        }

        public static byte[] Bytes(string hex) =>
            hex.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
    }

    public class Chip
    {
        private readonly ChipDescription _description;
        private readonly Dictionary<byte, byte[]> _registers = new();
        private readonly List<uint> _securityStarts = new();
        private readonly List<byte[]> _securityData = new();
        private bool _writeEnabled;

        public byte[] Memory { get; }
        public List<Transaction> Log { get; } = new();

        public Chip(ChipDescription description)
        {
            _description = description;
            Memory = new byte[description.Size];
            Array.Fill(Memory, (byte)0xFF);
            if (description.Image != null)
            {
                var image = File.ReadAllBytes(description.Image);
                Array.Copy(image, Memory, Math.Min(image.Length, Memory.Length));
            }
            foreach (var register in description.Registers)
                _registers[Convert.ToByte(register.Key, 16)] = ChipDescription.Bytes(register.Value);
            foreach (var start in description.SecurityRegisters)
            {
                var data = new byte[description.SecurityRegisterSize];
                Array.Fill(data, (byte)0xFF);
                _securityStarts.Add(Convert.ToUInt32(start, 16));
                _securityData.Add(data);
            }
        }

        /// <summary>The bytes of register opcode, as the chip holds them now.</summary>
        public byte[] Register(byte opcode) => _registers[opcode];

        /// <summary>The security register whose start address is given, or null.</summary>
        public byte[] SecurityRegister(uint start)
        {
            int index = _securityStarts.IndexOf(start);
            return index < 0 ? null : _securityData[index];
        }

        /// <summary>Answers count bytes to a read opcode without logging it (as a status poll).</summary>
        public byte[] Answer(byte opcode, uint address, int addressCount, int count)
        {
            var data = new byte[count];
            Array.Fill(data, (byte)0xFF);
            if (_registers.TryGetValue(opcode, out var register))
            {
                Array.Copy(register, data, Math.Min(count, register.Length));
                if (opcode == 0x05 && count > 0 && _writeEnabled)
                    data[0] |= 0x02;
            }
            else if (opcode == 0x48 && _securityStarts.Count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var (bytes, offset) = FindSecurity(address + (uint)i);
                    if (bytes != null)
                        data[i] = bytes[offset];
                }
            }
            else if (addressCount > 0 && Memory.Length > 0)
            {
                for (int i = 0; i < count; i++)
                    data[i] = Memory[(address + i) % Memory.Length];
            }
            return data;
        }

        public byte[] Read(byte opcode, uint address, int addressCount, int count)
        {
            var data = Answer(opcode, address, addressCount, count);
            Log.Add(new Transaction(opcode, address, data));
            return data;
        }

        /// <summary>Runs a command that writes: write enable, register writes, locks, program and erase.</summary>
        public void Command(byte opcode, uint address, byte[] data)
        {
            Log.Add(new Transaction(opcode, address, data));
            string key = opcode.ToString("X2");
            if (opcode == 0x06)
            {
                _writeEnabled = true;
                return;
            }
            if (_description.Writes.TryGetValue(key, out var targets))
            {
                var filled = new Dictionary<byte, int>();
                for (int i = 0; i < data.Length && i < targets.Length; i++)
                {
                    byte target = Convert.ToByte(targets[i], 16);
                    filled.TryGetValue(target, out int position);
                    StoreRegister(target, position, data[i]);
                    filled[target] = position + 1;
                }
            }
            else if (_description.Locks.TryGetValue(key, out var locks))
            {
                foreach (var lockBits in locks)
                {
                    byte target = Convert.ToByte(lockBits.Key, 16);
                    StoreRegister(target, 0, (byte)(_registers[target][0] | Convert.ToByte(lockBits.Value, 16)));
                }
            }
            else if (opcode == 0x42 && _securityStarts.Count > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    var (bytes, offset) = FindSecurity(address + (uint)i);
                    if (bytes != null)
                        bytes[offset] &= data[i];
                }
            }
            else if (opcode == 0x44 && _securityStarts.Count > 0)
            {
                var (bytes, _) = FindSecurity(address);
                if (bytes != null)
                    Array.Fill(bytes, (byte)0xFF);
            }
            else if (opcode == 0x02)
            {
                for (int i = 0; i < data.Length; i++)
                    Memory[(address + i) % Memory.Length] &= data[i];
            }
            else if (opcode == 0x20 || opcode == 0xD8 || opcode == 0xDC)
            {
                long blockSize = opcode == 0x20 ? 0x1000 : 0x10000;
                long start = (address % Memory.Length) / blockSize * blockSize;
                Array.Fill(Memory, (byte)0xFF, (int)start, (int)Math.Min(blockSize, Memory.Length - start));
            }
            else if (opcode == 0xC7 || opcode == 0x60)
            {
                Array.Fill(Memory, (byte)0xFF);
            }
            else
            {
                return;
            }
            _writeEnabled = false;
        }

        private void StoreRegister(byte register, int position, byte value)
        {
            var bytes = _registers[register];
            if (position >= bytes.Length)
                return;
            if (_description.OneTime.TryGetValue(register.ToString("X2"), out var oneTime) && position == 0)
                value |= (byte)(bytes[0] & Convert.ToByte(oneTime, 16));
            bytes[position] = value;
        }

        private (byte[] Bytes, int Offset) FindSecurity(uint address)
        {
            for (int i = 0; i < _securityStarts.Count; i++)
            {
                if (address >= _securityStarts[i] && address < _securityStarts[i] + _securityData[i].Length)
                    return (_securityData[i], (int)(address - _securityStarts[i]));
            }
            return (null, 0);
        }
    }
}
