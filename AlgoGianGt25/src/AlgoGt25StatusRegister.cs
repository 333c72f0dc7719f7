/*
 * Reads and writes status registers, and runs the register step of a job. Gt25StatusRegisters maps
 * a register index of 0 to 2 to its read or write opcode and issues one single-byte FIFO transfer.
 * The step classes keep the configured bytes in _values. Their Configurable properties read and
 * write that same array, so host edits land where Run and Validate look. Run picks its work from
 * the job operation. Validate checks the configured bytes against the usable-bit mask before any
 * job runs.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;
using DorvaTix;
using DorvaTix.StdOperations;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace AlgoGianGt25
{
    /// <summary>
    /// Reads and writes the Gt25 status registers 1-3 one byte at a time through the FIFOs.
    /// </summary>
    public static class Gt25StatusRegisters
    {
        /// <summary>
        /// Both tables are indexed by register number minus one. An index above 2 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly byte[] ReadOpcodes = { 0x05, 0x35, 0x15 };
        private static readonly byte[] WriteOpcodes = { 0x01, 0x31, 0x11 };

        /// <summary>Reads status register index + 1.</summary>
        public static byte Read(IAlgoFpgaV04 api, int index)
        {
            // Uses the same index into the opcode table as Write, so Read(api, i) and Write(api,
            // i, v) address the same register.
            var cmd = new SQspiCommandParameters($"Read Status Register {index + 1}", ReadOpcodes[index], 1, 1, 1, 0, 0, 0);
            // Reads one byte from address 0. The buffer's first byte is the register value.
            spiApiResponse response = api.ReadDataFifo(cmd, 0, 1, 1, out byte[] buffer);
            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, $"Unable to Read Status Register {index + 1}");
            return buffer[0];
        }

        /// <summary>Writes status register index + 1 with write enable and status check.</summary>
        public static void Write(IAlgoFpgaV04 api, int index, byte value)
        {
            var cmd = new SQspiCommandParameters($"Write Status Register {index + 1}", WriteOpcodes[index], 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
            // Sends the single value byte at address 0. A socket failure throws with the response
            // value and text.
            spiApiResponse response = api.WriteCmdFifoData(cmd, 0, new byte[] { value }, true, true);
            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.WriteRegister,
                    $" Failed to write Status Register {index + 1} - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
        }
    }

    /// <summary>
    /// The post-region register step: Program writes the configured status register values and
    /// verifies them, Verify compares the part's values under Gt25StatusRegisterMask, Read reads
    /// them into the configured values. Every run leaves what it read in
    /// StatusRegisterAfterProgramming.
    /// </summary>
    [Serializable]
    public abstract class AlgoGt25StatusRegisterStep : StdOperation<AlgoGt25AlgorithmSettings>
    {
        /// <summary>
        /// Shared with the Configurable properties of the subclasses. A Read job overwrites it with
        /// the part's values.
        /// </summary>
        protected readonly byte[] _values;

        protected AlgoGt25StatusRegisterStep(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, byte[] values)
            : base(api, parameters)
        {
            _values = values;
        }

        public override bool Optional => true;

        public override string Name => "Device Register Setup";

        public override bool ModifiesDevice => true;

        public override void Run()
        {
            // Only Program, Verify and Read do anything. Any other job operation leaves the part
            // and the values untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // All registers are written before any is read back, so verification sees the
                    // state after the last write.
                    for (int i = 0; i < _values.Length; i++)
                        Gt25StatusRegisters.Write(_api, i, _values[i]);
                    Verify();
                    break;
                case JobOperation.Verify:
                    Verify();
                    break;
                case JobOperation.Read:
                    for (int i = 0; i < _values.Length; i++)
                    {
                        // Replaces the configured value with the part's, so the host's properties
                        // then show what was read.
                        _values[i] = Gt25StatusRegisters.Read(_api, i);
                        // StatusRegisterAfterProgramming must hold at least as many entries as
                        // _values.
                        _parms.StatusRegisterAfterProgramming[i] = _values[i];
                    }
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Registers: ", _values));
                    break;
            }
        }

        /// <summary>
        /// Reads each register, records it in StatusRegisterAfterProgramming, and fails on the
        /// first register whose masked bits differ. Registers after that one are not read.
        /// </summary>
        private void Verify()
        {
            for (int i = 0; i < _values.Length; i++)
            {
                byte actual = Gt25StatusRegisters.Read(_api, i);
                _parms.StatusRegisterAfterProgramming[i] = actual;
                byte mask = _parms.Gt25StatusRegisterMask[i];
                // Only bits set in the mask are compared. With mask 0x7C, expected 0x02 and actual
                // 0x82, both sides mask to 0x00 and the check passes.
                if ((actual & mask) != (_values[i] & mask))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.VerifyRegister,
                        $"Status Register {i + 1} - Bit:[7-0] - Expected:0x{_values[i]:X2} - Actual:0x{actual:X2} ");
                }
            }
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasErrors = false;
            for (int i = 0; i < _values.Length; i++)
            {
                byte mask = _parms.Gt25StatusRegisterMask[i];
                // True when the value has a bit outside the mask. With mask 0x7C, value 0x80 gives
                // 0xFC, which is not 0x7C, so it is reported.
                if ((_values[i] | mask) != mask)
                {
                    errors.Add(new DriverValidationError(200,
                        $"Invalid value in Status Register {i + 1} - Value:0x{_values[i]:X2} - Usable bit Mask:0x{mask:X2} "));
                    hasErrors = true;
                }
            }
            // Returns true when there are errors, which is what BaseAlgo.ValidateOperations ORs
            // together.
            return hasErrors;
        }
    }

    [Serializable]
    public class AlgoGt25StatusRegister : AlgoGt25StatusRegisterStep
    {
        /// <summary>
        /// A step over status register 1 only, starting from the value passed in.
        /// </summary>
        public AlgoGt25StatusRegister(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters, byte initValue)
            : base(api, parameters, new[] { initValue })
        {
        }

        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg1 { get => _values[0]; set => _values[0] = value; }
    }

    [Serializable]
    public class AlgoGt25StatusRegister3Bytes : AlgoGt25StatusRegisterStep
    {
        /// <summary>
        /// Clone gives the step its own array, so configuring or reading values does not change
        /// Gt25StatusRegisterDefault in the settings.
        /// </summary>
        public AlgoGt25StatusRegister3Bytes(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters)
            : base(api, parameters, (byte[])parameters.Gt25StatusRegisterDefault.Clone())
        {
        }

        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg1 { get => _values[0]; set => _values[0] = value; }

        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg2 { get => _values[1]; set => _values[1] = value; }

        [Configurable("Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg3 { get => _values[2]; set => _values[2] = value; }
    }
}
