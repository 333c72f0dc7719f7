/*
 * Erases the whole chip with command 0xC7 through the FPGA API, then waits on EndVerifyData for up
 * to EraseTimeoutMs from the settings. It throws EraseDeviceFail when either step reports failure.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// Erases the whole chip (0xC7) and waits EraseTimeoutMs for it.
    /// </summary>
    [Serializable]
    public class ChipErase : StdOperation<StdSpiAlgorithmSettings>
    {
        public ChipErase(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Chip Erase";

        public override bool ModifiesDevice => true;

        public override void Run()
        {
            var cmd = new SQspiCommandParameters("Chip Erase", 0xC7, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            spiApiResponse resp = _api.EraseDevice(cmd, 1, (uint)_parms.PageSize, 0);
            // The wait runs only if the erase command succeeded, so the check below sees whichever
            // response failed first.
            if (!resp.Fail)
                resp = _api.EndVerifyData(_parms.EraseTimeoutMs);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.EraseDeviceFail, $" Chip Erase failed - {resp.ResponseString} ");
        }
    }
}
