/*
 * Writes chosen values into the device's status registers and reads each one back to confirm it
 * took. Run always handles status register 1, then registers 2 and 3 only when the count given to
 * the constructor exceeds 1 or 2; each register gets a write, a read-back and a masked compare
 * against the written value. The masks come from the shared AlgoGt25AlgorithmSettings, and any
 * failed transfer or mismatch throws at once, so later registers are left untouched.
 */
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using DataIO.Logger;
using System;
using System.Collections.ObjectModel;

namespace AlgoGianGt25
{
    [Serializable]
    public class AlgoGt25ClearStatusRegister : IRun
    {
        private AlgoApi.IAlgoFpgaV04 _api;
        private AlgoGt25AlgorithmSettings _parms;
        /// <summary>
        /// Values above 3 behave like 3, and 0 still writes status register 1, since the count
        /// guards only registers 2 and 3.
        /// </summary>
        private byte _clearCount; // Number of Status Registers to clear
        private byte _clearValue1;
        private byte _clearValue2;
        private byte _clearValue3;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return true; } }
        public string Name { get { return "Clear Status Register"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        /// <summary>
        /// The defaults clear one register to 0x00, and the operation starts enabled.
        /// </summary>
        public AlgoGt25ClearStatusRegister(AlgoApi.IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parms, byte cnt = 1, byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearCount = cnt;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
        }

        public void Run()
        {
            // Write Status Register 1
            SQspiCommandParameters cmdParmsWriteSr = new SQspiCommandParameters(
                "Write Status Register 1", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            // The write must succeed before the read-back; a failed transfer throws with the
            // device's status value and message instead of checking a register that may not have
            // changed.
            spiApiResponse response = _api.WriteCmdFifoData(cmdParmsWriteSr, 0, new byte[] { _clearValue1 }, true, true);

            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                    $"Failed to clear Status Register 1 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
            }

            // Read Status Register 1
            SQspiCommandParameters cmdParmsReadSr = new SQspiCommandParameters(
                "Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            // Reads one byte; bufferResponse[0] is only used after the failure check, so a failed
            // read never reaches the compare.
            response = _api.ReadDataFifo(cmdParmsReadSr, 0, 1, 1, out byte[] bufferResponse);

            // A failed read throws a read error, distinct from the clear error used for a failed
            // write or a mismatch.
            if (response.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Unable to Read Status Register 1");
            }
            // Only bits set in the mask count. Example: mask 0xFC and read-back 0x03 give 0x00,
            // which matches a clear value of 0x00. A clear value with a bit outside the mask, such
            // as 0x01 under 0xFC, can never match and always throws.
            if (_clearValue1 != (bufferResponse[0] & _parms.Gt25StatusRegisterMask[0])) // Considering Status Register read only bits in this comparison
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                        $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X2} - Actual:0x{bufferResponse[0]:X2}");
            }

            // Status register 2 uses its own write and read commands but follows the same write,
            // read-back and masked-compare sequence.
            if (_clearCount > 1)
            {
                // Write Status Register 2
                cmdParmsWriteSr = new SQspiCommandParameters(
                    "Write Status Register 2", 0x31, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
                response = _api.WriteCmdFifoData(cmdParmsWriteSr, 0, new byte[] { _clearValue2 }, true, true);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                        $"Failed to clear Status Register 2 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                }

                // Read Status Register 2
                cmdParmsReadSr = new SQspiCommandParameters(
                    "Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
                response = _api.ReadDataFifo(cmdParmsReadSr, 0, 1, 1, out bufferResponse);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Unable to Read Status Register 2");
                }
                // Uses mask byte 1, so Gt25StatusRegisterMask must hold at least two bytes here
                // and three for register 3; the settings constructor allocates three.
                if (_clearValue2 != (bufferResponse[0] & _parms.Gt25StatusRegisterMask[1])) // Considering Status Register read only bits in this comparison
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                            $"Status Register 2 - Bit:[7-0] - Expected:0x{_clearValue2:X2} - Actual:0x{bufferResponse[0]:X2}");
                }
            }

            // Reached only after registers 1 and 2 have both been written and confirmed; the
            // compare uses mask byte 2.
            if (_clearCount > 2)
            {
                // Write Status Register 3
                cmdParmsWriteSr = new SQspiCommandParameters(
                    "Write Status Register 3", 0x11, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
                response = _api.WriteCmdFifoData(cmdParmsWriteSr, 0, new byte[] { _clearValue3 }, true, true);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                        $"Failed to clear Status Register 3 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                }

                // Read Status Register 3
                cmdParmsReadSr = new SQspiCommandParameters(
                    "Read Status Register 3", 0x15, 1, 1, 1, 0, 0, 0);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
                response = _api.ReadDataFifo(cmdParmsReadSr, 0, 1, 1, out bufferResponse);

                if (response.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Unable to Read Status Register 3");
                }
                if (_clearValue3 != (bufferResponse[0] & _parms.Gt25StatusRegisterMask[2])) // Considering Status Register read only bits in this comparison
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                            $"Status Register 3 - Bit:[7-0] - Expected:0x{_clearValue3:X2} - Actual:0x{bufferResponse[0]:X2}");
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
