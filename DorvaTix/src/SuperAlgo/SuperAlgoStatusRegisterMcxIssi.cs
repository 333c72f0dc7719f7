/*
 * Programs, reads and verifies the configuration registers of a Macronix or ISSI serial flash
 * device for one DUT. The device is chosen by _parms.SelectedDevice and the action by
 * _parms.JobOperation. The register values are configurable properties that start from the
 * parameter's default arrays, and Validate checks them against the usable-bit masks. Program
 * writes them to the device, Read overwrites them with the device's contents, and Verify compares
 * them with fresh device reads. Program ends with the same verification as Verify, except that the
 * ISSI read and extended read registers are skipped, since they were already read back right after
 * their writes. Any failed write or mismatch throws a ViperException, and no later steps run.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using ViperExceptions;

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// Run reads its settings from the properties below each time it is called, so edits made after
    /// construction take effect on the next Run.
    /// </summary>
    [Serializable]
    public class SuperAlgoStatusRegisterMcxIssi: IRun, IOperation
    {
        /// <summary>
        /// Static, so every instance shares one logger; each message carries _parms.DutId to tell
        /// the devices apart.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoApi _api;
        /// <summary>
        /// Set only by the constructor; it supplies the device choice, the job operation, the
        /// default and mask arrays, and the cached read-register values that Run, Validate and the
        /// verify helpers all use.
        /// </summary>
        private SuperAlgoParameter _parms;
        public bool Optional => true;
        public string Name => "Device Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        /// <summary>
        /// The constructor sets this to true.
        /// </summary>
        public bool Enabled { get; set; }

        // OPS Configuration parameters.

        [Configurable("Macronix - Status Register (Bit: 7-0)", ConfigurationAccess.All,"See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte McxStatusReg { get; set; }

        /// <summary>
        /// Forms the low byte of the two-byte Macronix register write, with McxStatusReg in the
        /// high byte.
        /// </summary>
        [Configurable("Macronix - Configuration Register (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte McxConfigReg { get; set; }

        /// <summary>
        /// Program sends the extra security command only when this value is exactly 2. Read and
        /// Verify work on it masked with Mcx25RegisterMask[2].
        /// </summary>
        [Configurable("Macronix - Lock down Security OTP (Bit: 2)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte McxSecurityReg { get; set; }

        [Configurable("ISSI - Status Register (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte IssiStatusReg { get; set; }

        /// <summary>
        /// Each of the four Enabled flags decides whether its ISSI register is written in Program
        /// and checked in Verify. The ISSI status register has no flag and is always written and
        /// checked.
        /// </summary>
        [Configurable("Function Register Settings - Enable:", ConfigurationAccess.All, "To enable or disable the Device Register Settings")]
        public bool EnabledFunctionRegister { get; set; }

        /// <summary>
        /// Validate requires this value to stay inside Issi25RegisterMask[1] and also to keep every
        /// bit that is set in Issi25RegisterDefault[1].
        /// </summary>
        [Configurable("ISSI - Function Register (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        [DependentConfigurable("Function Register Settings - Enable:", Condition.IsEqualTo, true)]
        public byte IssiFunctionRegister { get; set; }

        [Configurable("Read Register Settings - Enable:", ConfigurationAccess.All, "To enable or disable the Device Register Settings")]
        public bool EnabledReadRegister { get; set; }

        /// <summary>
        /// In Program this is written and then read straight back from the device. In a plain
        /// Verify it is compared with _parms.CurrentReadRegisterValue instead.
        /// </summary>
        [Configurable("ISSI - Read Register (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        [DependentConfigurable("Read Register Settings - Enable:", Condition.IsEqualTo, true)]
        public byte IssiReadRegister { get; set; }

        [Configurable("Extended Read Register Settings - Enable:", ConfigurationAccess.All, "To enable or disable the Device Register Settings")]
        public bool EnabledExtReadRegister { get; set; }

        /// <summary>
        /// Handled like IssiReadRegister, but with its own write and read commands, with mask index
        /// 3 and with _parms.CurrentExtReadRegisterValue.
        /// </summary>
        [Configurable("ISSI - Extended Read Register (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        [DependentConfigurable("Extended Read Register Settings - Enable:", Condition.IsEqualTo, true)]
        public byte IssiExtReadRegister { get; set; }

        [Configurable("Auto Boot Extended Read Register Settings - Enable:", ConfigurationAccess.All, "To enable or disable the Device Register Settings")]
        public bool EnabledAutoBootRegister { get; set; }

        /// <summary>
        /// A 32-bit value that is written and read as four bytes; unlike the byte registers,
        /// Validate applies no mask to it.
        /// </summary>
        [Configurable("ISSI - AutoBoot Register (Bit: 31-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hex32)]
        [DependentConfigurable("Auto Boot Extended Read Register Settings - Enable:", Condition.IsEqualTo, true)]
        public uint AutoBootReg { get; set; }

        /// <summary>
        /// Mcx25RegisterDefault needs at least 3 entries and Issi25RegisterDefault at least 4; with
        /// fewer, indexing throws IndexOutOfRangeException. All optional ISSI writes start
        /// disabled, so a fresh instance programs only the status-level registers.
        /// </summary>
        public SuperAlgoStatusRegisterMcxIssi (IAlgoApi api, SuperAlgoParameter parameter, byte initValue = 0)
        {
            _api = api;
            _parms = parameter;

            Enabled = true;

            // Macronix Initial Configuration.
            McxStatusReg = _parms.Mcx25RegisterDefault[0];
            McxConfigReg = _parms.Mcx25RegisterDefault[1];
            McxSecurityReg = _parms.Mcx25RegisterDefault[2];

            // ISSI Initial Configuration.
            IssiStatusReg = _parms.Issi25RegisterDefault[0];
            IssiFunctionRegister = _parms.Issi25RegisterDefault[1];
            IssiReadRegister = _parms.Issi25RegisterDefault[2];
            IssiExtReadRegister = _parms.Issi25RegisterDefault[3];
            // AutoBootReg starts at zero rather than from a default array entry.
            AutoBootReg = 0;

            EnabledFunctionRegister = false;
            EnabledReadRegister = false;
            EnabledExtReadRegister = false;
            EnabledAutoBootRegister = false;
        }

        public void Run()
        {
            // Only Program, Verify and Read have cases; for any other JobOperation value Run
            // returns without touching the device.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    if (_parms.SelectedDevice == SelectedDevice.Macronix)
                    {
                        Logger.Info("   DUT{0} - Program Register  - Macronix MX25L: {1:X2}-{2:X2}-{3:X2}", _parms.DutId, McxStatusReg, McxConfigReg, McxSecurityReg);

                        SQspiCommandParameters paramWf = new SQspiCommandParameters("Write Registers", 0x01, 1, 1, 1, 2, 0, 0, 5, 6, 0xFFFFFFFE, uint.MinValue, uint.MaxValue); // Write 2-Byte.
                        // Status goes in the high byte and configuration in the low byte. For
                        // example, status 0x40 and config 0x07 give 0x4007.
                        uint mcxRegWriteValue = (uint)McxConfigReg + ((uint)McxStatusReg << 8);
                        // The final 2 is the byte count and matches the two bytes packed into
                        // mcxRegWriteValue.
                        spiApiResponse response = _api.WriteRegister(paramWf, mcxRegWriteValue, 2);
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.WriteRegister, $" Failed to write Status Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                        // Any value other than exactly 2 skips this command.
                        if (McxSecurityReg ==2)
                        {
                            paramWf = new SQspiCommandParameters("Write Security Register", 0x2F, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, uint.MinValue, uint.MaxValue);
                            // Zero data bytes are sent, so the device receives the command alone.
                            response = _api.WriteRegister(paramWf, 0, 0);
                            if (response.Fail)
                                throw new ViperException(ErrorCodes.WriteRegister, $" Failed to write Security Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                        }
                    }
                    else if (_parms.SelectedDevice == SelectedDevice.Issi)
                    {
                        Logger.Info("   DUT{0} - Program Register  - ISSI: {1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId, IssiStatusReg, IssiFunctionRegister, IssiReadRegister, IssiExtReadRegister);

                        // ISSI status is written as a single byte, unlike the two-byte Macronix
                        // write.
                        SQspiCommandParameters paramWf = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFC, uint.MinValue, uint.MaxValue); // Write 1-Byte.
                        spiApiResponse response = _api.WriteRegister(paramWf, (uint)IssiStatusReg, 1);
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.WriteRegister, $" Failed to write Status Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                        if (EnabledFunctionRegister)
                        {
                            paramWf = new SQspiCommandParameters("Write FunctionReg Register", 0x42, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, uint.MinValue, uint.MaxValue); // Write 1-Byte.
                            response = _api.WriteRegister(paramWf, (uint)IssiFunctionRegister, 1);
                            if (response.Fail)
                                throw new ViperException(ErrorCodes.WriteRegister, $" Failed to write Function Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                        }

                        if (EnabledReadRegister)
                        {
                            paramWf = new SQspiCommandParameters("Write Read Register", 0x65, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, uint.MinValue, uint.MaxValue); // Write 1-Byte.
                            response = _api.WriteRegister(paramWf, (uint)IssiReadRegister, 1);
                            if (response.Fail)
                                throw new ViperException(ErrorCodes.WriteRegister, $" Failed to write Read Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                            // Reads the register straight back and masks it with
                            // Issi25RegisterMask[2]. Validate rejects configured bits outside that
                            // mask, so a good write compares equal. For example, with mask 0xF8, a
                            // configured value of 0xE0 and a device value of 0xE3, the masked
                            // result is 0xE0, which matches.
                            apiResponseDetails response1 = _api.ReadSpecialData(0x61, 1, 10);
                            byte values1 = (byte)(response1.ResponseData[0] & _parms.Issi25RegisterMask[2]);
                            if (IssiReadRegister != values1)
                                throw new ViperException(ErrorCodes.VerifyRegister, $"Read Register - Bit:[7-0] - Expected:0x{IssiReadRegister:X} - Actual:0x{values1:X} ");
                        }

                        if (EnabledExtReadRegister)
                        {
                            paramWf = new SQspiCommandParameters("Write Extended Read Register", 0x85, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, uint.MinValue, uint.MaxValue); // Write 1-Byte.
                            response = _api.WriteRegister(paramWf, (uint)IssiExtReadRegister, 1);
                            if (response.Fail)
                                throw new ViperException(ErrorCodes.WriteRegister, $" Failed to write Extended Read Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                            // Same read-back check as the read register, using command 0x81 and
                            // Issi25RegisterMask[3].
                            apiResponseDetails response1 = _api.ReadSpecialData(0x81, 1, 10);
                            byte values1 = (byte)(response1.ResponseData[0] & _parms.Issi25RegisterMask[3]);
                            if (IssiExtReadRegister != values1)
                                throw new ViperException(ErrorCodes.VerifyRegister, $"Extended Read Register - Bit:[7-0] - Expected:0x{IssiExtReadRegister:X} - Actual:0x{values1:X} ");
                        }

                        if (EnabledAutoBootRegister)
                        {
                            paramWf = new SQspiCommandParameters("Write AutoBoot Register", 0x15, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFFFFFE, uint.MinValue, uint.MaxValue); // Write 4-Byte.
                            // The value passes through _api.ReverseEndian before the four-byte
                            // write. The Read case and IssiVerifyStatusRegister both rebuild the
                            // value with the first returned byte as the least significant.
                            var regVal = _api.ReverseEndian(AutoBootReg);
                            response = _api.WriteRegister(paramWf, regVal, 4);
                            if (response.Fail)
                                throw new ViperException(ErrorCodes.WriteRegister, $" Failed to write AutoBoot Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                        }

                    }
                    else
                    {
                        // If neither device is selected, Run throws before any write, and the
                        // verification below is never reached.
                        throw new ViperException(ErrorCodes.WriteRegister, $" No device selected to write Register.");
                    }
                    // Passing true skips the cached-value checks for the read and extended read
                    // registers, since Program already compared those against direct device reads.
                    VerifyStatusRegister(true);

                    break;

                case JobOperation.Verify:
                    // Passing false makes the ISSI read and extended read registers be compared
                    // against the cached values in _parms.
                    VerifyStatusRegister(false);
                    break;
                case JobOperation.Read:
                    if (_parms.SelectedDevice == SelectedDevice.Macronix)
                    {
                        Logger.Info("   DUT{0} - READ  Register  - Macronix ", _parms.DutId);
                        // Each result overwrites the matching configurable property, so after Read
                        // the properties show the device's current contents.
                        apiResponseDetails response = _api.ReadSpecialData(0x05, 1, 10);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", response.ResponseData));
                        McxStatusReg = response.ResponseData[0];

                        response = _api.ReadSpecialData(0x15, 1, 10);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", response.ResponseData));
                        McxConfigReg = response.ResponseData[0];

                        response = _api.ReadSpecialData(0x2B, 1, 10);
                        Logger.Info(_api.CreateStringFromBuffer ("Read - Security Register: ", response.ResponseData));
                        // Only the security register is masked before it is stored; the status and
                        // configuration bytes are stored whole.
                        McxSecurityReg = (byte)(response.ResponseData[0] & _parms.Mcx25RegisterMask[2]);
                    }
                    else if (_parms.SelectedDevice == SelectedDevice.Issi)
                    {
                        Logger.Info("   DUT{0} - READ  Register  - ISSI ", _parms.DutId);
                        apiResponseDetails response = _api.ReadSpecialData(0x05, 1, 10);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", response.ResponseData));
                        IssiStatusReg = response.ResponseData[0];

                        response = _api.ReadSpecialData(0x48, 1, 10);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Function Register: ", response.ResponseData));
                        IssiFunctionRegister = response.ResponseData[0];

                        // These two registers are not read from the device here; they come from
                        // the cached values in _parms and are only logged.
                        IssiReadRegister = _parms.CurrentReadRegisterValue;
                        Logger.Info("Read - Read Register: {0:X2} ",IssiReadRegister);
                        IssiExtReadRegister = _parms.CurrentExtReadRegisterValue;
                        Logger.Info("Read - Extended Read Register: {0:X2} ", IssiExtReadRegister);

                        apiResponseDetails response1 = _api.ReadSpecialData(0x14, 4, 10);
                        // The bytes are assembled with the first one as least significant. For
                        // example, 0x78, 0x56, 0x34, 0x12 give 0x12345678.
                        AutoBootReg = response1.ResponseData[0] + 
                                      ((uint)response1.ResponseData[1] << 8) +
                                      ((uint)response1.ResponseData[2] << 16) +
                                      ((uint)response1.ResponseData[3] << 24);
                        Logger.Info ($"Read - AutoBoot Register - Bit:[31-0]: 0x{AutoBootReg:X8} ");
                    }
                    else
                    {
                        // The Read path reports a missing device with the VerifyRegister error
                        // code.
                        throw new ViperException(ErrorCodes.VerifyRegister, $" No device selected to verify Register.");
                    }

                    break;
            }
        }

        /// <summary>
        /// Sends verification to the helper for the selected device. The progVerify flag matters
        /// only on the ISSI path, and with no device selected it throws.
        /// </summary>
        private void VerifyStatusRegister(bool progVerify)
        {
            if (_parms.SelectedDevice == SelectedDevice.Macronix)
            {
                Logger.Info("   DUT{0} - Verify Register  - Macronix ", _parms.DutId);
                MacronixVerifyRegister();
            }
            else if (_parms.SelectedDevice == SelectedDevice.Issi)
            {
                Logger.Info("   DUT{0} - Verify Register  - ISSI ", _parms.DutId);
                IssiVerifyStatusRegister(progVerify);

            }
            else
            {
                throw new ViperException(ErrorCodes.VerifyRegister, $" No device selected to verify Register.");
            }
        }

        private void MacronixVerifyRegister()
        {
            apiResponseDetails response = _api.ReadSpecialData(0x05, 1, 10);
            // Status and configuration are compared as whole bytes, so every bit must match the
            // configured value.
            if (McxStatusReg != response.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.VerifyRegister, $"Status Register - Bit:[7-0] - Expected:0x{McxStatusReg:X2} - Actual:0x{response.ResponseData[0]:X2} ");
            }

            response = _api.ReadSpecialData(0x15, 1, 10);
            if (McxConfigReg != response.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.VerifyRegister, $"Configuration Register - Bit:[7-0] - Expected:0x{McxConfigReg:X2} - Actual:0x{response.ResponseData[0]:X2} ");
            }

            response = _api.ReadSpecialData(0x2B, 1, 10);
            // The security register is masked on both sides, so bits outside Mcx25RegisterMask[2]
            // never cause a failure. For example, with mask 0x04, configured 0x06 and device 0x04
            // both mask to 0x04 and pass.
            if ((McxSecurityReg & _parms.Mcx25RegisterMask[2]) != (response.ResponseData[0] & _parms.Mcx25RegisterMask[2]))
            {
                throw new ViperException(ErrorCodes.VerifyRegister, $"Security Register - Bit:[7-0] - Expected:0x{McxSecurityReg:X} - Actual:0x{response.ResponseData[0]:X} ");
            }

        }

        private void IssiVerifyStatusRegister(bool progVerify)
        {
            apiResponseDetails response = _api.ReadSpecialData(0x05, 1, 10);
            // Only the device byte is masked. The configured value is compared as is and relies on
            // Validate having rejected bits outside Issi25RegisterMask[0].
            byte values = (byte)(response.ResponseData[0] & _parms.Issi25RegisterMask[0]);
            if(IssiStatusReg != values)
                throw new ViperException(ErrorCodes.VerifyRegister, $"Status Register - Bit:[7-0] - Expected:0x{IssiStatusReg:X} - Actual:0x{values:X} ");
            
            if (EnabledFunctionRegister)
            {
                apiResponseDetails response1 = _api.ReadSpecialData(0x48, 1, 10);
                byte values1 = (byte)(response1.ResponseData[0] & _parms.Issi25RegisterMask[1]);
                if (IssiFunctionRegister != values1)
                    throw new ViperException(ErrorCodes.VerifyRegister, $"Function Register - Bit:[7-0] - Expected:0x{IssiFunctionRegister:X} - Actual:0x{values1:X} ");
            }

            // Runs only in a plain Verify, because Program has already checked this register
            // against a direct device read.
            if (EnabledReadRegister && progVerify == false)
            {
                byte currentValue = (byte)(_parms.CurrentReadRegisterValue & _parms.Issi25RegisterMask[2]);
                if (IssiReadRegister != currentValue)
                    throw new ViperException(ErrorCodes.VerifyRegister, $"Read Register - Bit:[7-0] - Expected:0x{IssiReadRegister:X} - Actual:0x{currentValue:X} ");
            }

            if (EnabledExtReadRegister && progVerify == false)
            {
                byte currentValue = (byte)(_parms.CurrentExtReadRegisterValue & _parms.Issi25RegisterMask[3]);
                if (IssiExtReadRegister != currentValue)
                    throw new ViperException(ErrorCodes.VerifyRegister, $"Ext Read Register - Bit:[7-0] - Expected:0x{IssiExtReadRegister:X} - Actual:0x{currentValue:X} ");
            }

            // Unlike the read registers, the AutoBoot check runs both after Program and in a plain
            // Verify, comparing all 32 bits.
            if (EnabledAutoBootRegister)
            {
                apiResponseDetails response1 = _api.ReadSpecialData(0x14, 4, 10);
                uint values1 = response1.ResponseData[0] +
                               ((uint)response1.ResponseData[1] << 8) +
                               ((uint)response1.ResponseData[2] << 16) +
                               ((uint)response1.ResponseData[3] << 24);
                if (AutoBootReg != values1)
                    throw new ViperException(ErrorCodes.VerifyRegister, $"AutoBoot Register - Bit:[31-0] - Expected:0x{AutoBootReg:X8} - Actual:0x{values1:X8} ");
            }

        }

        /// <summary>
        /// Checks every rule and adds one error, with code 200, for each rule broken, rather than
        /// stopping at the first. It returns true if any error was added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            var b_errOccurred = false;

            // An OR with the mask changes the mask only if the value has bits outside it. For
            // example, with mask 0x7C, a value of 0x80 gives 0xFC, which differs from 0x7C, so it
            // is reported.
            if ( (McxStatusReg | _parms.Mcx25RegisterMask[0])!= _parms.Mcx25RegisterMask[0])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in MCX Status Register - Value:0x{McxStatusReg:X2} - Usable bit Mask:0x{_parms.Mcx25RegisterMask[0]:X2} "));
                b_errOccurred = true;
            }

            if ((IssiStatusReg | _parms.Issi25RegisterMask[0]) != _parms.Issi25RegisterMask[0])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in ISSI - Status Register - Value:0x{IssiStatusReg:X2} - Usable bit Mask:0x{_parms.Issi25RegisterMask[0]:X2} "));
                b_errOccurred = true;
            }

            if ((IssiFunctionRegister | _parms.Issi25RegisterMask[1]) != _parms.Issi25RegisterMask[1])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in ISSI - Function Register - Value:0x{IssiFunctionRegister:X2} - Usable bit Mask:0x{_parms.Issi25RegisterMask[1]:X2} "));
                b_errOccurred = true;
            }

            // Fails when a bit that is set in the default is cleared in the configured value. For
            // example, a default of 0x02 with a value of 0x00 gives 0x00, which differs from 0x02.
            if ((IssiFunctionRegister & _parms.Issi25RegisterDefault[1]) != _parms.Issi25RegisterDefault[1])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in ISSI - Function Register - Value:0x{IssiFunctionRegister:X2} - Already programmed bits:0x{_parms.Issi25RegisterDefault[1]:X2} "));
                b_errOccurred = true;
            }

            if ((IssiReadRegister | _parms.Issi25RegisterMask[2]) != _parms.Issi25RegisterMask[2])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in ISSI - Read Register - Value:0x{IssiReadRegister:X2} - Usable bit Mask:0x{_parms.Issi25RegisterMask[2]:X2} "));
                b_errOccurred = true;
            }

            if ((IssiExtReadRegister | _parms.Issi25RegisterMask[3]) != _parms.Issi25RegisterMask[3])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in ISSI - Ext. Read Register - Value:0x{IssiExtReadRegister:X2} - Usable bit Mask:0x{_parms.Issi25RegisterMask[3]:X2} "));
                b_errOccurred = true;
            }

            return b_errOccurred;
        }

        /// <summary>
        /// Adds nothing to errors and returns false.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put return null whatever they are given.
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
