/*
 * Clears status registers 1, 2 and 3 in that order by writing a given byte to each and reading it
 * back. Each register goes through the same write, read and compare steps. The first step that
 * fails throws a ViperException, so any later registers are left as they were. Before the compare,
 * the readback is ANDed with that register's mask from the shared settings. Register 2 is also
 * ANDed with a caller-given mask, so chosen bits are ignored there.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using AlgoApi;

namespace AlgoGianGt25
{
    /// <summary>
    /// Runs as an optional IRun step that changes the device, and it is enabled as soon as it is
    /// built.
    /// </summary>
    [Serializable]
    public class AlgoGt25ClearStatusRegister3Bytes : IRun
    {
        /// <summary>
        /// Bits that are 0 here are dropped from the register 2 readback before the compare, so
        /// they may stay set without failing the check.
        /// </summary>
        private byte _maskOtpBitsRegister2;
        private AlgoApi.IAlgoFpgaV04 _apiV04;
        private AlgoGt25AlgorithmSettings _parms;
        /// <summary>
        /// Each value is both the byte written to its register and the expected masked readback. A
        /// bit that the register's mask drops must therefore be 0 here, or the compare can never
        /// match.
        /// </summary>
        private byte _clearValue1;
        private byte _clearValue2;
        private byte _clearValue3;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return true; } }
        public string Name { get { return "Clear Status Registers 1-3"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        /// <summary>
        /// Always handles all three registers; a maskOtpBitsRegister2 of 0xFF compares every
        /// register-2 bit that the settings mask keeps.
        /// </summary>
        public AlgoGt25ClearStatusRegister3Bytes(AlgoApi.IAlgoFpgaV04 apiV04, AlgoGt25AlgorithmSettings parms,
                                                  byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0, byte maskOtpBitsRegister2 = 0xFF)
        {
            _apiV04 = apiV04;
            _parms = parms;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;
            Enabled = true;
        }

        public void Run()
        {
            // Write Status Register 1
            SQspiCommandParameters cmdParmsWriteSr = new SQspiCommandParameters(
                "Write Status Register 1", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            // If the write fails, the method throws before any readback, so the register is not
            // checked.
            spiApiResponse response = _apiV04.WriteCmdFifoData(cmdParmsWriteSr, 0, new byte[] { _clearValue1 }, true, true);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                                $" Failed to CLEAR write Status Register 1 - Status: {response.ResponseValue:X}  ");

            SQspiCommandParameters cmdParmsReadSr = new SQspiCommandParameters(
            "Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            response = _apiV04.ReadDataFifo(cmdParmsReadSr, 0, 1, 1, out byte[] bufferResponse);

            // A failed read throws ReadError rather than ClearStatusRegisterError, so a read that
            // did not complete is reported with a different code from a value that did not clear.
            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Unable to Read Status Register 1");

            // Example: clear value 0x00 with mask 0xFC and readback 0x03 gives 0x03 & 0xFC = 0x00,
            // which passes; readback 0x04 gives 0x04, which throws.
            if ((_clearValue1) != (bufferResponse[0] & _parms.Gt25StatusRegisterMask[0])) // Considering Status Register read only bits in this comparison
            {
                // The message shows the raw readback rather than the masked value that was
                // compared, and its hex is not padded, for example 0x4.
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError, $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X} - Actual:0x{bufferResponse[0]:X} ");
            }

            // Write Status Register 2
            cmdParmsWriteSr = new SQspiCommandParameters(
                "Write Status Register 2", 0x31, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            response = _apiV04.WriteCmdFifoData(cmdParmsWriteSr, 0, new byte[] { _clearValue2 }, true, true);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                                $" Failed to write Status Register 2 - Status: {response.ResponseValue:X}  ");

            cmdParmsReadSr = new SQspiCommandParameters(
            "Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            response = _apiV04.ReadDataFifo(cmdParmsReadSr, 0, 1, 1, out byte[] bufferResponse2);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Unable to Read Status Register 2");

            // Register 2 is filtered by both the OTP mask and the settings mask, so OTP bits that
            // stay set do not fail the check.
            if ((_clearValue2) != (bufferResponse2[0] & _maskOtpBitsRegister2 & _parms.Gt25StatusRegisterMask[1])) // Masking OTP bits
            {
                // Example: clear value 0x00, OTP mask 0xC7 and readback 0x38 give 0x38 & 0xC7 =
                // 0x00 whatever the settings mask is, so set bits 3 to 5 do not reach this throw.
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError, $"Status Register 2 - Bit:[7-0] - Expected:0x{_clearValue2:X} - Actual:0x{bufferResponse2[0]:X} ");
            }

            // Write Status Register 3
            cmdParmsWriteSr = new SQspiCommandParameters(
                "Write Status Register 3", 0x11, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            // Register 3 is written only after register 2 has been written and has matched.
            response = _apiV04.WriteCmdFifoData(cmdParmsWriteSr, 0, new byte[] { _clearValue3 }, true, true);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError,
                                $" Failed to write Status Register 3 - Status: {response.ResponseValue:X}  ");

            SQspiCommandParameters cmdParmsReadSr3 = new SQspiCommandParameters(
            "Read Status Register 3", 0x15, 1, 1, 1, 0, 0, 0);  // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            response = _apiV04.ReadDataFifo(cmdParmsReadSr3, 0, 1, 1, out byte[] bufferResponse3);

            if (response.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Unable to Read Status Register 3");

            if ((_clearValue3) != (bufferResponse3[0] & _parms.Gt25StatusRegisterMask[2])) // Considering Status Register read only bits in this comparison
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ClearStatusRegisterError, $"Status Register 3 - Bit:[7-0] - Expected:0x{_clearValue3:X} - Actual:0x{bufferResponse3[0]:X} ");
            }
        }

        /// <summary>
        /// Reports no validation error and adds nothing to the collection.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// This operation exchanges no data or messages; this member and the three below it always
        /// return null.
        /// </summary>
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
