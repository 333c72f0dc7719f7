/*
 * Erases the user area, picking the erase command size from the page count. Run walks the byte
 * range in fixed chunks, issues each erase through the FPGA API and waits for it with
 * EndVerifyData before moving on. The first failure throws with the address reached, so nothing
 * after it is erased. The other IRun members are stubs.
 */
using System;
using AlgoApi;
using DorvaTix;
using DorvaTix.StdOperations;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace AlgoGianGt25
{
    /// <summary>
    /// Flash Erase Operation:
    ///     Erases the device in 4K sectors (command 0x20) for devices up to 0x100 pages, otherwise in 64K blocks (command 0xD8).
    ///     Each erase completes when the busy bit in the status register is cleared.
    /// </summary> 
    [Serializable]
    public class AlgoGt25Erase : IRun
    {
        private AlgoApi.IAlgoFpgaV04 _api;
        private AlgoGt25AlgorithmSettings _parms;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return false; } }
        public string Name { get { return "Gt25 Flash Erase"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public bool  Enabled { get; set; }

        public AlgoGt25Erase(AlgoApi.IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            // 0x100 pages of 256 bytes make 64K, the 512-Kbit part; larger page counts take the
            // 64K-block path.
            if (_parms.NumUserPages <= 0x100)// 512-Kbit
            {
                // 4K Block Erase
                SQspiCommandParameters cmdParms = new SQspiCommandParameters(
                    "Erase Command - 4K", 0x20, 1, 1, 1, 3, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                // With 0x100 pages the bound is 16, so the loop runs once at address 0 and that
                // single call covers all 64K. A page count below 16, including 0, gives a bound of
                // 0 and runs no erase at all.
                for (UInt32 addr = 0; addr < _parms.NumUserPages / 16; addr += 16) // 16 x 4K
                {
                    UInt32 byteAddress = addr * 0x1000;
                    _api.EraseDevice(cmdParms, 16, 0x1000, byteAddress, 0x1000); // 4K

                    // Each call waits up to 20 s for its erase to finish before the next one
                    // starts.
                    spiApiResponse response = _api.EndVerifyData(20000);          // 20s timeout
                    if (response.Fail)            
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.EraseDeviceError,
                            $"{response.ResponseString} at address 0x{byteAddress:X} - status 0x{response.ResponseValue:X8}");
                    }
                }
            }
            else
            {
                // 64K Block Erase
                SQspiCommandParameters cmdParms = new SQspiCommandParameters(
                    "Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);  // SPI Mode: (Cmd, Addr, Data) = (1, 3, 1)
                // Each pass covers 8 × 64K = 512K. Example: 0x1000 pages gives a bound of 16, so
                // passes run at addr 0 and 8, which are byte addresses 0 and 0x80000.
                for (UInt32 addr = 0; addr < _parms.NumUserPages / 0x100; addr += 8) // 8 x 64K
                {
                    UInt32 byteAddress = addr * 0x10000;
                    _api.EraseDevice(cmdParms, 8, 0x10000, byteAddress, 0x10000);
                    spiApiResponse response = _api.EndVerifyData(20000); // 20s timeout

                    if (response.Fail)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.EraseDeviceError,
                            $"{response.ResponseString} at address 0x{byteAddress:X} - status 0x{response.ResponseValue:X8}");
                    }
                }
            }
        }

        /// <summary>
        /// Reports no validation error, and the accessors below return null.
        /// </summary>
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
