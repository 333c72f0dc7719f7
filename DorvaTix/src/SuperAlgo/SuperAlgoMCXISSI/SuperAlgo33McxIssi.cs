/*
 * Configures a driver for one SPI NOR flash part that can be either of two chip families, and
 * decides which device operations to run for each job. The constructor fills in catalog data. Init
 * then builds one shared parameter object and the region, power, setup, status and erase
 * operations that use it. ConstructOperationQueue chooses from those objects by list index, job
 * and blank-check mode, so Init has to run before it, as well as before CollectDeviceInfo and
 * DoEmptySocketTest, because StdParameters and those operations are only assigned in Init.
 */
using System;
using System.Collections.Generic;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DorvaTix.StdOperations;
using DorvaTix.SuperAlgo;
using DataIO.Logger;
using DataIO.LumenX.Utilities;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using Newtonsoft.Json;
using ViperExceptions;

namespace DorvaTix.SuperAlgo.SuperAlgoMCXISSI

{
    public class SuperAlgo33McxIssi : SuperAlgo, IDriverOperationQueue
    {
        /// <summary>
        /// Reports false without touching the device.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Powers the device, does a three-byte special-data read, then powers it down. It returns
        /// true when the read status is not Success, when the length is not 3, or when the bytes
        /// are all 0xFF. For example, FF FF FF gives true, and C2 23 15 gives false.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            var result = false;

            PowerUp.Run();

            var emptySocketId = new byte[] {0xff, 0xff, 0xff};

            var essResponse = FpgaApi.ReadSpecialData(0x9F, 3, 10, 0);
            if (essResponse.Status != spiApiResponseStatus.Success)
                result = true;

            if (essResponse.ResponseData.Length != 3)
                result = true;

            if (essResponse.ResponseData.SequenceEqual(emptySocketId))
                result = true;

            // Power-down runs whichever result was chosen, so the socket is left unpowered after
            // the check.
            PowerDown.Run();

            return result;
        }

        public SuperAlgo33McxIssi()
        {
            // Base AlgoImplFirmware
            //--------------------- 
            Name = "Super Algo Mcx Issi";
            DriverFeature = "Multi Chip Algo - Flash and Status Register, Read Unique ID";
            AlgoTypeVersion = 0x01;
            Version = 0x01;
            AlgoFlavor = 0x00;
            IoVoltage = VoltageLevel.V3_3;
            Manufacturer = ManufacturerList.Custom;

            Keywords = "Serial NOR Flash";

            DeviceId = 0xA626;
            MemorySize = "16MBit";
            PartNamesString = "SPI_16MBIT_33V_130102";
            DeviceMenuName = "SPI_16MBIT_33V_130102";
            DevicePackage = "SO8";
            AdapterListString = "130102";
            NumUserPages = 0x2000;
            ClockSpeed = ClockFrequency.Mhz4;
            ChipId = new byte[] {0xc2, 0x23, 0x15, 0x9d, 0x60, 0x15};

            FootNotes = "Supported Devices:\r\nMacronix - MX25V1635FM1\r\nISSI  - IS25LP016D\r\n";
            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor must already be set here, because
            // the driver id is derived from all four.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // Appends to the supported-devices text set above rather than replacing it.
            FootNotes += "\r\nStatus Register:\r\n  Bit        Name                            Settings" +
                "\r\n   7         Status Register Write Protect   0: Protection Disabled(Default), 1: Protection Enabled" +
                "\r\n   6         Quad Enable                     0: Disabled, 1: Enabled" +
                "\r\n  5-2        BP[3:0]                         See Protected Area table";

            PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }



        /// <summary>
        /// The one parameter object shared by every operation built in Init.
        /// ConstructOperationQueue writes JobOperation into it, so all queued operations see the
        /// same job mode.
        /// </summary>
        private SuperAlgoParameter StdParameters { get; set; }

        public override void Init()
        {
            // This method should be called prior to start any processing when other API
            // layers need to send queries to the algo before invoking the entry point.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Base options
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            // The program command and the two fast-read commands are handed only to the flash
            // region built below.
            var prgQspiCommand = new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 0x03, 0x00, 0x00, 5, 6, 0xFC, 0x0, 0xFF);
            var fastReadDualOutputQspiCommand = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 0x03, 0x00, 8);
            var fastReadQuadOutputQspiCommand = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 0x03, 0x00, 8);

            // Two sets of register defaults and masks are carried: three bytes for one family and
            // five for the other, following their names. The masks come in pairs with the
            // defaults, so each pair must keep matching lengths.
            StdParameters = new SuperAlgoParameter(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                Mcx25RegisterDefault = new byte[] { 0x00, 0x00, 0x00 },
                Mcx25RegisterMask = new byte[] { 0xFC, 0x08, 0x02 },
                Issi25RegisterDefault = new byte[] { 0x00, 0x01, 0x00, 0xE0, 0x00 },
                Issi25RegisterMask = new byte[] { 0xFC, 0xF1, 0xFF, 0xE0, 0xFF },
            };

            // Regions
            //---------
            var dict = new Dictionary<string, string>
            {
                ["MaxSubRangeSize"] = "4194304" // 4 MB
            };
            // This is the only region added here, and the queue refers to it as region 0. Work on
            // it is split into sub-ranges of at most 4194304 bytes.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, dict, FpgaApiV04, StdParameters, fastReadDualOutputQspiCommand, fastReadQuadOutputQspiCommand, prgQspiCommand);
            MemoryRegions.Add(FlashCrc32);

            //BCE and FPGA Commands
            PowerUp = new PowerUpOperation(FpgaApiV04, StdParameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, StdParameters);

            // PreRegionOperation - Algo Setup operations
            PreRegionOperations.Add(new SuperAlgoIdCheck(FpgaApiV04, StdParameters));
            // ConstructOperationQueue reads these by index: 0 is the ID check, 1 is this volatile
            // read-register setup, and 2 is the status clear, which only program jobs enqueue.
            // Those indexes match only if the list was empty before these adds.
            PreRegionOperations.Add(new SuperAlgoIssiSetVolatileReadRegisters(FpgaApiV04, StdParameters, 0, 0xF0));
            PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, StdParameters, 0x40));

            // PostRegionOperation - Algo Setup operations
            PostRegionOperations.Add(new SuperAlgoStatusRegisterMcxIssi(FpgaApiV04, StdParameters, 0));

            // Finish algo specific items
            EraseOperation = new SuperAlgoErase(FpgaApiV04, StdParameters);
        }

        /// <summary>
        /// Returns JSON of a result holding 1, the unique ID as a string and a timestamp. When no
        /// unique ID has been stored in StdParameters, an empty string is wrapped instead.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            string returnData = "";
            
            if ((StdParameters.UniqueId != null) && (StdParameters.UniqueId.Length > 0))
                returnData = FpgaApi.CreateStringFromBuffer("", StdParameters.UniqueId);

            var uniqueId = new UniqueId<string>(returnData);
            var timeStamp = new TimeStamp();
            var result = new Result<int, UniqueId<string>, TimeStamp>(1, uniqueId, timeStamp);

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Builds the ordered list of steps for one run. Setup runs first, then the erase and
        /// blank-check steps, then the memory work and finally the status register step. Each
        /// queued entry carries either an operation object or region indexes.
        /// </summary>
        public virtual Queue<DriverOperation>ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var driverOperationsList = new Queue<DriverOperation>();

            var job = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.StandardFlow)
            {
                // Any job other than program, including read-like values, is put into Verify mode
                // here.
                StdParameters.JobOperation = ((job == (int)BaseAlgo.JobName.program) ? JobOperation.Program : JobOperation.Verify);

                // Standard pre-region operations - Verify ID, Set Volatile Read registers, Clear Status Register
                driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
                driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));
                if (job == (int)BaseAlgo.JobName.program) // program
                    driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null));

                // For example, BceNormalSmartBC queues a smart blank check, an erase and a blank
                // check. BceNormal queues an erase and a blank check. Erase or BlankCheck queue
                // only that one step, and any other mode queues none.
                var jobBCE = Convert.ToInt32(JobBceProcessEnum);
                // Only the BceNormalSmartBC mode adds a smart blank check before erase and blank check.
                if (jobBCE == (int)BceOperation.BceNormalSmartBC)
                {
                    driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.SmartBlankCheck, null, new int[] { 0 }));
                }
                if ((jobBCE == (int)BceOperation.BceNormalSmartBC) ||
                    (jobBCE == (int)BceOperation.BceNormal) ||
                    (jobBCE == (int)BceOperation.Erase))
                {
                    driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }
                if ((jobBCE == (int)BceOperation.BceNormalSmartBC) ||
                    (jobBCE == (int)BceOperation.BceNormal) ||
                    (jobBCE == (int)BceOperation.BlankCheck))
                {
                    driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 0 }));
                }

                // Do memory operations only if selected region(s) valid
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // Jobs other than program and verify add no memory step.
                    switch (job)
                    {
                        case (int)BaseAlgo.JobName.program: //program and verify
                            driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[] { 0 }));
                            driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                            break;
                        case (int)BaseAlgo.JobName.verify: //verify
                            driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                            break;
                    }
                }

            }
            else if (type == ExecutionFlowType.ReadDevice)
            {
                // A read skips the status clear and all erase and blank-check steps.
                StdParameters.JobOperation = JobOperation.Read;

                // Standard pre-region operations - Verify ID, Set Volatile Read registers
                driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
                driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    // Throwing here stops the queue before the status register step could be
                    // added.
                    throw new ViperException(ErrorCodes.NoRegions, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            //Status register - write, verify and retrieve
            if (PostRegionOperations[0].Enabled) { driverOperationsList.Enqueue(new DriverOperation(DriverOperationType.Run, PostRegionOperations[0], null)); }

            // The status register step is appended last in every flow when it is enabled. A flow
            // type that matches neither branch therefore gets a queue holding at most this one
            // step, and its job mode is left unchanged.
            return driverOperationsList;
        }

        /// <summary>
        /// Checks both sets of pre-region and post-region operations together through the base
        /// helper, and adds any problems to errors.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
    {
        return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
    }
}
}
