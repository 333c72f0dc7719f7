/*
 * Writes the configured clear value to status register 1 through WriteRegister. It reads the
 * register back with a separate 0x05 special-data read and fails the job when the bits under
 * StatusRegisterMask differ. A write failure is raised before any read-back.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// Writes status register 1 with the clear value and reads it back; the bits of
    /// StatusRegisterMask must match.
    /// </summary>
    [Serializable]
    public class ClearStatusRegister : StdOperation<StdSpiAlgorithmSettings>
    {
        private readonly byte _clearValue;

        public ClearStatusRegister(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, byte clearValue) : base(api, parameters)
        {
            _clearValue = clearValue;
        }

        public override bool Optional => true;

        public override string Name => "Clear Device Register";

        public override bool ModifiesDevice => true;

        public override void Run()
        {
            Logger.Info("   DUT{0} - Clear Status Register  ", _parms.DutId);

            // Opcode 0x01 writes status register 1.
            var cmd = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 1, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            spiApiResponse resp = _api.WriteRegister(cmd, _clearValue);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                    $" Failed to write Status Register - Status: {resp.ResponseValue:X}  ");

            // Reads back one byte with opcode 0x05. The first response byte is the register value.
            var details = _api.ReadSpecialData(0x05, 1, 10);
            // Only mask bits count. With mask 0x3C, clear value 0x00 and read-back 0x02, both
            // sides mask to 0x00 and the check passes.
            if ((_clearValue & _parms.StatusRegisterMask) != (details.ResponseData[0] & _parms.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                    $"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X} - Actual:0x{details.ResponseData[0]:X} ");
            }
        }
    }
}
