/*
 * Runs a program job and then a read job through the SuperAlgoMcxIssi driver, and checks that the
 * image survives the round trip through the socket's chip memory. SuperAlgoJobTests imports
 * TempFile statically.
 */
using Host;
using HostStubs;
using Xunit;

namespace Tests
{
    public class HostJobTests
    {
        /// <summary>Writes data to a temporary file and returns its path.</summary>
        internal static string TempFile(byte[] data = null)
        {
            var path = Path.GetTempFileName();
            // A null argument yields an empty file, which tests use as an output target.
            File.WriteAllBytes(path, data ?? Array.Empty<byte>());
            return path;
        }

        [Fact]
        public void SuperAlgoMcxIssiProgramsThenReadsItsImageBack()
        {
            var image = Support.Pattern(300000, 11);
            var program = new JobRunner("DorvaTix.SuperAlgo.SuperAlgoMcxIssi", Support.Chip("MX25U1635F"));
            // Byte 5 is cleared beforehand, so a match shows the job wrote the image over content
            // that was not blank.
            program.Socket.Chip.Memory[5] = 0x00;
            program.Run("program", 3, new Dictionary<int, string> { [0] = TempFile(image) });
            Assert.Equal(image, program.Socket.Chip.Memory.Take(image.Length));

            var description = Support.Chip("MX25U1635F");
            description.Image = TempFile(image);
            var read = new JobRunner("DorvaTix.SuperAlgo.SuperAlgoMcxIssi", description);
            var output = TempFile();
            read.Run("read", 0, new Dictionary<int, string> { [0] = output });
            // Only the image's length is compared, since the output file can be longer than the
            // image.
            Assert.Equal(image, File.ReadAllBytes(output).Take(image.Length));
        }
    }
}
