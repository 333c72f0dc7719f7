/*
 * Runs the FPGA SPI API against the FpgaSocket stub, with one socket object filling all four
 * hardware roles. Each test writes bytes into the stub chip's memory or registers and drives the
 * API. It then asserts on the chip state, the response flags and the messages. Mismatch and
 * blank-check failures are reported as four-byte word ranges. This follows from the stub's Verify,
 * which records the word index of the first bad byte.
 */
using AlgoApi;
using HostStubs;
using ViperExceptions;
using Xunit;

namespace Tests
{
    public class AlgoApiTests
    {
        /// <summary>
        /// Each call builds a fresh socket, so tests share no chip state. The base AlgoFpgaApi is
        /// built separately wherever a test compares the two API classes.
        /// </summary>
        private static (FpgaSocket Socket, IAlgoFpgaV04 Api) Open(string chip)
        {
            var socket = new FpgaSocket(Support.Chip(chip));
            return (socket, new AlgoFpgaApiv04(socket, socket, socket, socket));
        }

        private static readonly SQspiCommandParameters Read = new("Read", 0x03, 1, 1, 1, 3, 0, 0);
        private static readonly SQspiCommandParameters Program = new("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);
        private static readonly SQspiCommandParameters Erase4K = new("Erase 4K", 0x20, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

        [Fact]
        public void JedecIdIsReadByOpcodeAndByCommandDescription()
        {
            var (_, api) = Open("GT25Q16");
            Assert.Equal(new byte[] { 0xC4, 0x60, 0x15 }, api.ReadSpecialData(0x9F, 3, 10).ResponseData);
            var details = api.ReadSpecialData(new SQspiCommandParameters("Id", 0x9F, 1, 1, 1, 0, 0, 0), 3, 10, 0);
            Assert.Equal(spiApiResponseStatus.Success, details.Status);
            Assert.Equal(new byte[] { 0xC4, 0x60, 0x15 }, details.ResponseData);
        }

        [Fact]
        public void SpecialMemoryWritesAndReadsMultiByteCommands()
        {
            var (socket, api) = Open("IS25LP016D");
            // The byte written with opcode 0x63 must come back through opcode 0x61, with the same
            // wait and retry arguments on both calls.
            Assert.False(api.WriteSpecialMemory(new byte[] { 0x63 }, new byte[] { 0x5A }, 10, 0).Fail);
            Assert.Equal(0x5A, api.ReadSpecialMemory(new byte[] { 0x61 }, 1, 10, 0).ResponseData[0]);
            var uniqueId = api.ReadSpecialMemory(new byte[] { 0x4B, 0, 0, 0, 0xFF }, 16, 4, 0);
            // The unique ID the API returns must match the stub chip's register 0x4B content byte
            // for byte.
            Assert.Equal(socket.Chip.Register(0x4B), uniqueId.ResponseData);
        }

        [Fact]
        public void RegistersAreWrittenWithOneTwoAndFourBytes()
        {
            var (socket, api) = Open("IS25LP016D");
            Assert.False(api.WriteRegister(new SQspiCommandParameters("SR", 0x01, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFC), 0x1C).Fail);
            Assert.Equal(0x1C, api.ReadSpecialData(0x05, 1, 10).ResponseData[0]);
            // The four-byte value 0x11223344 is expected back most significant byte first, as 11
            // 22 33 44.
            Assert.False(api.WriteRegister(new SQspiCommandParameters("AutoBoot", 0x15, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE), 0x11223344, 4).Fail);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, api.ReadSpecialData(0x14, 4, 10).ResponseData);

            var (mx, mxApi) = Open("MX25V1645F");
            // The two-byte value 0x4008 is split across two chip registers. Its high byte 0x40
            // goes to register 0x05 and its low byte 0x08 to register 0x15.
            mxApi.WriteRegister(new SQspiCommandParameters("SR+CR", 0x01, 1, 1, 1, 2, 0, 0, 5, 6, 0xFFFFFFFE), 0x4008, 2);
            Assert.Equal(new byte[] { 0x40 }, mx.Chip.Register(0x05));
            Assert.Equal(new byte[] { 0x08 }, mx.Chip.Register(0x15));
        }

        [Fact]
        public void EraseThenBlankCheckAndABlankCheckFailingOnAProgrammedByte()
        {
            var (socket, api) = Open("GT25Q16");
            // The first 0x4000 bytes are filled with a pattern that is not all 0xFF. This lets the
            // later assertions tell erased sectors from untouched ones.
            Support.Pattern(0x4000).CopyTo(socket.Chip.Memory, 0);
            var baseApi = new AlgoFpgaApi(socket, socket, socket, socket);
            Assert.False(baseApi.EraseDevice(Erase4K, 1, 0x1000, 0x1000).Fail);
            Assert.False(baseApi.EndVerifyData(1000).Fail);
            Assert.False(api.EraseDevice(Erase4K, 2, 0x1000, 0x2000, 0x1000).Fail);
            Assert.False(api.EndVerifyData(1000).Fail);
            // Together the two erases must blank 0x1000 to 0x3FFF while leaving the first sector
            // programmed. This shows the base API erased one sector and the v04 call erased two.
            Assert.All(socket.Chip.Memory.Skip(0x1000).Take(0x3000), b => Assert.Equal(0xFF, b));
            Assert.Contains(socket.Chip.Memory.Take(0x1000), b => b != 0xFF);

            // Twelve blocks of 0x400 starting at 0x1000 span exactly the 0x3000 erased bytes, so
            // this blank check passes.
            Assert.False(api.BlankCheckDevice(Read, 12, 0x400, 0x1000).Fail);
            var failed = api.BlankCheckDevice(Read, 1, 0x1000, 0);
            Assert.True(failed.Fail);
            // The first non-0xFF byte is rounded down to a multiple of four. The failure message
            // names that whole word, for example 0x2 becomes 0x0 to 0x3.
            int first = Array.FindIndex(socket.Chip.Memory, b => b != 0xFF) / 4 * 4;
            Assert.Contains($"0x{first:X} to 0x{first + 3:X}", failed.ResponseString);
            // An erase starting at 0x1002, which is not on a 0x1000 boundary, is expected to fail.
            Assert.True(api.EraseDevice(Erase4K, 1, 0x1002, 0, 0x1000).Fail);
        }

        [Fact]
        public void PagesProgramFromTargetDataReadBackAndVerifyWithTheMismatchAddress()
        {
            var (socket, api) = Open("GT25Q16");
            var data = Support.Pattern(1024);
            api.SetTargetData(data.Length, data);
            Assert.False(api.BeginWriteData(Program, 4, 256, 4, 256).Fail);
            Assert.False(api.EndVerifyData(1000).Fail);
            // Programming starts at page 4 of 256 bytes, so the 1024 bytes land at offset 1024.
            Assert.Equal(data, socket.Chip.Memory.Skip(1024).Take(1024));

            var read = new byte[1024];
            api.ReadData(Read, 4, 4, 256, 256, read, 1000);
            Assert.Equal(data, read);
            var baseRead = new byte[512];
            // The base API takes one fewer size argument. Its two pages must equal the first 512
            // pattern bytes.
            new AlgoFpgaApi(socket, socket, socket, socket).ReadData(Read, 4, 2, 256, baseRead, 1000);
            Assert.Equal(data.Take(512), baseRead);

            Assert.False(api.BeginVerifyData(Read, 4, 256, 256, 4, 256).Fail);
            Assert.False(api.EndVerifyData(1000).Fail);
            // Flipping the byte at page offset 0x41 of the region that starts at 0x400 puts the
            // error at 0x441. That byte lies in the word 0x440 to 0x443, which the message must
            // name.
            socket.Chip.Memory[1024 + 0x41] ^= 0xFF;
            api.BeginVerifyData(Read, 4, 256, 256, 4, 256);
            var mismatch = api.EndVerifyData(1000);
            Assert.True(mismatch.Fail);
            Assert.Contains("0x440 to 0x443", mismatch.ResponseString);
        }

        [Fact]
        public void FifoWritesAndReadsMoreThanOnePage()
        {
            var (socket, api) = Open("GT25Q16");
            var data = Support.Pattern(515);
            // 515 bytes is more than two pages and not a multiple of four, as 515 = 128 × 4 + 3.
            // The last FIFO word therefore carries only three bytes, which the stub packs at the
            // top of the word.
            Assert.False(api.WriteCmdFifoData(Program, 0x300, data, true, true).Fail);
            Assert.Equal(data, socket.Chip.Memory.Skip(0x300).Take(515));
            // 5 × 103 = 515, so the FIFO read covers exactly the bytes just written.
            var response = api.ReadDataFifo(Read, 0x300, 5, 103, out var read);
            Assert.False(response.Fail);
            Assert.Equal(data, read);
        }

        [Fact]
        public void SocketCrcOfDataReadIsTheCrc32OfThatData()
        {
            var (socket, api) = Open("GT25Q16");
            var data = Support.Pattern(2048, 7);
            data.CopyTo(socket.Chip.Memory, 0);
            // The CRC is preloaded with 0xFFFFFFFF and accumulates only on reads.
            api.SetCrcLoadValue(0xFFFFFFFF, DutCrcMode.CrcOnRead);
            api.ReadData(Read, 0, 8, 256, 256, new byte[2048], 1000);
            // The stub keeps the running reflected CRC without a final inversion. The result is
            // therefore complemented before it is compared with Support.Crc32.
            Assert.Equal(Support.Crc32(data), ~(uint)api.GetCrcResultRegisterValue());
        }

        [Fact]
        public void BareCommandsClocksChipSelect2PinsAndSupplies()
        {
            var (socket, api) = Open("GT25Q16");
            Support.Pattern(0x2000).CopyTo(socket.Chip.Memory, 0);
            api.SetTargetData(0x400, socket.Chip.Memory);
            Assert.False(api.BeginVerifyData(Read, 4, 256, 256, 0, 256).Fail);
            Assert.False(api.EndVerifyData(1000).Fail);
            // A bare 0x06 must leave 0x02 in the status register read through 0x05.
            Assert.False(api.SendCommand(out _, 0x06));
            Assert.Equal(0x02, api.ReadSpecialData(0x05, 1, 10).ResponseData[0]);
            // The bare 0x20 command at 0x1000 with three address bytes blanks one 0x1000-byte
            // sector. The 0xC7 command afterwards blanks the whole memory.
            Assert.False(api.SendCommand(out _, 0x20, 0x1000, 3));
            Assert.All(socket.Chip.Memory.Skip(0x1000).Take(0x1000), b => Assert.Equal(0xFF, b));
            Assert.False(api.SendCommandFlexWidth(out _, 0xC7, 0, 0, DataBusWidth.Bit4, 0));
            Assert.All(socket.Chip.Memory, b => Assert.Equal(0xFF, b));

            api.ClockSpeed = ClockFrequency.Mhz50;
            // An undefined ClockFrequency value throws, and the speed set before it stays in
            // place.
            Assert.Throws<ArgumentException>(() => api.ClockSpeed = (ClockFrequency)99);
            Assert.Equal(ClockFrequency.Mhz50, api.ClockSpeed);

            api.EnableChipSelect2(true);
            // With chip select 2 enabled, the chip wired to select 1 does not answer. The stub's
            // Answer then returns 0xFF for every byte.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, api.ReadSpecialData(0x9F, 3, 10).ResponseData);
            var description = Support.Chip("GT25Q16");
            description.ChipSelect = 2;
            var cs2 = new FpgaSocket(description);
            IAlgoApi cs2Api = new AlgoFpgaApiv04(cs2, cs2, cs2, cs2);
            cs2Api.EnableChipSelect2(true);
            Assert.Equal(new byte[] { 0xC4, 0x60, 0x15 }, cs2Api.ReadSpecialData(0x9F, 3, 10).ResponseData);

            api.SetPin("EX5", false);
            Assert.False(api.ReadPin("EX5"));
            // A pin name the socket does not have reads false.
            Assert.False(api.ReadPin("EX99"));
            api.VccPowerUp(3.3f);
            api.VioPowerUp(1.8f);
            Assert.Equal((3.3f, 1.8f), (socket.VccVolts, socket.VioVolts));
            api.VccPowerDown();
            api.VioPowerDown();
            Assert.Equal((0f, 0f), (socket.VccVolts, socket.VioVolts));
        }

        /// <summary>
        /// Exists only so a test can set PinResourceFilter through the constructor.
        /// </summary>
        private class Framework : FpgaApiFramework
        {
            public Framework(params string[] filter) => PinResourceFilter = filter;
        }

        [Fact]
        public void ContinuityAndEmptySocketTestsAfterInitDut()
        {
            var description = Support.Chip("GT25Q16");
            // The stub reports as open only those pins named in OpenPins that are among the pins
            // it is asked to check.
            description.OpenPins = new[] { "EX1", "EX10" };
            var socket = new FpgaSocket(description);
            var skipping = new Framework("EX1&SKIP", "EX9", "EX11");
            skipping.InitDut(socket, socket, socket, socket);
            Assert.IsType<AlgoFpgaApi>(skipping.FpgaApi);
            // EX1 carries the &SKIP suffix and EX10 is not in the filter, so no open pin is found
            // and the test returns false.
            Assert.False(skipping.DoContinuityTest());

            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to check the failure text. The original writer is
            // restored before the assertions, so other output is not lost.
            Console.SetOut(output);
            var checking = new Framework("EX1&SKIP", "EX10");
            checking.InitDut(socket, socket, socket, socket);
            // EX10 is checked this time. Its open result makes the test return true, print "EX10 -
            // D1" and set the socket display to Failed.
            Assert.True(checking.DoContinuityTest());
            Console.SetOut(console);
            Assert.Contains("EX10 - D1", output.ToString());
            Assert.Equal(DataIO.Viper.DriverInterface.Driver.DutState.Failed, socket.Display);

            var wrongSuffix = new Framework("EX1&OFF");
            wrongSuffix.InitDut(socket, socket, socket, socket);
            // A filter suffix other than &SKIP makes the continuity test throw.
            Assert.Throws<ViperException>(() => wrongSuffix.DoContinuityTest());

            Assert.False(checking.DoEmptySocketTest());
            // A ChipDescription with Size 0 gives the stub a null Chip, so the empty-socket test
            // reports true.
            var empty = new FpgaSocket(new ChipDescription());
            var framework = new Framework();
            framework.InitDut(empty, empty, empty, empty);
            Assert.True(framework.DoEmptySocketTest());
        }
    }
}
