using AlgoApi;
using AlgoFoundation;
using AlgoFoundation.Utility;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.ConfigBase;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Serialization;
using ViperExceptions;

namespace DorvaTix.StdOperations
{
    #region RPMC SETUP CLASS

    /// <summary>
    /// Sets up RPMC counter 0 using a fixed test root key and fixed key data, logging each
    /// intermediate value.
    /// </summary>
    [Serializable()]
    public class RpmcSetup : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Once this flag is set to 'False', running the operation will exit without any processing or device comms
        /// </summary>
        private bool _enabled = true;

        private AlgoFpgaApiv04 _api;
        private StdSpiAlgorithmSettings _parms;

        private SQspiCommandParameters WriteKey;
        private SQspiCommandParameters ReadStatus;

        #region Supporting Properties

        public bool Optional
        {
            get { return false; }
        }
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public string Name
        {
            get { return "RPMC Setup"; }
        }
        public bool ModifiesDevice
        {
            get { return false; }
        }
        /// <summary>
        /// If the Operation accesses Hardware, ensure that the it is not affected by concurrency. the Hardware interfaces will automatically corrupt data if 'RunSerial' is false
        /// </summary>
        public bool RunSerial
        {
            get { return false; }
        }
        #endregion

        #region CONSTRUCTORS

        public RpmcSetup(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;

            WriteKey = new SQspiCommandParameters("RPMC Write", 0x9B, 1, 1, 1, 1, 0, 0);
            // Differs from the WriteKey parameters only in its opcode, 0x96, which reads the
            // status.
            ReadStatus = new SQspiCommandParameters("RPMC Read Status", 0x96, 1, 1, 1, 1, 0, 0);
        }

        #endregion

        #region OPERATION INTERFACE

        /// <summary>
        /// Transactions used to Setup RPMC Counters
        /// </summary>
        public void Run()
        {
            byte[] status;
            uint counterAddress;
            byte[] HmacData;
            byte[] HmacKey;
            byte[] HmacSha256Sig;

            //// RESET device registers
            _api.ResetCommandInterface();

            //// Load the current Status into Return Variable
            _api.ReadDataFifo(ReadStatus, 0, 1, 0x31, out status);

            Logger.Info(_api.CreateStringFromBuffer("Status Data: ", status));

            // Only counter 0 is set up; the value also goes into the HMAC message and the write
            // call.
            counterAddress = 0;  // Counter to Set (0, 1, 2, 3)

            byte cmdTypeWritePrivateKey = 0x00;

            // Set the root key 
            byte[] sharedSecretKey = new byte[32];
            // The test root key is the bytes 0x00 to 0x1F in order.
            for (byte i = 0; i < 32; i++)
                sharedSecretKey[i] = i;   // Create a test key for RPMC

            // Show the root key
            Logger.Info(_api.CreateStringFromBuffer(" Root Key: ", sharedSecretKey));

            // The signed message is the opcode, then counterAddress, then CmdType, with byte 3
            // left zero. With both values 0 here, this gives the same message as [0x9B, 0, 0, 0].
            HmacData = new byte[4];
            HmacData[0] = 0x9b;
            HmacData[1] = (byte)counterAddress;
            HmacData[2] = cmdTypeWritePrivateKey;

            Logger.Info(_api.CreateStringFromBuffer(" hmacMessage: ", HmacData));

            HmacKey = sharedSecretKey;

            Logger.Info(_api.CreateStringFromBuffer(" hmacKey: ", HmacKey));

            HmacSha256Sig = CreateToken(HmacData, HmacKey);

            Logger.Info(_api.CreateStringFromBuffer("HMAC-SHA256 Signature: ", HmacSha256Sig));

            // Keeps bytes 4-31 of the 32-byte HMAC, because only 28 bytes fit after the key.
            byte[] Hmac = new byte[28];

            for (byte i = 0; i < 28; i++)
                Hmac[i] = HmacSha256Sig[4 + i];

            // Send the setup to the RPMC
            byte[] SetKeyData = new byte[62];

            SetKeyData[0] = cmdTypeWritePrivateKey;  // Payload Size

            for (byte i = 0; i < 32; i++)
                SetKeyData[2 + i] = sharedSecretKey[i];
            for (byte i = 0; i < 28; i++)
                SetKeyData[34 + i] = Hmac[i];             // Add extra 2 for the reserved and payload size

            Logger.Info(_api.CreateStringFromBuffer("Writing Data - Set Key: ", SetKeyData));

            // Write the key to the RPMC
            _api.WriteCmdFifoData(WriteKey, counterAddress, SetKeyData);

            // Get the Response
            _api.ReadDataFifo(ReadStatus, counterAddress, 1, 0x31, out status);

            // Display the Response
            Logger.Info(_api.CreateStringFromBuffer("Status Data: ", status));

            // Status 0x06 throws. Status 0x02 only logs and continues, so a root key already
            // present does not stop the HMAC update.
            if (status[0] == 0x06) throw new ViperException(ErrorCodes.OtherFail, $" Failed to write the Root Key - Status:0x{status[0]:X2} ");

            if (status[0] == 0x02) Logger.Info(_api.CreateStringFromBuffer(" Root Key is already set - Status:0x{0:X2} ", status));

            if (status[0] == 0x80) Logger.Info(_api.CreateStringFromBuffer(" Passed to set new Root Key - Status:0x{0:X2} ", status));

            // Setup the HMAC and load it into the RPMC Device
            UpdateHmac(sharedSecretKey, 1, cmdTypeWritePrivateKey);
        }

        /// <summary>
        /// Helper function for encoding a Hmac
        /// </summary>
        /// <param name="message"></param>
        /// <param name="keyByte"></param>
        /// <returns></returns>
        private byte[] CreateToken(byte[] message, byte[] keyByte)
        {
            using (HMACSHA256 hmac = new HMACSHA256(keyByte))
            {
                return hmac.ComputeHash(message);
            }
        }

        /// <summary>
        /// Update the RPMC HMAC registers with the desired key
        /// </summary>
        /// <param name="rootKey">Root Key data</param>
        /// <param name="commandType">Type of command - 1 HMAC 0 Root Key</param>
        /// <param name="counterAddress">Indices to track RPMC</param>
        private void UpdateHmac(byte[] rootKey, byte commandType, byte counterAddress)
        {
            byte[] UpdateHmacData;
            byte[] keyData;
            byte[] rootKeyHmacSHA256;
            byte[] updateHmacMessage;

            // 38 bytes: byte 0 from counterAddress, byte 1 zero, bytes 2-5 the key data, bytes
            // 6-37 the full 32-byte signature.
            UpdateHmacData = new byte[4 + 28 + 4 + 2];

            UpdateHmacData[0] = counterAddress;  // Payload Size
            keyData = new byte[4] { 0x12, 0x34, 0x56, 0x78 };

            Logger.Info(_api.CreateStringFromBuffer(" hmacMessage1: ", keyData));
            Logger.Info(_api.CreateStringFromBuffer(" hmacKey1: ", rootKey));

            // The update signature is keyed with HMAC(rootKey, keyData), so the device must hold
            // this same root key for the check to pass.
            rootKeyHmacSHA256 = CreateToken(keyData, rootKey);

            Logger.Info(_api.CreateStringFromBuffer("HMAC-SHA256 Signature1: ", rootKeyHmacSHA256));

            updateHmacMessage = new byte[8];
            updateHmacMessage[0] = 0x9B;
            updateHmacMessage[1] = commandType;
            updateHmacMessage[2] = counterAddress;
            updateHmacMessage[3] = 0x00;
            updateHmacMessage[4] = 0x12;
            updateHmacMessage[5] = 0x34;
            updateHmacMessage[6] = 0x56;
            updateHmacMessage[7] = 0x78;

            Logger.Info(_api.CreateStringFromBuffer(" hmacMessage2: ", updateHmacMessage));
            Logger.Info(_api.CreateStringFromBuffer(" hmacKey2: ", rootKeyHmacSHA256));

            byte[] updateHmacSHA256 = CreateToken(updateHmacMessage, rootKeyHmacSHA256);

            Logger.Info(_api.CreateStringFromBuffer("HMAC-SHA256 Signature2: ", updateHmacSHA256));

            // Setup outgoing data
            for (byte i = 0; i < 4; i++) UpdateHmacData[2 + i] = keyData[i];
            for (byte i = 0; i < 32; i++) UpdateHmacData[6 + i] = updateHmacSHA256[i];

            Logger.Info(_api.CreateStringFromBuffer("Writing Data - Update HMAC Register: ", UpdateHmacData));

            // Send the Request
            _api.WriteCmdFifoData(WriteKey, commandType, UpdateHmacData);

            // Wait for the Response
            System.Threading.Thread.Sleep(100);
            byte[] status;

            // Get the Response
            _api.ReadDataFifo(ReadStatus, commandType, 1, 0x31, out status);

            // Display the Response
            Logger.Info(_api.CreateStringFromBuffer("Status Data: ", status));

            if (status[0] != 0x80)
            {
                throw new ViperException(ErrorCodes.OtherFail, $" Failed to set HMAC - Status:0x{status[0]:X2} ");
            }
        }

        #endregion

        #region DRIVER INTERFACE STUFF

        /// <summary>
        /// Validate that the Operation can successfully execute in its current state.
        /// </summary>
        /// <param name="errors">List of errors populated if unsuccessful</param>
        /// <returns>boolean: True if successful, False if not.</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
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
        #endregion
    }

    #endregion
}
