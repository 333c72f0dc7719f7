/*
 * Loads up to four RPMC root keys from the HSM. For each configured slot it can write the root
 * key, and it then refreshes that counter's HMAC key through the SPI command FIFO. Run fetches one
 * 4-byte random value from the HSM. It then handles slots 1–4 in order, building signed payloads
 * with getCommandData and updateCommandData; both sign through getHmacSha256. After every write it
 * polls the RPMC status register through rpmcRootKeyWrittenCorrectly or rpmcHmacUpdatedCorrectly.
 * These throw ViperException on an error bit or after 1000 unsuccessful reads, so a failure in one
 * slot stops all later slots.
 */
using AlgoApi;
using AlgoFoundation;
using AlgoFoundation.Utility;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.ConfigBase;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using System;
using System.Security.Cryptography;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    public class RpmcOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        protected StdSpiAlgorithmSettings? _params;
        protected IAlgoFpgaV04? _api;
        protected BaseAlgo? _ref;
        /// <summary>
        /// Run skips a key slot whose Handle equals this value, so only slots holding a different
        /// handle are sent to the device.
        /// </summary>
        private const string DefaultHandle = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// The four key properties are hidden, security-configurable fields. Run reads only their
        /// Handle and fetches the key bytes from the HSM with it.
        /// </summary>
        [SecurityConfigurable("RPMC Private Key 1", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.Hidden)]
        public KeySpecialFeature PrivateRpmcKey1 { get; set; }

        [SecurityConfigurable("RPMC Private Key 2", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.Hidden)]
        public KeySpecialFeature PrivateRpmcKey2 { get; set; }

        [SecurityConfigurable("RPMC Private Key 3", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.Hidden)]
        public KeySpecialFeature PrivateRpmcKey3 { get; set; }

        [SecurityConfigurable("RPMC Private Key 4", ConfigurationAccess.ReadWrite, "Private Key Data to Initialize RPMC", ConfigurationPresentation.Hidden)]
        public KeySpecialFeature PrivateRpmcKey4 { get; set; }
        public bool Optional => false;

        public string Name => "RPMC Private Key Fields";
        
        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        /// <summary>
        /// Run uses _api and _ref directly, so both must be non-null by the time it is called.
        /// </summary>
        public RpmcOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, BaseAlgo algoRef)
        {
            _api = api;
            _params = parameters;
            _ref = algoRef;
            Enabled = true;
            // All four slots are created with identical settings, so they differ only in the
            // counter address Run pairs them with.
            PrivateRpmcKey1 = new KeySpecialFeature(SecurityDataUser.Protect, true) { UseCaseTemplateKey = "AES_KEY_TEMPLATE" };
            PrivateRpmcKey2 = new KeySpecialFeature(SecurityDataUser.Protect, true) { UseCaseTemplateKey = "AES_KEY_TEMPLATE" };
            PrivateRpmcKey3 = new KeySpecialFeature(SecurityDataUser.Protect, true) { UseCaseTemplateKey = "AES_KEY_TEMPLATE" };
            PrivateRpmcKey4 = new KeySpecialFeature(SecurityDataUser.Protect, true) { UseCaseTemplateKey = "AES_KEY_TEMPLATE" };
        }

        public void Run()
        {
            // Both commands share opcode 0x9B and identical transfer settings. The device tells
            // them apart by the cmdType byte at payload index 0: 0x00 writes a root key and 0x01
            // updates the HMAC key.
            SQspiCommandParameters WriteKeyParameters = new SQspiCommandParameters("Write Root Register Key", 0x9B, 1, 1, 1, 0, 0, 0);
            SQspiCommandParameters UpdateHmacParameters = new SQspiCommandParameters("Update HMAC Key", 0x9B, 1, 1, 1, 0, 0, 0);
            // The opcode is not placed in the payload, because the command parameters carry it. It
            // is still part of every HMAC message, so it must match the 0x9B above.
            byte opCodeWritePrivateKey = 0x9B;
            byte cmdTypeWritePrivateKey = 0x00;
            byte cmdTypeUpdateHmac = 0x01;
            byte reserved = 0x00;
            byte[] randomBytes;
            // One 4-byte random value is fetched per Run and reused as the new HMAC key data for
            // all four counters.
            randomBytes = _ref.HsmCall.GetRandom(4);
            // Root keys are only written when the blank check / erase choice is 4 (smart blank
            // check, erase and blank check: the whole-device setup). Any other choice only
            // refreshes the HMAC key, so the root key must already be in the device or the status
            // check reports it as uninitialized.
            int ProcessFlow = Convert.ToInt32(_ref.JobBceProcessEnum);

            // Slot 1 uses counter address 0x00. The root key is written only in the
            // smart-blank-check flow, but the HMAC update always follows. Each command waits for
            // the status register before the next one is sent.
            if (!PrivateRpmcKey1.Handle.Equals(DefaultHandle))
            {
                byte[] PrivateRpmcKeyData = _ref.HsmCall.getDataObject(PrivateRpmcKey1.Handle);
                byte[] CommandData = getCommandData(opCodeWritePrivateKey, cmdTypeWritePrivateKey, 0x00, reserved, PrivateRpmcKeyData);
                if (ProcessFlow == (int)BceOperation.BceNormalSmartBC)
                {
                    spiApiResponse writeStatus = _api.WriteCmdFifoData(WriteKeyParameters, 0, CommandData);
                    if (writeStatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.OtherFail, $"Write RPMC Root Key Register 1 Error - Value: {writeStatus.ResponseValue} Message: {writeStatus.ResponseString}");
                    }
                    rpmcRootKeyWrittenCorrectly(1);
                }
                // The HMAC update is signed with the same root key bytes. In flows that skip the
                // write, the HSM key must therefore match the one already in the device, or the
                // status poll reports a signature mismatch.
                CommandData = updateCommandData(opCodeWritePrivateKey, cmdTypeUpdateHmac, 0x00, reserved, PrivateRpmcKeyData, randomBytes);
                spiApiResponse updateHmacStatusR1 = _api.WriteCmdFifoData(UpdateHmacParameters, 0, CommandData);
                if (updateHmacStatusR1.Fail)
                {
                    throw new ViperException(ErrorCodes.OtherFail, $"Update HMAC Register 1 Error - Value: {updateHmacStatusR1.ResponseValue} Message: {updateHmacStatusR1.ResponseString}");
                }
                rpmcHmacUpdatedCorrectly(1);
            }

            // Slot 2 mirrors slot 1 with counter address 0x01. Error messages name the 1-based
            // register, while the payload carries the 0-based address (register 4 is 0x03).
            if (!PrivateRpmcKey2.Handle.Equals(DefaultHandle))
            {
                byte[] PrivateRpmcKeyData = _ref.HsmCall.getDataObject(PrivateRpmcKey2.Handle);
                byte[] CommandData = getCommandData(opCodeWritePrivateKey, cmdTypeWritePrivateKey, 0x01, reserved, PrivateRpmcKeyData);
                if (ProcessFlow == (int)BceOperation.BceNormalSmartBC)
                {
                    spiApiResponse writeStatus = _api.WriteCmdFifoData(WriteKeyParameters, 0, CommandData);
                    if (writeStatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.OtherFail, $"Write RPMC Root Key Register 2 Error - Value: {writeStatus.ResponseValue} Message: {writeStatus.ResponseString}");
                    }
                    rpmcRootKeyWrittenCorrectly(2);
                }
                CommandData = updateCommandData(opCodeWritePrivateKey, cmdTypeUpdateHmac, 0x01, reserved, PrivateRpmcKeyData, randomBytes);
                spiApiResponse updateHmacStatusR2 = _api.WriteCmdFifoData(UpdateHmacParameters, 0, CommandData);
                if (updateHmacStatusR2.Fail)
                {
                    throw new ViperException(ErrorCodes.OtherFail, $"Update HMAC Register 2 Error - Value: {updateHmacStatusR2.ResponseValue} Message: {updateHmacStatusR2.ResponseString}");
                }
                rpmcHmacUpdatedCorrectly(2);
            }

            if (!PrivateRpmcKey3.Handle.Equals(DefaultHandle))
            {
                byte[] PrivateRpmcKeyData = _ref.HsmCall.getDataObject(PrivateRpmcKey3.Handle);
                byte[] CommandData = getCommandData(opCodeWritePrivateKey, cmdTypeWritePrivateKey, 0x02, reserved, PrivateRpmcKeyData);
                if (ProcessFlow == (int)BceOperation.BceNormalSmartBC)
                {
                    spiApiResponse writeStatus = _api.WriteCmdFifoData(WriteKeyParameters, 0, CommandData);
                    if (writeStatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.OtherFail, $"Write RPMC Root Key Register 3 Error - Value: {writeStatus.ResponseValue} Message: {writeStatus.ResponseString}");
                    }
                    rpmcRootKeyWrittenCorrectly(3);
                }
                CommandData = updateCommandData(opCodeWritePrivateKey, cmdTypeUpdateHmac, 0x02, reserved, PrivateRpmcKeyData, randomBytes);
                spiApiResponse updateHmacStatusR3 = _api.WriteCmdFifoData(UpdateHmacParameters, 0, CommandData);
                if (updateHmacStatusR3.Fail)
                {
                    throw new ViperException(ErrorCodes.OtherFail, $"Update HMAC Register 3 Error - Value: {updateHmacStatusR3.ResponseValue} Message: {updateHmacStatusR3.ResponseString}");
                }
                rpmcHmacUpdatedCorrectly(3);
            }

            if (!PrivateRpmcKey4.Handle.Equals(DefaultHandle))
            {
                byte[] PrivateRpmcKeyData = _ref.HsmCall.getDataObject(PrivateRpmcKey4.Handle);
                byte[] CommandData = getCommandData(opCodeWritePrivateKey, cmdTypeWritePrivateKey, 0x03, reserved, PrivateRpmcKeyData);
                if (ProcessFlow == (int)BceOperation.BceNormalSmartBC)
                {
                    spiApiResponse writeStatus = _api.WriteCmdFifoData(WriteKeyParameters, 0, CommandData);
                    if (writeStatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.OtherFail, $"Write RPMC Root Key Register 4 Error - Value: {writeStatus.ResponseValue} Message: {writeStatus.ResponseString}");
                    }
                    rpmcRootKeyWrittenCorrectly(4);
                }
                CommandData = updateCommandData(opCodeWritePrivateKey, cmdTypeUpdateHmac, 0x03, reserved, PrivateRpmcKeyData, randomBytes);
                spiApiResponse updateHmacStatusR4 = _api.WriteCmdFifoData(UpdateHmacParameters, 0, CommandData);
                if (updateHmacStatusR4.Fail)
                {
                    throw new ViperException(ErrorCodes.OtherFail, $"Update HMAC Register 4 Error - Value: {updateHmacStatusR4.ResponseValue} Message: {updateHmacStatusR4.ResponseString}");
                }
                rpmcHmacUpdatedCorrectly(4);
            }
        }

        /// <summary>
        /// Builds the 63-byte Write Root Key payload: [0] cmdType, [1] counterAddress, [2]
        /// reserved, [3..34] the 32-byte key, and [35..62] bytes 4–31 of HMAC-SHA256 keyed with the
        /// key itself over {opCode, cmdType, counterAddress, reserved}. A shorter key leaves zero
        /// bytes at the end. A key longer than 32 bytes runs past the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        private byte[] getCommandData(byte opCode, byte cmdType, byte counterAddress, byte reserved, byte[] key)
        {
            byte[] commandData = new byte[63];

            byte[] hmacMessage = new byte[] { opCode, cmdType, counterAddress, reserved };
            byte[] hmacSha256Signature = getHmacSha256(hmacMessage, key);

            commandData[0] = cmdType;
            commandData[1] = counterAddress;
            commandData[2] = reserved;

            int cmdIndex = 3;
            foreach (var item in key)
            {
                commandData[cmdIndex++] = item;
            }

            // Starting at index 4 keeps the last 28 of the 32 signature bytes. With 3 header bytes
            // and a 32-byte key that fills exactly 63 bytes (3 + 32 + 28).
            for (int i = 4; i < hmacSha256Signature.Length; i++)
            {
                commandData[cmdIndex++] = hmacSha256Signature[i];
            }

            return commandData;
        }

        /// <summary>
        /// Builds the 39-byte Update HMAC payload: 3 header bytes, keyData at [3..6] and the full
        /// 32-byte signature at [7..38]. The signing key is derived first as HMAC-SHA256(rootKey,
        /// keyData). The signed message is opCode, cmdType, counterAddress and reserved followed by
        /// keyData[0..3]. keyData must hold at least 4 bytes; with more than 4, the signature
        /// overwrites the extra ones from index 7.
        /// </summary>
        private byte[] updateCommandData(byte opCode, byte cmdType, byte counterAddress, byte reserved, byte[] rootKey, byte[] keyData)
        {
            byte[] commandData = new byte[39];
            byte[] rootKeyHmacSHA256 = getHmacSha256(keyData, rootKey);
            byte[] updateHmacMessage = new byte[] { opCode, cmdType, counterAddress, reserved, keyData[0], keyData[1], keyData[2], keyData[3] };
            byte[] updateHmacSHA256 = getHmacSha256(updateHmacMessage, rootKeyHmacSHA256);

            commandData[0] = cmdType;     //Payload Size
            commandData[1] = counterAddress;
            commandData[2] = reserved;

            for (int i = 0; i < keyData.Length; i++)
            {
                commandData[3 + i] = keyData[i];
            }

            for (int i = 0; i < updateHmacSHA256.Length; i++)
            {
                commandData[7 + i] = updateHmacSHA256[i];
            }

            return commandData;
        }

        /// <summary>
        /// Returns the 32-byte HMAC-SHA256 of message under key; the HMACSHA256 instance is
        /// disposed after each call.
        /// </summary>
        private byte[] getHmacSha256(byte[] message, byte[] key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(message);
            }
        }

        /// <summary>
        /// Polls the RPMC status byte and returns once it reads exactly 0x80; an error bit throws
        /// at once. For example, 0x06 is not busy (0x06 &amp; 0x81 = 0x00) and is not 0x80, but
        /// 0x06 &amp; 0x82 = 0x02. The root-key overwrite error is therefore reported ahead of the
        /// bit-2 check.
        /// </summary>
        private void rpmcRootKeyWrittenCorrectly(int currentRegister)
        {
            SQspiCommandParameters ReadStatus = new SQspiCommandParameters("Read RPMC Status Register", 0x96, 1, 1, 1, 0, 0, 8);
            bool waitStatus = true;
            int maxTries = 0;

            // No delay separates the reads, so the limit counts status reads rather than elapsed
            // time.
            while (waitStatus && maxTries < 1000)
            {
                spiApiResponse statusReadResponse;
                byte[] readStatus;
                // Only the first returned byte is examined.
                statusReadResponse = _api.ReadDataFifo(ReadStatus, 0, 1, 1, out readStatus);

                // Busy reads and unrecognised status values both count toward the 1000-try limit.
                if ((readStatus[0] & 0x81) == 0x01)
                {
                    //Processing Command
                    maxTries++;
                }
                else if (readStatus[0] == 0x80)
                {
                    //Successful
                    return;
                }
                else if ((readStatus[0] & 0x82) == 0x02)
                {
                    throw new ViperException(ErrorCodes.OtherFail, $"Error Writing RPMC Root Key Register {currentRegister} - Root Key Register Overwrite - This Root Key Register has already been programmed with a key");
                }
                else if ((readStatus[0] & 0x84) == 0x04)
                {
                    throw new ViperException(ErrorCodes.OtherFail, $"Error Writing RPMC Root Key Register {currentRegister} - Signature mismatch / Counter Address out of range / CmdType is out of range / Incorrect payload size is received");
                }
                else
                {
                    maxTries++;
                }
            }

            // This is reached only when the loop ends without a return or a throw, that is, after
            // 1000 busy or unrecognised reads.
            if (maxTries >= 1000)
            {
                throw new ViperException(ErrorCodes.OtherFail, $"Error Writing RPMC Root Key Register {currentRegister} - Write Root Key Register timeout");
            }
        }

        /// <summary>
        /// Polls the same way as rpmcRootKeyWrittenCorrectly, but the status bits mean something
        /// else here. Bit 1 means the root key register is uninitialized and bit 2 means a
        /// signature mismatch. Failures use ErrorCodes.RegisterWriteFailed instead of OtherFail.
        /// </summary>
        private void rpmcHmacUpdatedCorrectly(int currentRegister)
        {
            SQspiCommandParameters ReadStatus = new SQspiCommandParameters("Read RPMC Status Register", 0x96, 1, 1, 1, 0, 0, 8);
            bool waitStatus = true;
            int maxTries = 0;

            while (waitStatus && maxTries < 1000)
            {
                spiApiResponse statusReadResponse;
                byte[] readStatus;
                statusReadResponse = _api.ReadDataFifo(ReadStatus, 0, 1, 1, out readStatus);

                // Every error test requires bit 7 clear. Any status with bit 7 set other than
                // exactly 0x80 (for example 0x81) matches no test and is retried until the limit.
                if ((readStatus[0] & 0x81) == 0x01)
                {
                    //Processing Command
                    maxTries++;
                }
                else if (readStatus[0] == 0x80)
                {
                    //Successful
                    return;
                }
                else if ((readStatus[0] & 0x82) == 0x02)
                {
                    throw new ViperException(ErrorCodes.RegisterWriteFailed, $"Error Updating RPMC HMAC Register {currentRegister} - Root Key Register Uninitialized - This Root Key Register has not been programmed with a key");
                }
                else if ((readStatus[0] & 0x84) == 0x04)
                {
                    throw new ViperException(ErrorCodes.RegisterWriteFailed, $"Error Updating RPMC HMAC Register {currentRegister} - Signature Mismatch - Provided Root Key for Register is not what is stored in device");
                }
                else
                {
                    maxTries++;
                }
            }

            if (maxTries >= 1000)
            {
                throw new ViperException(ErrorCodes.RegisterWriteFailed, $"Error Updating RPMC HMAC Register {currentRegister} - Update HMAC Register timeout");
            }
        }

        /// <summary>
        /// Validate that the Operation can successfully execute in its current state.
        /// </summary>
        /// <param name="errors">List of errors populated if unsuccessful</param>
        /// <returns>boolean: True if successful, False if not.</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Reports false and adds nothing to errors; Test below does the same.
            return false;

        }

        /// <summary>
        /// Test to determine if Operation is succeptible to an issue that requires restarting the test
        /// </summary>
        /// <param name="errors">List of errors populated if unsuccessful</param>
        /// <returns>boolean: True if successful, False if not.</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put each return null without using their arguments.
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
