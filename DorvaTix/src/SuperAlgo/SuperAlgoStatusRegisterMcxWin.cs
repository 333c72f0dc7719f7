/*
 * Writes and checks the status, configuration and security registers of a serial NOR flash from
 * one of two vendors. Behaviour depends on JobOperation and SelectedDevice in the shared
 * SuperAlgoParameter, read when Run is called, so the caller must set both first. The constructor
 * seeds six configurable register bytes from the parameter's vendor defaults. Run then writes and
 * reads them back (Program), only reads them back (Verify), or replaces them with device values
 * (Read). Read-back goes through VerifyStatusRegister, which picks the vendor check and throws
 * ViperException at the first mismatch.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using Enum = System.Enum;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace DorvaTix.SuperAlgo
{
    [Serializable]
    public class SuperAlgoStatusRegisterMcxWin : IRun, IOperation
    {
        /// <summary>
        /// Static, so every instance writes through one logger; log lines are told apart by the
        /// DutId they print.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Carries every register write and read; each Run or verify call issues its commands
        /// through it.
        /// </summary>
        private readonly IAlgoApi _api;
        /// <summary>
        /// Gives register defaults and masks to the constructor and verify, and JobOperation,
        /// SelectedDevice and DutId to Run.
        /// </summary>
        private readonly SuperAlgoParameter _parms;

        #region Global properties
        //------------------
        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        /// <summary>
        /// The constructor sets this true; nothing in this class reads it, so whether Run is called
        /// is up to the caller.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        //status register
        [Configurable("Macronix - Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte McxStatusReg
        {
            get;
            set;
        }

        //config register
        [Configurable("Macronix - Configuration Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte McxConfigReg
        {
            get;
            set;
        }

        //security register
        [Configurable("Macronix - Lock down Security OTP (Bit: 2)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte McxSecurityReg
        {
            get;
            set;
        }

        //Winbond status register 1 
        [Configurable("Winbond - Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte WinStatusReg1
        {
            get;
            set;
        }

        //Winbond status register 2
        [Configurable("Winbond - Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte WinStatusReg2
        {
            get;
            set;
        }

        //Winbond status register 3 
        [Configurable("Winbond - Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte WinStatusReg3
        {
            get;
            set;
        }
        //------------------
        #endregion

        public SuperAlgoStatusRegisterMcxWin(IAlgoApi api, SuperAlgoParameter parameter, byte initValue=0)
        {
            // The parameter object must already hold its default arrays, since they are indexed
            // right away.
            _api = api;
            _parms = parameter;
            Enabled = true;
            // Mcx25RegisterDefault and Win25RegisterDefault each need at least three entries, or
            // construction throws IndexOutOfRangeException; both vendors' defaults are loaded
            // whichever device is later selected.
            McxStatusReg = _parms.Mcx25RegisterDefault[0];
            McxConfigReg = _parms.Mcx25RegisterDefault[1];
            McxSecurityReg = _parms.Mcx25RegisterDefault[2];
            WinStatusReg1 = _parms.Win25RegisterDefault[0];
            WinStatusReg2 = _parms.Win25RegisterDefault[1];
            WinStatusReg3 = _parms.Win25RegisterDefault[2];
        }

        public void Run()
        {
            // A JobOperation other than Program, Verify or Read matches no case, so Run returns
            // without touching the device.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // The vendor is chosen per call from SelectedDevice, so one instance can serve
                    // either part if that value changes between runs.
                    if (_parms.SelectedDevice == SelectedDevice.Macronix)
                    {
                        Logger.Info("   DUT{0} - Program Register  - Macronix MX25L: {1:X2}-{2:X2}-{3:X2}",
                            _parms.DutId, McxStatusReg, McxConfigReg, McxSecurityReg);

                        // Macronix status and configuration go out as one two-byte write; the
                        // status byte goes in the high byte and the configuration byte in the low
                        // byte, e.g. status 0x40 and config 0x08 give 0x4008.
                        var command = new SQspiCommandParameters("Write Registers", 0x01, 1, 1, 1, 0x02, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE);
                        // Both fields are bytes, so the sum never exceeds 0xFFFF and the cast to
                        // uint cannot overflow.
                        var ConfigStatus = (uint)(McxConfigReg + (McxStatusReg << 8));
                        // Length 2 matches the two bytes packed into ConfigStatus; the device
                        // takes them in that single command.
                        var result = _api.WriteRegister(command, ConfigStatus, 2);
                        // A failed write throws before the security lock step, so the security
                        // register is left as it was.
                        if (result.Fail)
                            throw new ViperException(ErrorCodes.BceCommandFailed,
                                $" Failed to write Status Register - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");

                        //lock security
                        if (McxSecurityReg == 0x02)
                        {
                            // Only the exact value 0x02 sends the lock command; 0x06, for example,
                            // has bit 1 set but is not equal to 0x02, so no lock is sent.
                            command = new SQspiCommandParameters("Write Security Register", 0x2F, 1, 1, 1, 0x00, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE);
                            // This command carries no data bytes, so the value and length passed
                            // here are zero.
                            result = _api.WriteRegister(command, 0x00, 0);
                            if (result.Fail)
                                throw new ViperException(ErrorCodes.BceCommandFailed,
                                    $" Failed to write Security Register - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                        }
                    }
                    else if (_parms.SelectedDevice == SelectedDevice.Winbond)
                    {
                        Logger.Info("   DUT{0} - Program Register  - Winbond: {1:X2}-{2:X2}-{3:X2} ",
                            _parms.DutId, WinStatusReg1, WinStatusReg2, WinStatusReg3);

                        // Each Winbond status register is written by its own one-byte command, in
                        // order 1, 2, 3; a failure stops the sequence and leaves later registers
                        // unwritten.
                        var command = new SQspiCommandParameters("Write Status Register1", 0x01, 1, 1, 1, 0x01, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFC);
                        // The byte value is passed as the register value with length 1, so only
                        // that one byte goes to the device.
                        var result = _api.WriteRegister(command, WinStatusReg1, 1);
                        if (result.Fail)
                            throw new ViperException(ErrorCodes.BceCommandFailed,
                                $" Failed to write Status Register 1 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");

                        // Register 2 uses its own write opcode; it is sent only after register 1
                        // succeeded.
                        command = new SQspiCommandParameters("Write Status Register2", 0x31, 1, 1, 1, 0x01, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFC);
                        result = _api.WriteRegister(command, WinStatusReg2, 1);
                        if (result.Fail)
                            throw new ViperException(ErrorCodes.BceCommandFailed,
                                $" Failed to write Status Register 2 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");

                        // Register 3 is the last write; once it succeeds the code falls through to
                        // the read-back verify.
                        command = new SQspiCommandParameters("Write Status Register3", 0x11, 1, 1, 1, 0x01, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFC);
                        result = _api.WriteRegister(command, WinStatusReg3, 1);
                        if (result.Fail)
                            throw new ViperException(ErrorCodes.BceCommandFailed,
                                $" Failed to write Status Register 3 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                    }
                    else
                    {
                        // Throwing here skips the verify call, so a Program job with no vendor
                        // selected fails before any register is touched.
                        throw new ViperException(ErrorCodes.BceCommandFailed,
                            $" No device selected to write Register.");
                    }
                    // Program always ends with a read-back verify, so a write that the device
                    // accepted but did not keep still fails the job.
                    VerifyStatusRegister();
                    break;
                case JobOperation.Verify:
                    // Verify compares the current property values, which are the configured
                    // defaults unless an earlier Read on this instance replaced them.
                    VerifyStatusRegister();
                    break;
                // Read overwrites the configurable properties with values read from the
                // device, so they no longer hold the configured defaults after this runs.
                case JobOperation.Read:
                    if (_parms.SelectedDevice == SelectedDevice.Macronix)
                    {
                        Logger.Info("   DUT{0} - READ  Register  - Macronix ", _parms.DutId);

                        //STATUS
                        var result = _api.ReadSpecialData(0x05, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", result.ResponseData));
                        // ResponseData[0] is taken without checking the read status, so an empty
                        // response throws IndexOutOfRangeException instead of a ViperException.
                        McxStatusReg = result.ResponseData[0];

                        //CONFIG
                        result = _api.ReadSpecialData(0x15, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", result.ResponseData));
                        // The configuration register is read with opcode 0x15, the same opcode
                        // used below for Winbond status register 3.
                        McxConfigReg = result.ResponseData[0];

                        //SECURITY
                        result = _api.ReadSpecialData(0x2B, 1, 10, 0);
                        // The logged string shows the raw security byte, while the stored value
                        // below is masked.
                        Logger.Info(_api.CreateStringFromBuffer("Read - Security Register: ", result.ResponseData));
                        // Only the Macronix security byte is masked on read; the status and
                        // configuration bytes are stored unmasked.
                        McxSecurityReg = (byte)(result.ResponseData[0] & _parms.Mcx25RegisterMask[2]);
                    }
                    else if (_parms.SelectedDevice == SelectedDevice.Winbond)
                    {
                        Logger.Info("   DUT{0} - READ  Register  - Winbond ", _parms.DutId);

                        //STATUS1
                        var result = _api.ReadSpecialData(0x05, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register1: ", result.ResponseData));
                        // Winbond values are stored unmasked here; the verify path compares them
                        // with the device value under the mask.
                        WinStatusReg1 = result.ResponseData[0];

                        //STATUS2
                        result = _api.ReadSpecialData(0x35, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register2: ", result.ResponseData));
                        // Status register 2 is read with opcode 0x35, which differs from its write
                        // opcode 0x31.
                        WinStatusReg2 = result.ResponseData[0];

                        //STATUS3
                        result = _api.ReadSpecialData(0x15, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register3: ", result.ResponseData));
                        // The three Winbond reads run in order 1, 2, 3 and overwrite the
                        // properties one by one, so an exception partway leaves a mix of old and
                        // new values.
                        WinStatusReg3 = result.ResponseData[0];
                    }
                    else
                    {
                        // This path reports VerifyRefRegFailed although it is a read, so callers
                        // cannot tell a read failure from a verify failure by error code.
                        throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                            $" No device selected to verify Register.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Dispatches to the vendor-specific verify; throws when neither vendor is selected.
        /// </summary>
        private void VerifyStatusRegister()
        {
            // The same vendor choice as Run is repeated here because Verify jobs reach this method
            // directly without passing through the write branches.
            if (_parms.SelectedDevice == SelectedDevice.Macronix)
            {
                Logger.Info("   DUT{0} - Verify Register  - Macronix MX25L", _parms.DutId);
                MacronixVerifyRegister();
            }
            else if (_parms.SelectedDevice == SelectedDevice.Winbond)
            {
                Logger.Info("   DUT{0} - Verify Register  - Winbond ", _parms.DutId);
                WinbondVerifyStatusRegister();
            }
            else
            {
                throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                    $" No device selected to verify Register.");
            }
        }

        /// <summary>
        /// Status and configuration must match in every bit; the security register compares only
        /// the bits set in Mcx25RegisterMask[2].
        /// </summary>
        private void MacronixVerifyRegister()
        {
            //STATUS
            var response = _api.ReadSpecialData(0x05, 1, 10, 0);
            // Compared without a mask: a configured 0x40 against a device value of 0x42 fails,
            // even if bit 1 is one the device sets on its own.
            if (McxStatusReg != response.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                    $"Status Register - Bit:[7-0] - Expected:0x{McxStatusReg:X2} - Actual:0x{response.ResponseData[0]:X2} ");
            }

            //CONFIG
            response = _api.ReadSpecialData(0x15, 1, 10, 0);
            // The status check must pass first; a status mismatch throws before the configuration
            // register is read.
            if (McxConfigReg != response.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                    $"Configuration Register - Bit:[7-0] - Expected:0x{McxConfigReg:X2} - Actual:0x{response.ResponseData[0]:X2} ");
            }

            //SECURITY
            response = _api.ReadSpecialData(0x2B, 1, 10, 0);
            // Both sides are masked, so bits outside the mask in the configured value do not cause
            // a failure.
            if ((McxSecurityReg & _parms.Mcx25RegisterMask[2]) != (response.ResponseData[0] & _parms.Mcx25RegisterMask[2]))
            {
                // The message prints the unmasked configured and device values with no zero
                // padding, so a masked-out bit can appear to differ here though the check ignored
                // it.
                throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                    $"Security Register - Bit:[7-0] - Expected:0x{McxSecurityReg:X} - Actual:0x{response.ResponseData[0]:X} ");
            }
        }

        /// <summary>
        /// Both sides are masked, so bits outside the mask in the configured value (such as a raw
        /// value stored by Read) do not cause a failure.
        /// </summary>
        private void WinbondVerifyStatusRegister()
        {
            //STATUS1
            var response = _api.ReadSpecialData(0x05, 1, 10, 0);
            // Worked case: mask 0xFC and device 0x9F give 0x9C; a configured 0x9C masks to 0x9C as
            // well, so the check passes even though bits 1-0 differ.
            var winStatusRegister1 = (byte)(response.ResponseData[0] & _parms.Win25RegisterMask[0]);
            if ((WinStatusReg1 & _parms.Win25RegisterMask[0]) != winStatusRegister1)
            {
                // Expected shows the unmasked property while Actual shows the masked device byte,
                // so the two printed values may differ in bits outside the mask.
                throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                    $"Status Register1 - Bit:[7-0] - Expected:0x{WinStatusReg1:X} - Actual:0x{winStatusRegister1:X} ");
            }

            //STATUS2
            response = _api.ReadSpecialData(0x35, 1, 10, 0);
            // Register 2 uses mask entry [1], so Win25RegisterMask needs at least three entries
            // for the whole check to run.
            var winStatusRegister2 = (byte)(response.ResponseData[0] & _parms.Win25RegisterMask[1]);
            if ((WinStatusReg2 & _parms.Win25RegisterMask[1]) != winStatusRegister2)
            {
                throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                    $"Status Register2 - Bit:[15-8] - Expected:0x{WinStatusReg2:X} - Actual:0x{winStatusRegister2:X} ");
            }

            //STATUS3
            response = _api.ReadSpecialData(0x15, 1, 10, 0);
            // Register 3 shares opcode 0x15 with the Macronix configuration read; which register
            // it reaches depends on the selected vendor.
            var winStatusRegister3 = (byte) (response.ResponseData[0] & _parms.Win25RegisterMask[2]);
            if ((WinStatusReg3 & _parms.Win25RegisterMask[2]) != winStatusRegister3)
            {
                throw new ViperException(ErrorCodes.VerifyRefRegFailed,
                    $"Status Register3 - Bit:[23-16] - Expected:0x{WinStatusReg3:X} - Actual:0x{winStatusRegister3:X} ");
            }
        }

        /// <summary>
        /// Always reports false and adds no errors.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Returns false for any input and adds nothing to the errors collection.
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            // Returns null for any input, as do PutData, Get and Put below.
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
