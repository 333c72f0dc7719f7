/*
 * Checks the part's identity. It resets the command interface, reads the 3-byte JEDEC id, logs it,
 * and fails the job when it differs from the configured ChipId. RunSerial is true for this
 * operation.
 */
using System;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    /// <summary>
    /// Reads the 3-byte JEDEC id (0x9F) and compares it with ChipId.
    /// </summary>
    [Serializable]
    public class IdCheckOperation : StdOperation<StdSpiAlgorithmSettings>
    {
        public IdCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "ID Check";

        public override bool RunSerial => true;

        public override void Run()
        {
            // The command interface is reset before the id read.
            _api.ResetCommandInterface();
            var details = _api.ReadSpecialData(0x9F, 3, 10);
            Logger.Info(_api.CreateStringFromBuffer("ID String: ", details.ResponseData));

            // SequenceEqual needs the same length and the same bytes in order, so a ChipId of any
            // length other than 3 never matches.
            if (!details.ResponseData.SequenceEqual(_parms.ChipId))
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                    $"Device ID Error - {_api.CreateStringFromBuffer("Expected Id: ", _parms.ChipId)} - {_api.CreateStringFromBuffer("From Chip: ", details.ResponseData)}");
            }
        }
    }
}
