using HostStubs;

namespace Tests
{
    internal static class Support
    {
        /// <summary>The folder of the chip descriptions, found from the test binaries upwards.</summary>
        public static string ChipsFolder
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "chips")))
                    dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs", "chips");
            }
        }

        public static string ChipFile(string name) => Path.Combine(ChipsFolder, name + ".json");

        public static ChipDescription Chip(string name) => ChipDescription.Load(ChipFile(name));

        public static byte[] Pattern(int length, int seed = 1)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>CRC-32 (IEEE) of data, the reference for the socket's CRC engine.</summary>
        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
