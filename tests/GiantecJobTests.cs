/*
 * Runs the four Giantec GT25 drivers through JobRunner on stub sockets, covering program, verify
 * and read jobs. It also runs some single steps directly. A test seeds chip memory, status
 * registers or security registers before a job, then checks memory, the chip's command log,
 * DeviceInfo text or the ViperException error code. Region 0 is main memory, and regions 1 to 3
 * are security registers. On GT25Q16 these sit at 0x1000, 0x2000 and 0x3000; on GT25Q128 they run
 * downward from 0xFFF000. Optional callbacks set the status-register values the job should leave
 * in the chip.
 */
using AlgoApi;
using AlgoFoundation;
using AlgoGianGt25;
using Host;
using HostStubs;
using ViperExceptions;
using Xunit;
using static Tests.HostJobTests;

namespace Tests
{
    public class GiantecJobTests
    {
        /// <summary>
        /// Driver type names JobRunner uses to choose which driver a job runs.
        /// </summary>
        private const string Gt25 = "AlgoGianGt25.AlgoGt25";
        private const string DxxE = "AlgoGianGt25.AlgoGt25DxxE.AlgoGt25DxxE";
        private const string Gt25Q = "AlgoGianGt25.AlgoGt25Q.AlgoGt25Q";
        private const string QxxH = "AlgoGianGt25.AlgoGt25QxxH.AlgoGt25QxxH";

        /// <summary>The user's status register 2 setting, keeping the lock bits the chip has.</summary>
        private static Action<DorvaTix.BaseAlgo> StatusRegister2(byte value) =>
            d => ((AlgoGt25StatusRegister3Bytes)d.PostRegionOperations[0]).StatusReg2 = value;

        /// <summary>
        /// ToDictionary throws when the same region number appears twice. Each region's data goes
        /// to its own temp file.
        /// </summary>
        private static Dictionary<int, string> Regions(params (int Region, byte[] Data)[] regions) =>
            regions.ToDictionary(r => r.Region, r => TempFile(r.Data));

        [Fact]
        public void Gt25ProgramsWithEitherEraseChoiceVerifiesAndReads()
        {
            var image = Support.Pattern(20000, 31);
            // The same program job is run once with each of the erase choices 4 and 3, each time
            // on a fresh socket.
            foreach (int bce in new[] { 4, 3 })
            {
                var job = new JobRunner(Gt25, Support.Chip("GT25D05E"));
                // 0xF000 lies beyond the 20000-byte (0x4E20) image. Its 0xFF afterwards shows that
                // the erase reached outside the programmed range.
                job.Socket.Chip.Memory[0xF000] = 0x00;
                // The status register starts at 0x1C and must end at the 0x0C set through the
                // post-region operation.
                job.Socket.Chip.Register(0x05)[0] = 0x1C;
                job.Run("program", bce, Regions((0, image)), d => ((DorvaTix.StdOperations.StatusRegister)d.PostRegionOperations[0]).StatusReg = 0x0C);
                Assert.Equal(image, job.Socket.Chip.Memory.Take(image.Length));
                Assert.Equal(0xFF, job.Socket.Chip.Memory[0xF000]);
                Assert.Equal(0x0C, job.Socket.Chip.Register(0x05)[0]);
                Assert.Contains("\"Pages\":\"60 10\",\"ProgFailCount\":\"00010000\"", job.DeviceInfo);
            }

            var description = Support.Chip("GT25D05E");
            description.Image = TempFile(image);
            new JobRunner(Gt25, description).Run("verify", 0, Regions((0, image)));
            var output = TempFile();
            new JobRunner(Gt25, description).Run("read", 0, new Dictionary<int, string> { [0] = output });
            // Only the image's length is compared, since the output file may hold more of the
            // chip.
            Assert.Equal(image, File.ReadAllBytes(output).Take(image.Length));
        }

        [Fact]
        public void DxxEProgramsWithItsUniqueIdStatusRegistersAnd64KErase()
        {
            var image = Support.Pattern(100000, 32);
            var job = new JobRunner(DxxE, Support.Chip("GT25D20E"));
            // A byte outside the 100000-byte image is zeroed, so its 0xFF afterwards proves the
            // erase covered it.
            job.Socket.Chip.Memory[0x3FFFF] = 0x00;
            job.Socket.Chip.Register(0x05)[0] = 0x60;
            job.Run("program", 4, Regions((0, image)), d => ((AlgoGt25StatusRegister)d.PostRegionOperations[0]).StatusReg1 = 0x1C);
            var chip = job.Socket.Chip;
            Assert.Equal(image, chip.Memory.Take(image.Length));
            Assert.Equal(0xFF, chip.Memory[0x3FFFF]);
            // The log must show an 0xD8 erase and a write of 0x00 through 0x01, alongside the
            // final status value 0x1C.
            Assert.Contains(chip.Log, t => t.Opcode == 0xD8);
            Assert.Contains(chip.Log, t => t.Opcode == 0x01 && t.Data.SequenceEqual(new byte[] { 0x00 }));
            Assert.Equal(0x1C, chip.Register(0x05)[0]);
            Assert.Contains("\"uniqueId\":\"20 21 22 23 24 25 26 27\",\"startStatus1\":\"60\",\"finishStatus1\":\"1C\",\"programmedBytes\":\"00040000\"", job.DeviceInfo);

            var description = Support.Chip("GT25D20E");
            description.Image = TempFile(image);
            description.Registers["05"] = "0C";
            var read = new JobRunner(DxxE, description);
            var output = TempFile();
            read.Run("read", 0, new Dictionary<int, string> { [0] = output });
            Assert.Equal(image, File.ReadAllBytes(output).Take(image.Length));
            // In a read job, the status value seeded in the description through register 05 must
            // appear in the driver's post-region operation.
            Assert.Equal(0x0C, ((AlgoGt25StatusRegister)read.Driver.PostRegionOperations[0]).StatusReg1);
        }

        [Fact]
        public void Gt25QProgramsFlashAndSecurityRegistersAndReadsThemBack()
        {
            var image = Support.Pattern(5000, 33);
            var otp1 = Support.Pattern(1024, 34);
            var otp3 = Support.Pattern(700, 35);
            var job = new JobRunner(Gt25Q, Support.Chip("GT25Q16"));
            var chip = job.Socket.Chip;
            // Security register 2 is not in the job, so its zeroed byte must survive both the
            // erase and the programming.
            chip.SecurityRegister(0x2000)[5] = 0x00;
            chip.Register(0x35)[0] = 0x10;
            chip.Register(0x15)[0] = 0x63;
            // Region 3 is given only 700 bytes, so just that prefix of its security register is
            // compared.
            job.Run("program", 4, Regions((0, image), (1, otp1), (3, otp3)), StatusRegister2(0x10));
            Assert.Equal(image, chip.Memory.Take(image.Length));
            Assert.Equal(otp1, chip.SecurityRegister(0x1000));
            Assert.Equal(otp3, chip.SecurityRegister(0x3000).Take(700));
            Assert.Equal(0x00, chip.SecurityRegister(0x2000)[5]);
            // The job must leave status registers 05, 35 and 15 at 00, 10 and 40, starting from 35
            // = 0x10 and 15 = 0x63.
            Assert.Equal(new byte[] { 0x00, 0x10, 0x40 }, new[] { chip.Register(0x05)[0], chip.Register(0x35)[0], chip.Register(0x15)[0] });
            Assert.Contains(chip.Log, t => t.Opcode == 0x11 && t.Data.SequenceEqual(new byte[] { 0x00 }));
            Assert.Contains("\"ProgTime\":\"00200800\"", job.DeviceInfo);

            var description = Support.Chip("GT25Q16");
            description.Registers["05"] = "0C";
            var verify = new JobRunner(Gt25Q, description);
            otp1.CopyTo(verify.Socket.Chip.SecurityRegister(0x1000), 0);
            verify.Run("verify", 0, Regions((1, otp1)), d => ((AlgoGt25StatusRegister3Bytes)d.PostRegionOperations[0]).StatusReg1 = 0x0C);
            Assert.Contains("\"SrBeforeServer\":\"0C\"", verify.DeviceInfo);

            var read = new JobRunner(Gt25Q, description);
            otp1.CopyTo(read.Socket.Chip.SecurityRegister(0x1000), 0);
            var output = TempFile();
            read.Run("read", 0, new Dictionary<int, string> { [1] = output });
            Assert.Equal(otp1, File.ReadAllBytes(output));
        }

        [Fact]
        public void SecurityRegisterProtectionDependsOnTheRegistersToProgram()
        {
            var description = Support.Chip("GT25Q16");
            description.Registers["35"] = "10";
            // On GT25Q16, bit 0x10 of register 0x35 locks security register 2. Programming region
            // 2 fails with OtpAlreadyProtectedError, while regions 1 and 3 still program.
            var locked = Assert.Throws<ViperException>(() => new JobRunner(Gt25Q, description).Run("program", 3, Regions((2, new byte[16]))));
            Assert.Equal(ErrorCodes.OtpAlreadyProtectedError, locked.ErrorCode);
            new JobRunner(Gt25Q, description).Run("program", 3, Regions((1, new byte[16]), (3, new byte[16])), StatusRegister2(0x10));

            var qxxh = Support.Chip("GT25Q128");
            qxxh.Registers["35"] = "20";
            // On GT25Q128, bit 0x20 locks region 1, so programming region 1 throws while region 3
            // programs.
            Assert.Throws<ViperException>(() => new JobRunner(QxxH, qxxh).Run("program", 3, Regions((1, new byte[16]))));
            new JobRunner(QxxH, qxxh).Run("program", 3, Regions((3, new byte[16])), StatusRegister2(0x20));
        }

        [Fact]
        public void EraseWithOtpSupportSkipsLockedSecurityRegisters()
        {
            var gt25q = new JobRunner(Gt25Q, Support.Chip("GT25Q16"));
            gt25q.Socket.Chip.Register(0x35)[0] = 0x10;
            gt25q.Socket.Chip.Memory[0x1FFFFF] = 0;
            foreach (uint start in new uint[] { 0x1000, 0x2000, 0x3000 })
                gt25q.Socket.Chip.SecurityRegister(start)[0] = 0;
            // Erase choice 1 with no region files only erases. The locked register, 0x2000 here
            // and 0xFFF000 on GT25Q128, keeps its zero byte, and the others return to 0xFF.
            gt25q.Run("program", 1, new Dictionary<int, string>(), StatusRegister2(0x10));
            Assert.Equal(0xFF, gt25q.Socket.Chip.Memory[0x1FFFFF]);
            Assert.Equal(new byte[] { 0xFF, 0x00, 0xFF }, new uint[] { 0x1000, 0x2000, 0x3000 }.Select(s => gt25q.Socket.Chip.SecurityRegister(s)[0]));

            var qxxh = new JobRunner(QxxH, Support.Chip("GT25Q128"));
            qxxh.Socket.Chip.Register(0x35)[0] = 0x20;
            qxxh.Socket.Chip.Memory[0xFFFFFF] = 0;
            foreach (uint start in new uint[] { 0xFFF000, 0xFFE000, 0xFFD000 })
                qxxh.Socket.Chip.SecurityRegister(start)[0] = 0;
            qxxh.Run("program", 1, new Dictionary<int, string>(), StatusRegister2(0x20));
            Assert.Equal(0xFF, qxxh.Socket.Chip.Memory[0xFFFFFF]);
            Assert.Equal(new byte[] { 0x00, 0xFF, 0xFF }, new uint[] { 0xFFF000, 0xFFE000, 0xFFD000 }.Select(s => qxxh.Socket.Chip.SecurityRegister(s)[0]));
        }

        [Fact]
        public void QxxHProgramsVerifiesAndReadsASecurityRegister()
        {
            var otp2 = Support.Pattern(512, 36);
            var job = new JobRunner(QxxH, Support.Chip("GT25Q128"));
            job.Run("program", 4, Regions((2, otp2)));
            Assert.Equal(otp2, job.Socket.Chip.SecurityRegister(0xFFE000));
            // No status callback is given, so register 0x35 ends at 0x00 with no lock bit set.
            Assert.Equal(0x00, job.Socket.Chip.Register(0x35)[0]);

            var description = Support.Chip("GT25Q128");
            var read = new JobRunner(QxxH, description);
            otp2.CopyTo(read.Socket.Chip.SecurityRegister(0xFFE000), 0);
            var output = TempFile();
            read.Run("read", 0, new Dictionary<int, string> { [2] = output });
            Assert.Equal(otp2, File.ReadAllBytes(output));

            var verify = new JobRunner(QxxH, description);
            otp2.CopyTo(verify.Socket.Chip.SecurityRegister(0xFFE000), 0);
            // Byte 0x101 of security register 2, based at 0xFFE000, is flipped in the expected
            // data. The verify error must name that exact byte, 0xFFE101, with no rounding to a
            // word.
            otp2[0x101] ^= 0x40;
            var mismatch = Assert.Throws<ViperException>(() => verify.Run("verify", 0, Regions((2, otp2))));
            Assert.Equal(ErrorCodes.CompareError, mismatch.ErrorCode);
            Assert.Contains("0xFFE101", mismatch.Message);
        }

        [Fact]
        public void GiantecErrorPaths()
        {
            var wrongId = Support.Chip("GT25D20E");
            // An ID register differing from the expected ID makes the program job fail with
            // VerifyIdFailed before anything is written.
            wrongId.Registers["9F"] = "C4 60 13";
            Assert.Equal(ErrorCodes.VerifyIdFailed, Assert.Throws<ViperException>(() => new JobRunner(DxxE, wrongId).Run("program", 3, Regions((0, new byte[4])))).ErrorCode);

            var blankFails = new JobRunner(Gt25Q, Support.Chip("GT25Q16"));
            // Byte 9 of security register 3 is not blank, so the blank check before programming
            // fails at 0x3000 + 9 = 0x3009.
            blankFails.Socket.Chip.SecurityRegister(0x3000)[9] = 0;
            var notBlank = Assert.Throws<ViperException>(() => blankFails.Run("program", 2, Regions((3, new byte[4]))));
            Assert.Contains("0x3009", notBlank.Message);

            var stuck = Support.Chip("GT25Q16");
            // With opcode 11 removed from the chip's writes, register 15 stays at its seeded
            // value. The verify job then fails with VerifyRegister, naming Status Register 3.
            stuck.Writes.Remove("11");
            stuck.Registers["15"] = "63";
            var register = Assert.Throws<ViperException>(() => new JobRunner(Gt25Q, stuck).Run("verify", 0, new Dictionary<int, string>()));
            Assert.Equal(ErrorCodes.VerifyRegister, register.ErrorCode);
            Assert.Contains("Status Register 3", register.Message);

            // Every driver is expected to throw on a read job given no region files on a GT25Q16
            // socket.
            foreach (var driver in new[] { Gt25, DxxE, Gt25Q, QxxH })
                Assert.Throws<ViperException>(() => new JobRunner(driver, Support.Chip("GT25Q16")).Run("read", 0, new Dictionary<int, string>()));
        }

        [Fact]
        public void ClearStatusRegisterStepsWithTwoAndThreeRegistersAndTheirOwnOtpMasks()
        {
            var socket = new FpgaSocket(Support.Chip("GT25Q16"));
            var api = new AlgoFpgaApiv04(socket, socket, socket, socket);
            var settings = new AlgoGt25AlgorithmSettings(null) { Gt25StatusRegisterMask = new byte[] { 0xFC, 0x7B, 0xE3 } };
            socket.Chip.Register(0x05)[0] = 0x1C;
            socket.Chip.Register(0x35)[0] = 0x41;
            // With two registers and 0x02 as the register-2 value, 05 goes from 0x1C to 0x00 and
            // 35 from 0x41 to 0x02, while 15 reads 0x40.
            new AlgoGt25ClearStatusRegister(api, settings, 2, 0, 0x02).Run();
            Assert.Equal(new byte[] { 0x00, 0x02, 0x40 }, new[] { socket.Chip.Register(0x05)[0], socket.Chip.Register(0x35)[0], socket.Chip.Register(0x15)[0] });
            // With three registers, the fourth argument 0x20 is written to register 15.
            new AlgoGt25ClearStatusRegister(api, settings, 3, 0, 0, 0x20).Run();
            Assert.Equal(0x20, socket.Chip.Register(0x15)[0]);

            socket.Chip.Register(0x35)[0] = 0x08;
            var ignoringLocks = new AlgoGt25ClearStatusRegister3Bytes(api, settings, 0, 0, 0, 0xC7);
            var comparingAll = new AlgoGt25ClearStatusRegister3Bytes(api, settings);
            ignoringLocks.Run();
            // Register 0x35 holds 0x08 here. The step built with 0xC7 as its last argument passes,
            // while the step with default values throws.
            Assert.Throws<ViperException>(comparingAll.Run);

            new AlgoGt25ClearStatusRegister3Bytes(api, new AlgoGt25AlgorithmSettings(null)).Run();
            // When the settings carry no mask, 05 and 15 are cleared but 35 keeps its 0x08.
            Assert.Equal(new byte[] { 0x00, 0x08, 0x00 }, new[] { socket.Chip.Register(0x05)[0], socket.Chip.Register(0x35)[0], socket.Chip.Register(0x15)[0] });
        }

        [Fact]
        public void StepsThatTestStatusRegisterBitsStopWhenTheReadFails()
        {
            var socket = new FpgaSocket(Support.Chip("GT25Q128"));
            socket.Chip.Register(0x35)[0] = 0x20;
            // The wrapper makes FIFO reads of register 0x35 fail, so each step below must stop
            // with ReadError rather than act on a value it never read.
            var failing = Support.FailingFifoReads(new AlgoFpgaApiv04(socket, socket, socket, socket), 0x35);
            var settings = new AlgoGt25AlgorithmSettings(new AlgoGianGt25.AlgoGt25QxxH.AlgoGt25QxxH { OtpDataFlags = 0x20 })
            {
                Gt25StatusRegisterMask = new byte[] { 0xFC, 0x7A, 0xF8 }, NumUserPages = 0x10000, OtpPageSize = 256
            };
            var steps = new DataIO.Viper.DriverInterface.Driver.IRun[]
            {
                new AlgoGt25CheckSecurityRegisterProtection(failing, settings),
                new AlgoGt25ClearStatusRegister3Bytes(failing, settings),
                new AlgoGianGt25.AlgoGt25QxxH.AlgoGt25QxxHEraseWithOtpSupport(failing, settings, 2, 0xFFF0),
            };
            foreach (var step in steps)
                Assert.Equal(ErrorCodes.ReadError, Assert.Throws<ViperException>(step.Run).ErrorCode);
        }
    }
}
