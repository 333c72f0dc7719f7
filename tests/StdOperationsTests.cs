/*
 * Exercises the standard operation steps directly on an FpgaSocket, without a job: supply levels,
 * the status register, RPMC key and HMAC writes, power, ID check, register clear, chip erase and
 * flash program, read, verify and blank check. Each test opens a fresh socket wrapped in
 * AlgoFpgaApiv04. It then asserts on voltages, registers, memory or the command log. RPMC payloads
 * are checked by recomputing HMAC-SHA256 values from the same key.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DorvaTix;
using DorvaTix.StdOperations;
using DorvaTix.SuperAlgo;
using HostStubs;
using ViperExceptions;
using Xunit;

namespace Tests
{
    public class StdOperationsTests
    {
        /// <summary>
        /// The one socket fills all four constructor roles of AlgoFpgaApiv04. Returning it as well
        /// lets tests read back the voltages, registers and command log that the API calls
        /// produced.
        /// </summary>
        private static (FpgaSocket Socket, AlgoFpgaApiv04 Api) Open(ChipDescription description)
        {
            var socket = new FpgaSocket(description);
            return (socket, new AlgoFpgaApiv04(socket, socket, socket, socket));
        }

        /// <summary>
        /// These defaults describe a 256 × 64 = 16384-byte user area and the chip ID that the test
        /// chips report, so IdCheckOperation passes unless a test changes ChipId.
        /// </summary>
        private static StdSpiAlgorithmSettings Settings(VoltageLevel voltage = VoltageLevel.V3_3) => new()
        {
            PageSize = 256, NumUserPages = 64, ChipId = new byte[] { 0xC4, 0x60, 0x15 }, BlankState = 0xFF,
            StatusRegisterMask = 0xFC, IoVoltage = voltage, ClockSpeed = ClockFrequency.Mhz8, EraseTimeoutMs = 1000,
        };

        [Fact]
        public void SupplyLevelsForEachIoVoltageReachTheSocket()
        {
            var (socket, api) = Open(Support.Chip("GT25Q16"));
            // Each triple is nominal, high and low, in the order the supplies array is built. For
            // example, V2_5 puts 2.5, then 2.7, then 2.3 on both Vcc and Vio.
            var expected = new Dictionary<VoltageLevel, float[]>
            {
                [VoltageLevel.V1_8] = new[] { 1.8f, 1.9f, 1.7f },
                [VoltageLevel.V2_5] = new[] { 2.5f, 2.7f, 2.3f },
                [VoltageLevel.V3_3] = new[] { 3.3f, 3.6f, 3.0f },
            };
            foreach (var (voltage, levels) in expected)
            {
                var settings = Settings(voltage);
                var supplies = new IRun[] { new SetSupplyNominal(api, settings), new SetSupplyHigh(api, settings), new SetSupplyLow(api, settings) };
                for (int i = 0; i < 3; i++)
                {
                    supplies[i].Run();
                    Assert.Equal((levels[i], levels[i]), (socket.VccVolts, socket.VioVolts));
                }
            }
        }

        [Fact]
        public void StatusRegisterProgramsVerifiesReadsAndValidates()
        {
            var (socket, api) = Open(Support.Chip("GT25Q16"));
            var settings = Settings();
            // JobOperation on the shared settings, not the step itself, selects what Run does, so
            // this one instance programs, verifies and reads below.
            var step = new StatusRegister(api, settings) { StatusReg = 0x1C };
            settings.JobOperation = JobOperation.Program;
            step.Run();
            Assert.Equal(0x1C, socket.Chip.Register(0x05)[0]);

            socket.Chip.Register(0x05)[0] = 0x3C;
            settings.JobOperation = JobOperation.Verify;
            // The chip now holds 0x3C while StatusReg is still 0x1C, so verify fails with
            // CompareError, and the following read copies 0x3C into StatusReg.
            Assert.Equal(ErrorCodes.CompareError, Assert.Throws<ViperException>(step.Run).ErrorCode);
            settings.JobOperation = JobOperation.Read;
            step.Run();
            Assert.Equal(0x3C, step.StatusReg);

            var errors = new Collection<DriverValidationError>();
            Assert.False(step.Validate(errors));
            // With the third constructor argument 0x04, StatusReg 0x03 sets only bits 0 and 1,
            // which StatusRegisterMask 0xFC excludes. The earlier call returned false. This one
            // returns true, and the collection then holds exactly these two messages in order.
            var preset = new StatusRegister(api, settings, 0x04) { StatusReg = 0x03 };
            Assert.True(preset.Validate(errors));
            Assert.Equal(2, errors.Count);
            Assert.Contains("Usable bit Mask", errors[0].Message);
            Assert.Contains("Already programmed bits", errors[1].Message);
        }

        private static byte[] Hmac(byte[] key, params byte[] message) => HMACSHA256.HashData(key, message);

        /// <summary>
        /// Builds an RpmcOperation on a 4096-byte chip whose register 96 holds the given status. A
        /// KeyStore serves as the driver's HsmCall and holds a 32-byte key under the handle the
        /// operation uses. The key is returned so expected payloads can be recomputed.
        /// </summary>
        private static (FpgaSocket Socket, RpmcOperation Operation, byte[] Key) Rpmc(string status, BceOperation bce)
        {
            var (socket, api) = Open(new ChipDescription { Size = 4096, Registers = { ["96"] = status } });
            var driver = new SuperAlgoMcxIssi { JobBceProcessEnum = bce };
            var keys = new KeyStore();
            driver.HsmCall = keys;
            var key = Support.Pattern(32, 5);
            keys.Put("key-2", key);
            var operation = new RpmcOperation(api, Settings(), driver);
            operation.PrivateRpmcKey2.Handle = "key-2";
            return (socket, operation, key);
        }

        [Fact]
        public void RpmcWritesRootKeyAndHmacUpdateFromTheKeyStore()
        {
            var (socket, operation, key) = Rpmc("80", BceOperation.BceNormalSmartBC);
            operation.Run();
            // Only opcode 0x9B commands carry these payloads. With BceNormalSmartBC there are
            // exactly two: the root key write, then the HMAC update.
            var payloads = socket.Chip.Log.Where(t => t.Opcode == 0x9B).Select(t => t.Data).ToList();
            Assert.Equal(2, payloads.Count);

            var root = payloads[0];
            Assert.Equal(new byte[] { 0x00, 0x01, 0x00 }, root.Take(3));
            Assert.Equal(key, root.Skip(3).Take(32));
            // The root payload is a 3-byte header, the 32-byte key, then the last 28 bytes of
            // HMAC(key, 9B 00 01 00), 63 bytes in all.
            Assert.Equal(Hmac(key, 0x9B, 0x00, 0x01, 0x00).Skip(4), root.Skip(35));

            var update = payloads[1];
            // The 4 bytes after the header are random, so they are read from the payload to
            // rebuild the expected MAC: HMAC keyed by HMAC(key, random) over 9B 01 01 00 followed
            // by those bytes.
            var random = update.Skip(3).Take(4).ToArray();
            Assert.Equal(new byte[] { 0x01, 0x01, 0x00 }, update.Take(3));
            var message = new byte[] { 0x9B, 0x01, 0x01, 0x00 }.Concat(random).ToArray();
            Assert.Equal(Hmac(Hmac(key, random), message), update.Skip(7));

            var (refreshed, refreshOnly, _) = Rpmc("80", BceOperation.BceNormal);
            refreshOnly.Run();
            // With BceNormal only the update (header byte 0x01) is sent, and no root key is
            // written.
            Assert.Equal(new byte[] { 0x01 }, refreshed.Chip.Log.Where(t => t.Opcode == 0x9B).Select(t => t.Data[0]));
        }

        [Fact]
        public void RpmcStatusBitsFailTheJob()
        {
            var (_, overwrite, _) = Rpmc("02", BceOperation.BceNormalSmartBC);
            Assert.Contains("Root Key Register Overwrite", Assert.Throws<ViperException>(overwrite.Run).Message);
            var (_, mismatch, _) = Rpmc("04", BceOperation.BceNormal);
            var error = Assert.Throws<ViperException>(mismatch.Run);
            Assert.Equal(ErrorCodes.RegisterWriteFailed, error.ErrorCode);
            Assert.Contains("Signature Mismatch", error.Message);

            foreach (var (bce, register) in new[] { (BceOperation.BceNormalSmartBC, "Write Root Key Register"), (BceOperation.BceNormal, "Update HMAC Register") })
            {
                // Status 01 never clears, so the operation must give up by itself. The 60-second
                // WaitAny turns a hang into a test failure. The timeout names the first register
                // written: the root key under SmartBC, the HMAC update otherwise.
                var (_, busy, _) = Rpmc("01", bce);
                var polling = Task.Run(busy.Run);
                Assert.True(Task.WaitAny(new[] { polling }, TimeSpan.FromSeconds(60)) == 0, "still polling a busy device");
                Assert.Contains(register + " timeout", polling.Exception.InnerException.Message);
            }
        }

        [Fact]
        public void RpmcSetupSendsTheTestRootKeyAndFailsOnABadStatus()
        {
            var (socket, api) = Open(new ChipDescription { Size = 4096, Registers = { ["96"] = "80" } });
            new RpmcSetup(api, Settings()).Run();
            var payloads = socket.Chip.Log.Where(t => t.Opcode == 0x9B).Select(t => t.Data).ToList();
            var rootKey = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            // RpmcSetup uses the fixed root key 00 01 … 1F and a 2-byte header. So the key sits at
            // bytes 2..33, and from 34 come the last 28 bytes of HMAC(rootKey, 9B 00 00 00).
            Assert.Equal(rootKey, payloads[0].Skip(2).Take(32));
            Assert.Equal(Hmac(rootKey, 0x9B, 0, 0, 0).Skip(4), payloads[0].Skip(34));
            var keyData = new byte[] { 0x12, 0x34, 0x56, 0x78 };
            Assert.Equal(keyData, payloads[1].Skip(2).Take(4));
            // The second payload carries fixed key data at bytes 2..5, then an HMAC keyed by
            // HMAC(rootKey, keyData) over 9B 01 00 00 followed by that data.
            Assert.Equal(Hmac(Hmac(rootKey, keyData), 0x9B, 0x01, 0x00, 0x00, 0x12, 0x34, 0x56, 0x78), payloads[1].Skip(6));

            var (_, failing) = Open(new ChipDescription { Size = 4096, Registers = { ["96"] = "06" } });
            Assert.Throws<ViperException>(new RpmcSetup(failing, Settings()).Run);
        }

        [Fact]
        public void PowerIdCheckClearAndChipErase()
        {
            var (socket, api) = Open(Support.Chip("GT25Q16"));
            var settings = Settings(VoltageLevel.V1_8);
            new PowerUpOperation(api, settings).Run();
            // PowerUp applies the settings' clock and puts the V1_8 level on both supplies.
            // PowerDown returns both supplies to 0.
            Assert.Equal((ClockFrequency.Mhz8, 1.8f, 1.8f), (api.ClockSpeed, socket.VccVolts, socket.VioVolts));
            new PowerDownOperation(api, settings).Run();
            Assert.Equal((0f, 0f), (socket.VccVolts, socket.VioVolts));

            new IdCheckOperation(api, settings).Run();
            settings.ChipId = new byte[] { 0xC4, 0x60, 0x16 };
            var wrongId = Assert.Throws<ViperException>(new IdCheckOperation(api, settings).Run);
            Assert.Equal(ErrorCodes.VerifyIdFailed, wrongId.ErrorCode);
            Assert.Contains("Expected Id: C4 60 16", wrongId.Message);
            Assert.Contains("From Chip: C4 60 15", wrongId.Message);

            socket.Chip.Register(0x05)[0] = 0x1C;
            new ClearStatusRegister(api, settings, 0).Run();
            Assert.Equal(0, socket.Chip.Register(0x05)[0]);
            var readOnly = Support.Chip("GT25Q16");
            // With Writes emptied and register 05 preset to 1C, the clear cannot change the chip,
            // and the step must throw instead of assuming it succeeded.
            readOnly.Writes.Clear();
            readOnly.Registers["05"] = "1C";
            var (_, readOnlyApi) = Open(readOnly);
            Assert.Throws<ViperException>(new ClearStatusRegister(readOnlyApi, settings, 0).Run);

            Support.Pattern(0x10000).CopyTo(socket.Chip.Memory, 0);
            new ChipErase(api, settings).Run();
            // The whole array is checked, not just the 64 KiB filled above.
            Assert.All(socket.Chip.Memory, b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void FlashRegionProgramsReadsVerifiesAndBlankChecksInSubRanges()
        {
            var (socket, api) = Open(Support.Chip("GT25Q16"));
            var settings = Settings();
            var read = new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 3, 0, 0);
            var write = new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);
            // Here Operations 0, 1 and 2 act as program, read and verify, and
            // BlankCheckOperation[0] as the blank check.
            var flash = new FlashOperationCrc32("Flash", 64, new Dictionary<string, string> { ["MaxSubRangeSize"] = "4096" }, api, settings, read, write);

            flash.BlankCheckOperation[0].Run();
            var data = Support.Pattern(10000, 3);
            flash.Operations[0].PutData(data);
            flash.Operations[0].Run();
            Assert.Equal(data, socket.Chip.Memory.Take(10000));
            Assert.All(socket.Chip.Memory.Skip(10000).Take(16384 - 10000), b => Assert.Equal(0xFF, b));
            // ProgrammedBytes counts the full 16384-byte area although only 10000 bytes were
            // supplied. The tail stays at 0xFF.
            Assert.Equal(16384, settings.ProgrammedBytes);

            flash.Operations[1].Run();
            Assert.Equal(socket.Chip.Memory.Take(16384), flash.Operations[1].GetData(null));

            flash.Operations[2].PutData(data);
            flash.Operations[2].Run();
            socket.Chip.Memory[0x2345] ^= 0x01;
            var mismatch = Assert.Throws<ViperException>(flash.Operations[2].Run);
            Assert.Equal(ErrorCodes.CompareError, mismatch.ErrorCode);
            // The bit flipped at 0x2345 is reported as the aligned 4-byte range 0x2344 to 0x2347.
            Assert.Contains("0x2344 to 0x2347", settings.Failures);

            var notBlank = Assert.Throws<ViperException>(flash.BlankCheckOperation[0].Run);
            // The first programmed word is no longer blank, so the blank check reports 0x0 to 0x3.
            Assert.Contains("0x0 to 0x3", notBlank.Message);
        }
    }
}
