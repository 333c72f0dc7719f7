using System.Reflection;
using AlgoApi;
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

        /// <summary>
        /// The socket driver api, except that a FIFO read of opcode fails as a state machine timeout
        /// reports it: Fail set and no data unpacked.
        /// </summary>
        public static IAlgoFpgaV04 FailingFifoReads(IAlgoFpgaV04 api, byte opcode)
        {
            var proxy = DispatchProxy.Create<IAlgoFpgaV04, FailingFifoReadProxy>();
            ((FailingFifoReadProxy)(object)proxy).Init(api, opcode);
            return proxy;
        }

        public class FailingFifoReadProxy : DispatchProxy
        {
            private IAlgoFpgaV04 _api;
            private byte _opcode;

            internal void Init(IAlgoFpgaV04 api, byte opcode) => (_api, _opcode) = (api, opcode);

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name != nameof(IAlgoFpgaV04.ReadDataFifo) || ((SQspiCommandParameters)args[0]).Instruction != _opcode)
                    return method.Invoke(_api, args);
                args[4] = new byte[(uint)args[2] * (uint)args[3]];
                return new spiApiResponse { Fail = true, ResponseString = "State machine Timeout ERROR" };
            }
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
