/*
 * Two read-only operations that record the part's state in the settings. One reads the unique id
 * into UniqueId and logs it. The other reads the first StatusRegisterCount status registers into
 * StatusRegisterBeforeProgramming.
 */
using System;
using AlgoApi;
using DorvaTix.StdOperations;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace AlgoGianGt25
{
    /// <summary>
    /// Reads the 16-byte unique id (0x4B, three address bytes, 8 dummy clocks) into UniqueId.
    /// </summary>
    [Serializable]
    public class AlgoGt25UniqueID : StdOperation<AlgoGt25AlgorithmSettings>
    {
        public AlgoGt25UniqueID(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Read Unique ID";

        public override void Run()
        {
            var cmd = new SQspiCommandParameters("Read Unique ID", 0x4B, 1, 1, 1, 3, 0, 8);
            // Reads 16 bytes with address 0 sent as the address bytes.
            spiApiResponse response = _api.ReadDataFifo(cmd, 0, 1, 16, out byte[] uniqueId);
            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, $"Unable to Read Unique ID - {response.ResponseString}");
            // Copies into the existing UniqueId array, which must hold at least 16 bytes. The
            // array object itself is kept.
            Array.Copy(uniqueId, _parms.UniqueId, 16);
            Logger.Info(_api.CreateStringFromBuffer("Unique ID from device: ", uniqueId));
        }
    }

    /// <summary>
    /// Reads StatusRegisterCount status registers into StatusRegisterBeforeProgramming.
    /// </summary>
    [Serializable]
    public class AlgoGt25ReadStatusRegister : StdOperation<AlgoGt25AlgorithmSettings>
    {
        public AlgoGt25ReadStatusRegister(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Read Status Registers";

        public override void Run()
        {
            // Read supports indexes 0 to 2 only, so a StatusRegisterCount above 3 throws.
            // StatusRegisterBeforeProgramming must hold StatusRegisterCount entries.
            for (int i = 0; i < _parms.StatusRegisterCount; i++)
                _parms.StatusRegisterBeforeProgramming[i] = Gt25StatusRegisters.Read(_api, i);
        }
    }
}
