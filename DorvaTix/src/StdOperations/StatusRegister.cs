/*
 * Configures a device's one-byte status register through the algorithm API, according to the job
 * operation in the supplied settings. Program writes StatusReg and then reads it back to compare.
 * Verify only reads and compares. Read logs the device's value and copies it into StatusReg.
 * Validate checks the configured byte against the settings' usable-bit mask and against the
 * construction-time default, whose set bits must stay set.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;


namespace DorvaTix.StdOperations
{
    [Serializable]
    public class StatusRegister : IRun, IOperation
    {

        /// <summary>
        /// Action routine for Device Registers
        /// </summary>
        /// <param name="initValue">Default value that may be present in a register</param>
        public StatusRegister(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameter, byte initValue = 0x00)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            // The initial value is both the editable starting value and the fixed baseline that
            // Validate keeps as already-programmed bits.
            StatusReg = initValue;
            _defaultValue = initValue;
        }

        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }


        /// <summary>
        /// User-editable target byte; a Read job overwrites it with the value read from the device.
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite,
            "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg { get; set; }

        public void Run()
        {
            // Job operations other than these three fall through and do nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    var wrt = new SQspiCommandParameters("Write Status Register", 1, 1, 1, 1, 1, 0, 0, 5, 6,
                        0xFFFF_FFFE, 0x0000_0000, 0xFFFF_FFFF);
                    var res = _api.WriteRegister(wrt, StatusReg, 1);
                    // A failed write throws here, so no read-back is attempted.
                    if (res.Fail)
                        throw new ViperException(ErrorCodes.NonSpecific,
                            $" Failed to write Status Register - Status:0x{res.ResponseValue:X8} - {res.ResponseString}  ");

                    // Reading back after the write catches bits the device did not accept.
                    VerifyStatusRegister();
                    break;
                case JobOperation.Verify:
                    VerifyStatusRegister();
                    break;
                case JobOperation.Read:
                    var responseData = _api.ReadSpecialData(5, 1, 10);

                    Logger.Info(
                        _api.CreateStringFromBuffer("Read - Status Register: ", responseData.ResponseData));
                    // Only the first response byte is kept, replacing any configured value.
                    StatusReg = responseData.ResponseData[0];
                    break;
            }

        }

        private void VerifyStatusRegister()
        {
            var responseData = _api.ReadSpecialData(5, 1, 10);

            // The whole byte is compared, so a single differing bit raises a CompareError.
            if (StatusReg != responseData.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.CompareError,
                    $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{responseData.ResponseData[0]:X} ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasErrors = false;


          
            //  Bits which are not present in the Usable Bit Mask must be "0"
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                hasErrors = true;
            }

            // Any preprogrammed register bits must remain unchanged
            if ((StatusReg & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_defaultValue:X2} "));
                hasErrors = true;
            }

            // True means at least one error was added; both checks run, so a single call can
            // report both errors.
            return (hasErrors);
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

        private readonly byte _defaultValue;
        private IAlgoApi _api;
        private StdSpiAlgorithmSettings _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
