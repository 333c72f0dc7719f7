/*
 * Runs whole jobs through JobRunner with the SuperAlgo, SuperAlgo33McxIssi and SuperAlgoMcxIssi
 * drivers against named chip descriptions, covering program, verify and read and their error
 * paths. The status-register step is the driver's first post-region operation. Tests set its
 * fields through the Run callback before a job and read them back after it. Results are checked in
 * chip memory, registers, the command log, output files and DeviceInfo.
 */
using AlgoFoundation;
using DorvaTix;
using DorvaTix.SuperAlgo;
using Host;
using HostStubs;
using ViperExceptions;
using Xunit;
using static Tests.HostJobTests;

namespace Tests
{
    public class SuperAlgoJobTests
    {
        private const string SuperAlgo = "DorvaTix.SuperAlgo.SuperAlgo";
        private const string SuperAlgo33 = "DorvaTix.SuperAlgo.SuperAlgoMCXISSI.SuperAlgo33McxIssi";

        /// <summary>
        /// Jobs take their data files keyed by region index, and these tests use only region 0.
        /// </summary>
        private static Dictionary<int, string> Region(string file) => new() { [0] = file };

        /// <summary>A description of the chip whose array starts with the image.</summary>
        private static ChipDescription WithImage(string chip, byte[] image)
        {
            var description = Support.Chip(chip);
            description.Image = TempFile(image);
            return description;
        }

        /// <summary>
        /// The cast assumes the first post-region operation is the requested status-register step
        /// type.
        /// </summary>
        private static T Step<T>(BaseAlgo driver) => (T)driver.PostRegionOperations[0];

        [Fact]
        public void SuperAlgoProgramsAMacronixPartWithItsSecurityLock()
        {
            var image = Support.Pattern(70000, 21);
            var job = new JobRunner(SuperAlgo, Support.Chip("MX25V1645F"));
            // Byte 0x1F0000 lies far past the 70000-byte image, so reading 0xFF there afterwards
            // shows the program job also erases beyond the image.
            job.Socket.Chip.Memory[0x1F0000] = 0x00;
            job.Socket.Chip.Register(0x05)[0] = 0x3C;
            // The callback sets McxSecurityReg before the job runs. Afterwards register 2B holds
            // that value, and the preset 3C in register 05 has been cleared.
            job.Run("program", 4, Region(TempFile(image)), d => Step<SuperAlgoStatusRegisterMcxWin>(d).McxSecurityReg = 2);
            Assert.Equal(image, job.Socket.Chip.Memory.Take(image.Length));
            Assert.Equal(0xFF, job.Socket.Chip.Memory[0x1F0000]);
            Assert.Equal(0x02, job.Socket.Chip.Register(0x2B)[0]);
            Assert.Equal(0x00, job.Socket.Chip.Register(0x05)[0]);
            Assert.Contains(job.Socket.Chip.Log, t => t.Opcode == 0x5A);
            Assert.Equal("{\"CommStandard\":1,\"Flash\":{},\"CPU\":{}}", job.DeviceInfo);
        }

        [Fact]
        public void SuperAlgoVerifiesAndReadsAWinbondPart()
        {
            var image = Support.Pattern(70000, 22);
            var description = WithImage("W25Q16JV", image);
            var verify = new JobRunner(SuperAlgo, description);
            verify.Run("verify", 0, Region(TempFile(image)));

            // These presets give the read job values to capture into WinStatusReg2 and
            // WinStatusReg3.
            description.Registers["35"] = "08";
            description.Registers["15"] = "E0";
            var read = new JobRunner(SuperAlgo, description);
            var output = TempFile();
            read.Run("read", 0, Region(output));
            Assert.Equal(image, File.ReadAllBytes(output).Take(image.Length));
            var registers = Step<SuperAlgoStatusRegisterMcxWin>(read.Driver);
            Assert.Equal((0x08, 0xE0), (registers.WinStatusReg2, registers.WinStatusReg3));
            // A read must never send 0x02, the page-program opcode used in StdOperationsTests, or
            // 0xD8.
            Assert.DoesNotContain(read.Socket.Chip.Log, t => t.Opcode == 0x02 || t.Opcode == 0xD8);

            // Feeding the captured values back into the step lets a verify on the same chip pass
            // its register checks.
            new JobRunner(SuperAlgo, description).Run("verify", 0, Region(TempFile(image)), d =>
            {
                var step = Step<SuperAlgoStatusRegisterMcxWin>(d);
                (step.WinStatusReg2, step.WinStatusReg3) = (registers.WinStatusReg2, registers.WinStatusReg3);
            });
        }

        [Fact]
        public void SuperAlgoErrorPaths()
        {
            var empty = new JobRunner(SuperAlgo, new ChipDescription());
            Assert.Equal("Socket is empty", Assert.Throws<InvalidOperationException>(() => empty.Run("program", 4, Region(TempFile()))).Message);

            var wrongId = Support.Chip("MX25V1645F");
            wrongId.Registers["9F"] = "C2 23 16";
            // A changed 9F register fails the ID check, and the message shows the ID the chip
            // returned.
            var idError = Assert.Throws<ViperException>(() => new JobRunner(SuperAlgo, wrongId).Run("program", 3, Region(TempFile())));
            Assert.Equal(ErrorCodes.VerifyIdFailed, idError.ErrorCode);
            Assert.Contains("C2 23 16", idError.Message);

            var otherVendor = Support.Chip("MX25V1645F");
            otherVendor.Registers["9F"] = "1F 70 15";
            var unlisted = new JobRunner(SuperAlgo, otherVendor);
            // Appending the chip's ID to the driver's ChipId list gets it past the ID check, so
            // the failure comes from no vendor path accepting it.
            unlisted.Driver.ChipId = unlisted.Driver.ChipId.Concat(new byte[] { 0x1F, 0x70, 0x15 }).ToArray();
            var noVendor = Assert.Throws<ViperException>(() => unlisted.Run("program", 3, Region(TempFile())));
            Assert.Contains("No device selected", noVendor.Message);

            var noRegion = Assert.Throws<ViperException>(() => new JobRunner(SuperAlgo, Support.Chip("W25Q16JV")).Run("read", 0, new Dictionary<int, string>()));
            Assert.Equal(ErrorCodes.NoFlashFilesSelected, noRegion.ErrorCode);

            var image = Support.Pattern(4096, 23);
            var description = WithImage("W25Q16JV", image);
            // The chip was built from the file written before this flip, so only the compared copy
            // differs. Offset 0x801 falls in the reported range 0x800 to 0x803.
            image[0x801] ^= 0x10;
            var mismatch = Assert.Throws<ViperException>(() => new JobRunner(SuperAlgo, description).Run("verify", 0, Region(TempFile(image))));
            Assert.Contains("0x800 to 0x803", mismatch.Message);

            var stuck = Support.Chip("W25Q16JV");
            // Removing write entry 11, with register 15 preset to 00, leaves that register
            // unchangeable, and verify fails with VerifyRefRegFailed naming Status Register3.
            stuck.Writes.Remove("11");
            stuck.Registers["15"] = "00";
            var register = Assert.Throws<ViperException>(() => new JobRunner(SuperAlgo, stuck).Run("verify", 0, Region(TempFile())));
            Assert.Equal(ErrorCodes.VerifyRefRegFailed, register.ErrorCode);
            Assert.Contains("Status Register3", register.Message);
        }

        [Fact]
        public void SuperAlgo33ProgramsAnIssiPartWithItsOptionalRegisters()
        {
            var image = Support.Pattern(5000, 24);
            var job = new JobRunner(SuperAlgo33, Support.Chip("IS25LP016D"));
            // All three optional registers are enabled, with values the assertions below find on
            // the chip.
            job.Run("program", 4, Region(TempFile(image)), d =>
            {
                var step = Step<SuperAlgoStatusRegisterMcxIssi>(d);
                step.EnabledFunctionRegister = true;
                step.IssiFunctionRegister = 0x11;
                step.EnabledExtReadRegister = true;
                step.IssiExtReadRegister = 0x60;
                step.EnabledAutoBootRegister = true;
                step.AutoBootReg = 0x12345678;
            });
            var chip = job.Socket.Chip;
            Assert.Equal(image, chip.Memory.Take(image.Length));
            Assert.Equal((0x00, 0x11, 0x00, 0x60), (chip.Register(0x05)[0], chip.Register(0x48)[0], chip.Register(0x61)[0], chip.Register(0x81)[0]));
            // AutoBootReg 0x12345678 is stored low byte first.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, chip.Register(0x14));
            Assert.Contains(chip.Log, t => t.Opcode == 0x01 && t.Data.SequenceEqual(new byte[] { 0x40 }));
            Assert.Contains(chip.Log, t => t.Opcode == 0x83 && t.Data.SequenceEqual(new byte[] { 0xF0 }));
            Assert.Contains("\"Value\":\"80 81 82 83 84 85 86 87 88 89 8A 8B 8C 8D 8E 8F \"", job.DeviceInfo);
        }

        [Fact]
        public void SuperAlgo33ReadsBothVendorsAndTheirRegisters()
        {
            var image = Support.Pattern(5000, 25);
            var issi = WithImage("IS25LP016D", image);
            issi.Registers["14"] = "78 56 34 12";
            issi.Registers["61"] = "21";
            var read = new JobRunner(SuperAlgo33, issi);
            var output = TempFile();
            read.Run("read", 0, Region(output));
            Assert.Equal(image, File.ReadAllBytes(output).Take(image.Length));
            var step = Step<SuperAlgoStatusRegisterMcxIssi>(read.Driver);
            // Read assembles register 14's bytes 78 56 34 12 into 0x12345678 and captures register
            // 61. The job then leaves register 61 at 0x00.
            Assert.Equal((0x12345678u, (byte)0x21), (step.AutoBootReg, step.IssiReadRegister));
            Assert.Equal(0x00, read.Socket.Chip.Register(0x61)[0]);

            var macronix = WithImage("MX25V1635F", image);
            macronix.Registers["2B"] = "03";
            var mxRead = new JobRunner(SuperAlgo33, macronix);
            mxRead.Run("read", 0, Region(output));
            Assert.Equal(image, File.ReadAllBytes(output).Take(image.Length));
            // Only bit 1 of the preset 0x03 survives into McxSecurityReg.
            Assert.Equal(0x02, Step<SuperAlgoStatusRegisterMcxIssi>(mxRead.Driver).McxSecurityReg);
        }

        [Fact]
        public void SuperAlgoMcxIssiVerifiesAnIssiPart()
        {
            var image = Support.Pattern(5000, 26);
            var description = WithImage("IS25WP016D", image);
            var job = new JobRunner("DorvaTix.SuperAlgo.SuperAlgoMcxIssi", description);
            job.Run("verify", 0, Region(TempFile(image)));
            // Verify sends a 0x4B command. A fresh runner on the unchanged description then fails
            // once one byte of the compared image differs.
            Assert.Contains(job.Socket.Chip.Log, t => t.Opcode == 0x4B);
            image[10] ^= 1;
            Assert.Throws<ViperException>(() => new JobRunner("DorvaTix.SuperAlgo.SuperAlgoMcxIssi", description).Run("verify", 0, Region(TempFile(image))));
        }
    }
}
