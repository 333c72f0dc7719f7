/*
 * Runs a serial NOR flash programming job on a 16 Mbit part that accepts either of two three-byte
 * device IDs. It also defines the run steps that job uses. The constructor fixes device constants
 * and help text. Init builds one SuperAlgoParameter object and hands it to the flash region, the
 * power steps, the ID check, the register clear, the post-region register step and the erase.
 * ConstructOperationQueue then orders those steps by job type and by the erase/blank-check mode.
 * SuperAlgoIdCheck must run before SuperAlgoClearStatusRegister, because the ID it matches sets
 * SelectedDevice on the parameters, and the register clear picks its write sequence from that
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Threading;

using AlgoApi;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using AlgoFoundation;
using DorvaTix.StdOperations;
using Newtonsoft.Json;

/*
 * Super Algo
 * Supported Devices: *Hard coded in the algo*
 * Macronix - MX25V1645FM1
 * Winbond  - W25Q16JVSN-M
 */

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// Algorithm entry point: it supplies device constants, builds the run steps in Init, and turns
    /// a requested flow into an ordered DriverOperation queue.
    /// </summary>
    public class SuperAlgo : BaseAlgo, IDriverOperationQueue
    {
        /// <summary>
        /// Returns false without driving the device at all.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Powers the device up, reads three ID bytes with command 0x9F, and always powers down
        /// again before returning. The result is true when any check fails: the call did not
        /// succeed, the reply is not 3 bytes, or the reply is three 0xFF bytes. For example, a
        /// reply of FF FF FF gives true, and C2 23 15 gives false.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            bool fail = false;
            PowerUp.Run();

            // A reply made only of 0xFF bytes is treated like no device answering, so it counts as
            // a failure.
            byte[] idBuf = new byte[] { 0xFF, 0xFF, 0xFF };
            apiResponseDetails details = FpgaApi.ReadSpecialData(0x9F, 3, 10, 0);
            if (details.Status != spiApiResponseStatus.Success)
            {
                fail = true;
            }

            // All three checks only set fail and never return early, so PowerDown below still runs
            // after a failed read.
            if (details.ResponseData.Length != 3)
            {
                fail = true;
            }

            if (details.ResponseData.SequenceEqual(idBuf))
            {
                fail = true;
            }

            PowerDown.Run();
            return fail;
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        public SuperAlgo()
        {
            Name = "Super Algo";
            DriverFeature = "Multi Chip Algo";
            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 0x00;

            IoVoltage = VoltageLevel.V3_3;
            Manufacturer = ManufacturerList.Custom;
            Keywords = "Serial NOR Flash";

            // DeviceId is one of the four inputs to CalculateDriverId below; changing it changes
            // the driver identity.
            DeviceId = 0x68DF;
            MemorySize = "16MBit";
            PartNamesString = "SPI_16MBit_130102";
            DeviceMenuName = "SPI_16MBit_130102";
            DevicePackage = "SO8";
            AdapterListString = "130102";
            // Becomes NumUserPages in the shared parameters. SuperAlgoErase also uses it: 8192 /
            // 256 gives 32 blocks of 64 KB to erase.
            NumUserPages = 8192;
            ClockSpeed = ClockFrequency.Mhz4;

            // Holds two 3-byte IDs back to back. SuperAlgoIdCheck splits the array into groups of
            // three and accepts a device that matches either group. Its first byte, 0xC2 or 0xEF,
            // sets SelectedDevice. Any added ID must keep the length a multiple of 3, or the ID
            // check throws.
            ChipId = new byte[] { 0xC2, 0x23, 0x15, 0xEF, 0x70, 0x15 };
            FootNotes += "Supported Devices:\r\nMacronix - MX25V1645FM1\r\nWinbond  - W25Q16JVSN-M\r\n";
            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are set, because
            // it reads all four.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Initializations that may need to be changed
            InitTimeoutMs = 3000;
            // Copied into the shared parameters in Init, so a change here must be made before Init
            // runs.
            BusyTimeoutMs = 500;

            // Device Specific Information
            FootNotes += "\r\n            *** Macronix Device:\r\n" +
                "Status Register:\r\n" +
                "  Bit        Name                            Settings";
            // The footnote text is appended piece by piece with +=, so the order of these
            // statements is the order shown to the user.
            FootNotes += "\r\n   7         Status Register Write Protect   0: Protection Disabled(Default), 1: Protection Enabled\r\n" +
                "   6         Quad Enable                       0: Disabled, 1: Enabled\r\n" +
                "  5-2        BP[3:0]                         See Protected Area table\r\n";
            FootNotes += "\r\nConfiguration Register:\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "   3         TB (top/bottom select)          0: Top area protected(default), 1: Bottom area protected\r\n";
            FootNotes += "\r\nSecurity Register:\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "   1         LDSO (lock down security OTP)   0: not lock down(default), 1: lock down\r\n";

            FootNotes += "\r\n            *** Winbond device:\r\n" +
                "Status Register 1: S7 - S0\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "   7         Status Register Protect         0: Disabled(Default), 1: Enabled\r\n" +
                "   6         Sector Protect                  0: 64k Sectors, 1: 4k Sectors\r\n" +
                "   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM\r\n" +
                "  4-2        Block Protection Bits[2:0]      See Protected Area table\r\n";

            FootNotes += "\r\nStatus Register 2: S15 - S8\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "   15        Suspend Status - read only \r\n" +
                "   14        Complement Protect              0: non-reversed, 1: reversed \r\n" +
                " 13-11       Security Register Lock Bits 3-1 0: Unlocked, 1: Locked (OTP)\r\n" +
                "   9         Quad Enable                     0: Disabled, 1: Enabled\r\n" +
                "   8         Status Register Lock - volatile          \r\n";

            FootNotes += "\r\nStatus Register 3: S23 - S16\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "   23        Hold/Reset (if implemented)     0: Hold, 1: Reset \r\n" +
                " 22-21       Output Drive Strength 1-0       00:100%, 01:75%, 10:50%, 11:25%(Default)\r\n" +
                "   18        Write Protect Selection         0: CMP-SEC-TB-BP[2:0], 1: Individual Block Lock";

            // listed pins that we don't care about for continuity check
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }
        /// <summary>
        /// Stays null until Init runs. ConstructOperationQueue writes JobOperation through it, so
        /// it must not be called before Init.
        /// </summary>
        private SuperAlgoParameter StdParameters { get; set; }

        /// <summary>
        /// Initialize the Algo.  See products.xml for proper operation flow.
        /// </summary>
        public override void Init()
        {
            // Builds the adapter and part-name lists from the strings set in the constructor. It
            // then casts FpgaApi to the v04 interface that every step below receives.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // We need to make two copies of the command structure.. one for READ, one for PROGRAM.
            // Because right now there's no predefined way to select the command to use at run time.

            SQspiCommandParameters cmdRead = new SQspiCommandParameters("Read", 0x3, 1, 1, 1, 3, 0, 0);

            // The write command uses 0x02 with a 3-byte address, as the read command does. It also
            // carries 0x05 as the status read and 0xFC as the status mask for the flash region's
            // program path.
            SQspiCommandParameters cmdWrite = new SQspiCommandParameters("Page Programming"
                                                                         , 0x02    // Page Program command
                                                                         , 1
                                                                         , 1
                                                                         , 1
                                                                         , 3
                                                                         , 0
                                                                         , 0
                                                                         , 0x05    // Status Reg
                                                                         , 0x06    // Status Reg
                                                                         , 0xFC    // Status Reg
                                                                         , 0
                                                                         , 0xff    // Address increment
                                                                         );

            // One parameter object is filled from the algorithm's settings and handed to every
            // step below. That is how SuperAlgoIdCheck's SelectedDevice and UniqueId reach the
            // later steps.
            SuperAlgoParameter parms = new SuperAlgoParameter(this);
            parms.DutId = DutId;
            parms.PageSize = PageSize;
            parms.NumUserPages = NumUserPages;
            parms.ClockSpeed = ClockSpeed;
            parms.DataWidth = DataWidth;
            parms.DataMode = DataMode;
            parms.IoVoltage = IoVoltage;
            parms.InitTimeoutMs = InitTimeoutMs;
            parms.BusyTimeoutMs = BusyTimeoutMs;
            parms.EraseTimeoutMs = EraseTimeoutMs;
            parms.ChipId = ChipId;
            parms.BlankState = BlankState;
            // 0xFC means status bits 7-2 are the ones compared; bits 1-0 are left out of that
            // comparison.
            parms.StatusRegisterMask = 0xFC;

            // Per-device register expectations: index 0, 1 and 2 stand for status registers 1, 2
            // and 3. SelectedDevice.Macronix uses only index 0 in SuperAlgoClearStatusRegister.
            parms.Mcx25RegisterDefault = new byte[] { 0x00, 0x00, 0x00 };
            parms.Mcx25RegisterMask = new byte[] { 0xFC, 0x08, 0x02 };

            // For SelectedDevice.Winbond, register 3 must read back 0x60 under mask 0x64. For
            // example, a read of 0xE0 gives 0xE0 & 0x64 = 0x60 and passes, while 0x64 fails.
            parms.Win25RegisterDefault = new byte[] { 0x00, 0x00, 0x60 };
            // Register 2 is also ANDed with 0xC7 during the check, so only 0x7A & 0xC7 = 0x42
            // (bits 6 and 1) are compared against default 0x00.
            parms.Win25RegisterMask = new byte[] { 0xFC, 0x7A, 0x64 };
            StdParameters = parms;

            // 4194304 is 4 * 1024 * 1024. It is passed to the CRC32 flash region under the key
            // MaxSubRangeSize.
            var overrideSettings = new Dictionary<string, string> { { "MaxSubRangeSize", "4194304" } };
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, overrideSettings, FpgaApiV04, StdParameters
                                                , cmdRead, cmdWrite);
            // Region index 0 in the operation queue refers to this flash region, the only one
            // added.
            MemoryRegions.Add(FlashCrc32);

            // DoEmptySocketTest calls these two operations directly, so it also depends on Init
            // having run.
            PowerUp = new PowerUpOperation(FpgaApiV04, StdParameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, StdParameters);

            // Add Operations
            PreRegionOperations.Add(new SuperAlgoIdCheck(FpgaApiV04, StdParameters));
            // The order of the pre-region steps matters: ConstructOperationQueue treats
            // PreRegionOperations[0] as the ID check and [1] as the register clear.
            PreRegionOperations.Add(new SuperAlgoClearStatusRegister(FpgaApiV04, StdParameters));
            // This post-region step is PostRegionOperations[0], which is queued last in every flow
            // when it is enabled.
            PostRegionOperations.Add(new SuperAlgoStatusRegisterMcxWin(FpgaApiV04, StdParameters, 0));

            // ConstructOperationQueue reads EraseOperation.Name when it queues the erase step.
            EraseOperation = new SuperAlgoErase(FpgaApiV04, StdParameters);
        }

        /// <summary>
        /// Serializes a fixed object with no device data. The output is always
        /// {"CommStandard":1,"Flash":{},"CPU":{}}.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var flash = new { };
            var cpu = new { };
            var comm = new { CommStandard = 1, Flash = flash, CPU = cpu };

            return JsonConvert.SerializeObject(comm);
        }

        /// <summary>
        /// Builds the ordered step list for one job. A StandardFlow with program and
        /// BceNormalSmartBC gives: ID check, register clear, smart blank check, erase, blank check,
        /// program, verify, then the post-region step. ReadDevice gives: ID check, read of the
        /// requested regions, then the post-region step. Any other flow type queues only the
        /// post-region step.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // JobProcessEnum is reduced to an int so it can be compared with the BaseAlgo.JobName
            // values in the branches below.
            int jobOp = Convert.ToInt32(JobProcessEnum);

            if (ExecutionFlowType.StandardFlow == type)         // PROGRAMMING REQUESTED
            {
                // Any job other than program, including ones with no program or verify step, marks
                // the shared parameters as Verify.
                StdParameters.JobOperation = (jobOp == (int)BaseAlgo.JobName.program) ? JobOperation.Program : JobOperation.Verify;


                // The ID check is skipped here when disabled. In that case nothing in this flow
                // sets SelectedDevice, and the register clear throws if no device was selected
                // earlier.
                if (PreRegionOperations[0].Enabled)
                {
                    Console.WriteLine($" ********** Programming/Verify: Add Operation to the Queue: {PreRegionOperations[0].Name} ");
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0]));
                }

                // The register clear is queued only for program jobs, and its Enabled flag is not
                // checked. Verify jobs never write the status registers.
                if (jobOp == (int)BaseAlgo.JobName.program)         // Operation is not VERIFY
                {
                    Console.WriteLine($" ********** Programming/Verify: Add Operation to the Queue: {PreRegionOperations[1].Name} ");
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1]));
                }

                int jobBce = Convert.ToInt32(JobBceProcessEnum);
                Console.WriteLine($" ----> B C E - Value: {jobBce} ");

                // The three BCE checks are independent. BceNormalSmartBC passes all three (smart
                // blank check, erase, blank check), BceNormal gives erase and blank check, Erase
                // gives only the erase, and BlankCheck gives only the blank check.
                if (jobBce == (int)BceOperation.BceNormalSmartBC)
                {
                    Console.WriteLine($"     ****** Add SMART ERASE - BLANK CHECK - Operation to the Queue: {FlashCrc32.BlankCheckOperation[0].Name}");
                    queue.Enqueue(new DriverOperation(DriverOperationType.SmartBlankCheck, null, new int[] { 0 }));
                }

                // The erase step runs SuperAlgoErase over the whole device, not over the enabled
                // regions.
                if ((jobBce == (int)BceOperation.BceNormalSmartBC) || (jobBce == (int)BceOperation.BceNormal) || (jobBce == (int)BceOperation.Erase))
                {
                    Console.WriteLine($"     ****** Add ERASE Operation to the Queue: {EraseOperation.Name} ");
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // The blank check is queued after the erase, so in the combined modes it checks
                // the freshly erased device against region 0.
                if ((jobBce == (int)BceOperation.BceNormalSmartBC) || (jobBce == (int)BceOperation.BceNormal) || (jobBce == (int)BceOperation.BlankCheck))
                {
                    Console.WriteLine($"     ****** Add BLANK CHECK Operation to the Queue: {FlashCrc32.BlankCheckOperation[0].Name} ");
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 0 }));
                }

                // Program and verify run only when region 0, the single flash region, is among the
                // enabled regions. A null array or an array without 0 skips both.
                if (null != enabledRegions && enabledRegions.Contains(0))
                {
                    switch (jobOp)
                    {
                        case (int)BaseAlgo.JobName.program:
                            {
                                Console.WriteLine($" -->> Add Programming & Verify to the Queue");
                                queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[] { 0 }));
                                queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                                break;
                            }
                        case (int)BaseAlgo.JobName.verify:
                            {
                                Console.WriteLine($" -->> Add Verify only to the Queue");
                                queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                                break;
                            }
                    }
                }
            }
            else if (ExecutionFlowType.ReadDevice == type)       // READ REQUESTED
            {
                // Unlike StandardFlow, the read flow queues the ID check without looking at its
                // Enabled flag.
                StdParameters.JobOperation = JobOperation.Read;
                Console.WriteLine($"  READ Operation: Add Operation to the Queue: {PreRegionOperations[0].Name} ");
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0]));

                // Reading needs at least one region. An empty or null array throws
                // NoFlashFilesSelected instead of returning a queue with no read.
                if (null != enabledRegions && enabledRegions.Length > 0)        // Check selected region is available
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    string errMsg = "ConstructOperationQueue has been called without a region enabled.";
                    throw new ViperException(ErrorCodes.NoFlashFilesSelected, errMsg);
                }
            }
            // Runs after the if/else, so the post-region step is appended for both flows and for
            // any other flow type.
            if (PostRegionOperations[0].Enabled)
            {
                Console.WriteLine($" ********** Add Operation to the Queue: {PostRegionOperations[0].Name} ");
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PostRegionOperations[0]));
            }
            return queue;
        }

        /// <summary>
        /// Passes all four pre-region and post-region operation lists to the base class check and
        /// returns its result.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations,
                PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
    /// <summary>
    /// Writes each status register of the detected device to its default value, then reads it back
    /// and compares it under the device's mask. It throws WriteRegisterFailed on any failed write
    /// or mismatch.
    /// </summary>
    [Serializable]
    public class SuperAlgoClearStatusRegister : IRun
    {
        //-----------------------------------------------------------------------------------------------
        // Member Variables
        private IAlgoApi _api = null;
        private SuperAlgoParameter _parms = null;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        //-----------------------------------------------------------------------------------------------
        public bool Optional { get { return true; } }
        public string Name { get { return "Clear Device Register"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        /// <summary>
        /// Set to true in the constructor. ConstructOperationQueue queues this step for program
        /// jobs without reading this flag.
        /// </summary>
        public bool Enabled { get; set; }
        //-----------------------------------------------------------------------------------------------
        public SuperAlgoClearStatusRegister(IAlgoApi api, SuperAlgoParameter parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }//-----------------------------------------------------------------------------------------------
        /// <summary>
        /// Uses SelectedDevice, which SuperAlgoIdCheck sets on the same parameters, so this step
        /// only works after the ID check has matched. Any other value, including ISSI, throws.
        /// </summary>
        public void Run()
        {
            if (SelectedDevice.Macronix == _parms.SelectedDevice)
            {
                MacronixClearStatusRegister();
            }
            else if (SelectedDevice.Winbond == _parms.SelectedDevice)
            {
                WinbondClearStatusRegister();
            }
            else
            {
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                               string.Format(" No device selected to write Register."));
            }
        }
        //-----------------------------------------------------------------------------------------------
        public void MacronixClearStatusRegister()
        {
            // SelectedDevice.Macronix path: one write with command 0x01, then a read-back with
            // 0x05.
            Logger.Info("   DUT{0} - MCX Clear Status Register  ", _parms.DutId);

            SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register"
                                                                , 0x01    // Write Register command
                                                                , 1       // Host Transfer speed
                                                                , 1       // one byte command
                                                                , 1       // command one wire
                                                                , 1       // 1 DQ line command
                                                                , 0       // No address to send
                                                                , 0       // No Mode Bits commands
                                                                , 0x05    // Status Register check command
                                                                , 0x06    // Status Register type
                                                                , 0xfffffffe // Status Register mask
                                                                , 0
                                                                , 0xffffffff // Address increment
                                                                );

            // Only byte 0 of Mcx25RegisterDefault is written, even though the array holds three
            // defaults.
            spiApiResponse resp = _api.WriteRegister(cmd, _parms.Mcx25RegisterDefault[0]);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                        string.Format(" Failed to write Status Register - Status: {0:X}  ", resp.ResponseValue));

            // Reads one byte with command 0x05 to confirm the write took effect.
            var details = _api.ReadSpecialData(0x05, 1, 10, 0);

            // The whole read-back byte is compared and no mask is applied. For example, a read of
            // 0x02 differs from the default 0x00 and throws.
            if (_parms.Mcx25RegisterDefault[0] != details.ResponseData[0])
            {
                // this device has a different status register
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                         string.Format("Status Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                         _parms.Mcx25RegisterDefault[0], details.ResponseData[0]));
            }
        }
        //-----------------------------------------------------------------------------------------------
        public void WinbondClearStatusRegister()
        {
            // SelectedDevice.Winbond path: three write/read-back pairs in a fixed order, 0x01 with
            // 0x05, 0x31 with 0x35, then 0x11 with 0x15. Each pair must pass before the next one
            // is sent.
            Logger.Info("   DUT{0} - WIN Clear Status Register  ", _parms.DutId);

            SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register 1"
                                                                , 0x01    // Write Register command
                                                                , 1       // Host Transfer speed
                                                                , 1       // one byte command
                                                                , 1       // command one wire
                                                                , 1       // 1 DQ line command
                                                                , 0       // No address to send
                                                                , 0       // No Mode Bits commands
                                                                , 0x05    // Status Register check command
                                                                , 0x06    // Status Register type
                                                                , 0xfffffffe // Status Register mask
                                                                , 0
                                                                , 0xffffffff // Address increment
                                                                );

            // Writes register 1 with Win25RegisterDefault[0] (0x00).
            spiApiResponse resp = _api.WriteRegister(cmd, _parms.Win25RegisterDefault[0]);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                        string.Format(" Failed to write Status Register 1 - Status: {0:X}  ", resp.ResponseValue));

            var details = _api.ReadSpecialData(0x05, 1, 10, 0);

            // Masked with 0xFC, so bits 1-0 are ignored. For example, a read of 0x03 gives 0x00
            // and passes, but 0x04 gives 0x04 and throws.
            if (_parms.Win25RegisterDefault[0] != (details.ResponseData[0] & _parms.Win25RegisterMask[0]))
            {
                // this device has a different status register
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                         string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                         _parms.Win25RegisterDefault[0], details.ResponseData[0]));
            }

            // The command value changes for register 2, but the status-check fields (0x05, 0x06,
            // mask) stay the same as for register 1.
            cmd = new SQspiCommandParameters("Write Status Register 2"
                                                                , 0x31    // Write Register 2 command
                                                                , 1       // Host Transfer speed
                                                                , 1       // one byte command
                                                                , 1       // command one wire
                                                                , 1       // 1 DQ line command
                                                                , 0       // No address to send
                                                                , 0       // No Mode Bits commands
                                                                , 0x05    // Status Register check command
                                                                , 0x06    // Status Register type
                                                                , 0xfffffffe // Status Register mask
                                                                , 0
                                                                , 0xffffffff // Address increment
                                                                );

            resp = _api.WriteRegister(cmd, _parms.Win25RegisterDefault[1]);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                        string.Format(" Failed to write Status Register 2 - Status: {0:X}  ", resp.ResponseValue));

            // Register 2 is read back with 0x35, a different command from the one used to write
            // it.
            details = _api.ReadSpecialData(0x35, 1, 10, 0);

            // The read is ANDed with 0xC7 and with mask 0x7A, leaving only bits 6 and 1. For
            // example, a read of 0x02 gives 0x02 and throws, while 0x01 gives 0x00 and passes.
            if (_parms.Win25RegisterDefault[1] != (details.ResponseData[0] & 0xC7 & _parms.Win25RegisterMask[1]))
            {
                // this device has a different status register
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                         string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                         _parms.Win25RegisterDefault[1], details.ResponseData[0]));
            }

            // The third write sends Win25RegisterDefault[2] (0x60), the only non-zero default.
            cmd = new SQspiCommandParameters("Write Status Register 3"
                                                                , 0x11    // Write Register 3 command
                                                                , 1       // Host Transfer speed
                                                                , 1       // one byte command
                                                                , 1       // command one wire
                                                                , 1       // 1 DQ line command
                                                                , 0       // No address to send
                                                                , 0       // No Mode Bits commands
                                                                , 0x05    // Status Register check command
                                                                , 0x06    // Status Register type
                                                                , 0xfffffffe // Status Register mask
                                                                , 0
                                                                , 0xffffffff // Address increment
                                                                );

            resp = _api.WriteRegister(cmd, _parms.Win25RegisterDefault[2]);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                        string.Format(" Failed to write Status Register 3 - Status: {0:X}  ", resp.ResponseValue));

            // Register 3 is read back with 0x15.
            details = _api.ReadSpecialData(0x15, 1, 10, 0);

            // For example, with mask 0x64, a read of 0x70 gives 0x60 and passes, while 0x20 gives
            // 0x20 and throws.
            if (_parms.Win25RegisterDefault[2] != (details.ResponseData[0] & _parms.Win25RegisterMask[2]))
            {
                // this device has a different status register
                throw new ViperException(ErrorCodes.WriteRegisterFailed,
                                         string.Format("Status Register 3 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                         _parms.Win25RegisterDefault[2], details.ResponseData[0]));
            }
        }

        /// <summary>
        /// The IRun members from here to the end of the class do no work: Validate and Test return
        /// false, and the data and message calls return null.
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
    /// <summary>
    /// Erases the device in 64 KB blocks with command 0xD8, in batches that each start at a
    /// computed address, and throws on the first failed batch.
    /// </summary>
    [Serializable]
    public class SuperAlgoErase : IRun
    {
        private AlgoFpgaApiv04 _api = null;

        private bool _enabled = true;
        private SuperAlgoParameter _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Device Initialization, Read Device Configuration Information"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public SuperAlgoErase(AlgoFpgaApiv04 api, SuperAlgoParameter parms)
        {
            _api = api;
            _parms = parms;
        }

        /// <summary>
        /// For NumUserPages = 8192, the device has 8192 / 256 = 32 blocks. With 16 blocks per
        /// batch, the loop runs twice: n = 0 starts at address 0, and n = 16 starts at 16 * 65536 =
        /// 0x100000.
        /// </summary>
        public void Run()
        {
            // Batch size: 16 blocks unless the device is small enough for one batch.
            uint blocksToErase = 16;

            // At 2048 pages or fewer, one batch covers the whole device. For example, 1024 pages
            // gives 4 blocks in a single pass. Below 256 pages both this value and the loop limit
            // are 0, so nothing is erased.
            if (_parms.NumUserPages <= 2048)
                blocksToErase = (uint)(_parms.NumUserPages / 256);

            SQspiCommandParameters blockEraseCmd = new SQspiCommandParameters("Block Erase Command - 64K"
                                          , 0xD8    //Block erase command - 64kB
                                          , 1       // Host Transfer speed
                                          , 1
                                          , 1
                                          , 3       // 3 byte address
                                          , 0
                                          , 0
                                          , 0x05    // Status Register check command
                                          , 0x06    // Status Register type
                                          , 0xfffffffe // Status Register mask
                                          , 0
                                          , 0xffffffff // Address increment
                                        );
            uint n = 0;
            // n counts 64 KB blocks, so NumUserPages / 256 assumes 256 pages per block. It
            // advances by the batch size each pass.
            for (; n < _parms.NumUserPages / 256; n += blocksToErase)
            {
                // Converts the block index to a byte address. 256 * 256 is 65536, the block size
                // passed to EraseDevice below.
                uint bank = (n * (256 * 256));

                // Each call asks for blocksToErase blocks of 65536 bytes starting at bank.
                _api.EraseDevice(blockEraseCmd, blocksToErase, 256 * 256, bank, (256 * 256));

                // EraseDevice's result is collected here. A failure reports the response text and
                // the batch's start address.
                spiApiResponse resp = _api.EndVerifyData(20000);
                if (resp.Fail)
                {
                    throw new ViperException(ErrorCodes.EraseInvalidReturnCode,
                            string.Format(" {0} at address 0x{1:X} ", resp.ResponseString, bank));
                }
            }
        }

        /// <summary>
        /// The IRun members from here to the end of the class do no work: Validate and Test return
        /// false, and the data and message calls return null.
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
    /// <summary>
    /// Reads the device's three ID bytes and accepts them if they match any 3-byte group in ChipId.
    /// The matching group's first byte sets SelectedDevice, and for two device kinds it also reads
    /// a 16-byte UniqueId into the shared parameters.
    /// </summary>
    [Serializable]
    public class SuperAlgoIdCheck : IRun
    {
        private IAlgoApi _api = null;

        private SuperAlgoParameter _parms = null;
        private bool _enabled = true;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "ID Check"; } }
        public bool ModifiesDevice { get { return false; } }
        /// <summary>
        /// This step reports RunSerial as true, unlike the register clear and the erase.
        /// </summary>
        public bool RunSerial { get { return true; } }

        public SuperAlgoIdCheck(IAlgoApi api, SuperAlgoParameter parameters)
        {
            _api = api;
            _parms = parameters;
        }

        /// <summary>
        /// ChipId is checked before the device is read, so a bad ID table fails without any ID
        /// read.
        /// </summary>
        public void Run()
        {
            // The command interface is reset first, so the ID read starts from a known state.
            _api.ResetCommandInterface();

            // The table must be a non-empty multiple of 3 bytes. With the constructor's 6 bytes,
            // the loop below compares 2 groups.
            uint chipIdLen = (uint)_parms.ChipId.Length;
            if (chipIdLen == 0)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                         string.Format("Device ID Error -  ChipId buffer is empty "));
            }
            else if (chipIdLen % 3 != 0)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                         string.Format("Device ID Error -  Invalid length of ChipId buffer "));
            }

            // Reads 3 ID bytes with command 0x9F and logs them before checking the status, so
            // failed reads are still logged.
            var details = _api.ReadSpecialData(0x9F, 3, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer("ID String: ", details.ResponseData));

            if (details.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                          string.Format("Device ID Error !!! "));
            }

            // Exactly 3 bytes are needed, because each ChipId group is compared byte for byte with
            // the whole reply.
            if (details.ResponseData.Length != 3)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                          string.Format("Device ID Error - unexpected ID length from device - {0} !!! ", details.ResponseData.Length));
            }

            byte[] segment = new byte[3];
            bool match = false;

            // The loop does not stop at a match and checks every group. For example, a reply of EF
            // 70 15 fails against group 0 (C2 23 15), matches group 1, and sets
            // SelectedDevice.Winbond.
            for (int n = 0; n < (chipIdLen / 3); n++)
            {
                int offset = n * 3;
                Array.Copy(_parms.ChipId, offset, segment, 0, 3);
                if (segment.SequenceEqual(details.ResponseData))
                {
                    match = true;

                    // Only the first ID byte picks the device kind. A match whose first byte is
                    // not one of the three values sets match but leaves SelectedDevice unchanged.
                    if (segment[0] == 0xC2)
                    {
                        _parms.SelectedDevice = SelectedDevice.Macronix;
                        ReadMcxUniqueId();
                    }
                    else if (segment[0] == 0xEF)
                    {
                        // SelectedDevice.Winbond reads no unique ID, so UniqueId keeps whatever
                        // value it had before.
                        _parms.SelectedDevice = SelectedDevice.Winbond;

                    }
                    else if (segment[0] == 0x9D)
                    {
                        _parms.SelectedDevice = SelectedDevice.Issi;
                        ReadIssiUniqueId();
                    }
                }
            }

            // Throws with both the expected ID table and the bytes read from the device, so the
            // message shows what was compared.
            if (!match)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                         string.Format("Device ID Error -  {0} -  {1} !!! "
                                     , _api.CreateStringFromBuffer("Expected Ids: ", _parms.ChipId)
                                     , _api.CreateStringFromBuffer("From Chip: ", details.ResponseData)));
            }
        }
        /// <summary>
        /// Sends the 5-byte command buffer through ReadSpecialMemory. It succeeds only if the
        /// response has success status and exactly 16 bytes, which are then copied into UniqueId.
        /// </summary>
        public void ReadIssiUniqueId()
        {
            byte[] cmdBuffer = new byte[] { 0x4B, 0x00, 0x00, 0x00, 0xFF };  // 0x4B - read unique ID command

            // The response is logged before its status is checked, so a failed read is still
            // recorded.
            apiResponseDetails details = _api.ReadSpecialMemory(cmdBuffer, 16, 4, 8);
            Logger.Info(_api.CreateStringFromBuffer("ISSI Unique ID from device: ",
                                                            details.ResponseData));
            if (details.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                          string.Format("Read Unique ID Error !!! "));
            }

            if (details.ResponseData.Length != 16)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                          string.Format("Read Unique ID Error - unexpected ID length from device - {0} !!! ", details.ResponseData.Length));
            }

            // UniqueId is replaced only after both checks pass, so a failed read leaves the
            // previous value in place.
            _parms.UniqueId = new byte[16];
            Array.Copy(details.ResponseData, 0, _parms.UniqueId, 0, 16);
        }
        /// <summary>
        /// Follows the same steps as ReadIssiUniqueId, except that the command buffer starts with
        /// 0x5A and has different address bytes.
        /// </summary>
        public void ReadMcxUniqueId()
        {
            byte[] cmdBuffer = new byte[] { 0x5A, 0x00, 0x01, 0xE0, 0xFF };  // 0x5A - Read unique ID command
            // The response must be exactly 16 bytes, which the length check below enforces before
            // the copy into UniqueId.
            apiResponseDetails details = _api.ReadSpecialMemory(cmdBuffer, 16, 4, 8);
            Logger.Info(_api.CreateStringFromBuffer("MCX Unique ID from device: ", details.ResponseData));

            if (details.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                          string.Format("Read Unique ID Error !!! "));
            }

            if (details.ResponseData.Length != 16)
            {
                throw new ViperException(ErrorCodes.VerifyIdFailed,
                                          string.Format("Read Unique ID Error - unexpected ID length from device - {0} !!! ", details.ResponseData.Length));
            }

            _parms.UniqueId = new byte[16];
            Array.Copy(details.ResponseData, 0, _parms.UniqueId, 0, 16);
        }

        /// <summary>
        /// The IRun members from here to the end of the class do no work: Validate and Test return
        /// false, and the data and message calls return null.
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
