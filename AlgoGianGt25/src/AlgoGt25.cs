using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DorvaTix;
using DataIO.Viper.DriverInterface.Driver;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using DorvaTix.StdOperations;
using AlgoFoundation;
using AlgoApi;
using DataIO.LumenX.Utilities;
using Newtonsoft.Json;

namespace AlgoGianGt25
{
    public partial class AlgoGt25 : BaseAlgo, IDriverOperationQueue
    {
        // Status Register Default Value. By default, all bits will set to fixed 0.
        protected byte[] Gt25StatusRegisterDefault = new byte[1];

        // Gt25 Status Register Mask
        protected byte[] Gt25StatusRegisterMask = new byte[1] { 0xFC };

        /// <summary>
        /// The security registers a program job writes, each as its lock bit in status register 2;
        /// AlgoGt25CheckSecurityRegisterProtection refuses the job when one of them is locked.
        /// </summary>
        public byte OtpDataFlags { get; set; }

        /// <summary>
        /// Sets the chip identity, timing and pin settings that Init copies into Parameters, so
        /// every value here must be assigned before Init runs.
        /// </summary>
        public AlgoGt25()
            : base()
        {
            Name = "Giantec Gt25 support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            ReleaseStatus = DriverReleaseStatus.Production;

            AlgoTypeVersion = 1;
            Version         = 0;
            AlgoFlavor      = 0;

            DeviceId        = 0x1016D;
            MemorySize      = "512-Kbit";
            Manufacturer    = ManufacturerList.Giantec;
            DeviceMenuName  = "GT25D05E-UGLI";
            PartNamesString = "GT25D05E-UGLI,GT25D05E-UGLIH,GT25D05E-UGLA0,GT25D05E-UGLA1,GT25D05E-UGLA2";
                
            DevicePackage   = "SO8";
            AdapterListString = "130102,330102";

            // Three ID bytes; CollectDeviceInfo indexes 0 to 2, so a shorter array would throw
            // there.
            ChipId          = new byte[] { 0xC4, 0x60, 0x10 };

            // 0x100 pages of 0x100 bytes gives 65536 bytes, which is 512 Kbit and matches
            // MemorySize.
            NumUserPages    = 0x100;

            // Must follow the four values it is derived from; changing DeviceId, Version,
            // AlgoTypeVersion or AlgoFlavor without recomputing yields a different DriverId.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // add few properties
            ClockSpeed      = ClockFrequency.Mhz50;
            IoVoltage       = VoltageLevel.V3_3;
            InitTimeoutMs   = 3000;
            BusyTimeoutMs   = 500;
            PageSize        = 0x100;

            FootNotes = "Register definition: ";
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                         "  Bit        Name                               Settings:    \r\n" +
                         "   7         Status Register Protect            0: Disabled (Default), 1: Enabled\r\n" +
                         "  6-5        Output Driver Strength[1:0]        00: 100%, 01: 50%, 10: 25%, 11: 10%\r\n" +
                         "  4-2        Block Protection Bits[2:0]         See Protected Area table";

            // Each entry is passed through as it stands; the EX12 entry carries a &SKIP suffix
            // that the filter consumer interprets.
            PinResourceFilter = new string[] { "EX1", "EX9", "EX10", "EX11", "EX12&SKIP", "EX18" };

            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Not sure this is the best way, but it should provide a friendly way to set properties and not fuss with ParameterCollection and keys and types, etc..
        /// </summary>
        public AlgoGt25AlgorithmSettings Parameters { set; get; }

        /// <summary>
        /// Builds the operations from the constructor values; ConstructOperationQueue relies on the
        /// order in which operations are added here.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The cast yields null if FpgaApi is not the V04 type, and every operation built below
            // would then receive a null API.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // 1x up to 50Mhz / SPI normal mode
            SQspiCommandParameters cmdParmsRead = new SQspiCommandParameters(
                "Read", 0x03, 1, 1, 1, 3, 0, 0);

            // SPI Mode: (Cmd, Addr, Data) = (1, 1, 1)
            SQspiCommandParameters cmdParmsWrite = new SQspiCommandParameters(
                "Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 0x05, 0x06, 0XFC, 0x00, 0xFF);

            // Get custom parameters required by Algorithm
            Parameters = new AlgoGt25AlgorithmSettings(this)
            {
                // These are required for Operations originating in Algo base:
                DutId = this.DutId,                         // from AlgoBase
                PageSize = this.PageSize,                   // from AlgoBase
                NumUserPages = this.NumUserPages,           // from AlgoBase
                ClockSpeed = this.ClockSpeed,               // from AlgoBase
                DataWidth = this.DataWidth,                 // from AlgoBase
                DataMode = this.DataMode,                   // from AlgoBase
                IoVoltage = this.IoVoltage,                 // from AlgoBase
                InitTimeoutMs = this.InitTimeoutMs,         // from AlgoBase
                BusyTimeoutMs = this.BusyTimeoutMs,         // from AlgoBase
                EraseTimeoutMs = this.EraseTimeoutMs,       // from AlgoBase
                ChipId = this.ChipId,                       // from AlgoBase
                BlankState = this.BlankState,               // from AlgoBase
                StatusRegisterMask = 0xFC,                  // custom
            };

            // 4194304 is 4 MiB, far above this device's 65536 bytes, so the flash region is never
            // split into sub-ranges.
            IDictionary<string, string> cusParms = new Dictionary<string, string>() { { "MaxSubRangeSize", "4194304" } };
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, cusParms, FpgaApiV04, Parameters, cmdParmsRead, cmdParmsWrite);
            MemoryRegions.Add(FlashCrc32);
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);                 // From base
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);             // From base

            // Index 0 of PreRegionOperations; ConstructOperationQueue enqueues index 0
            // unconditionally, so this must stay first.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));  // From base
            // Index 1, enqueued only for plain Program jobs; the 0 passed here is the value
            // written to the register.
            PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, Parameters, 0));
            PostRegionOperations.Add(new StatusRegister(FpgaApiV04, Parameters, 0));     // From base

            // EraseOperation is the ChipErase type from the base library, not the AlgoGt25Erase
            // class defined with this driver.
            EraseOperation = new ChipErase(FpgaApiV04, Parameters);                   // From base
        }

        /// <summary>
        /// CollectDeviceInfo returns a string containing the controller information.
        /// It is not necessary to override this function. This is a virtual short-cut
        /// for devices that need to implement an alternate output string.
        /// </summary>
        /// <returns> A string contianing the algorithm information. </returns>
        public override string CollectDeviceInfo()
        {
            // DutId is shown under the JEDECId key, ChipId[0] under Ecc and ChipId[1..2] under
            // Pages, with both bytes joined by a space.
            string sDutId = String.Format("{0:X2}", DutId);
            string sChipId0 = String.Format("{0:X2}", Parameters.ChipId[0]);
            string sChipId1 = String.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);
            string ProgrammedBytes = String.Format("{0:X8}", Parameters.ProgrammedBytes);

            // Formatted hex strings never end in a space, so TrimEnd only has an effect on
            // Failures.
            var result = new { JEDECId = sDutId.TrimEnd(' '), Ecc = sChipId0.TrimEnd(' '), Pages = sChipId1.TrimEnd(' '), ProgFailCount = ProgrammedBytes.TrimEnd(' '), Failures = Parameters.Failures.TrimEnd(' ') };
            var details = new { Key = 1, Value = result, MemoryType = new { } };

            string jsonString = JsonConvert.SerializeObject(details);
            Logger.Info(jsonString);

            // Reading device info also resets the counters, so a second call reports 0 and "None"
            // until new results arrive.
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";
            return jsonString;
        }

        /// <summary>
        /// Custom Queue to be used for controllers that require devices in a serial chain to operate, or 
        /// that requires variations in the queue for different instruments.  For example, SkipRegions.
        /// </summary>
        /// <param name="type">The requested driver queue type - StandardFlow or ReadDevice</param>
        /// <param name="enabledRegions">Array of DriverSettings indices to include in the sequence, empty for skip</param>
        /// <returns>
        ///     A queue of DriverOperations
        /// </returns>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Builds the run sequence; a type other than StandardFlow or ReadDevice gets only the enabled
            // post-region operations.
            Queue<DriverOperation> queue = new Queue<DriverOperation>();

            int jobOperation = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.StandardFlow)
            {
                // JobProcessEnum 0 maps to Program; any other value maps to Verify, which
                // skips the register clear below.
                Parameters.JobOperation = (jobOperation == (int)BaseAlgo.JobName.program) ? JobOperation.Program : JobOperation.Verify;

                // PowerUpDevice
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));

                // ResetDevice (Hardware Reset, if necessary)
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));
                }

                // SmartBlankCheck
                int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
                // JobBceProcessEnum 4 runs smart blank check, erase and blank check; 3 runs erase and
                // blank check; 1 runs erase only; 2 runs blank check only; any other value runs none.
                if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC)
                    queue.Enqueue(new DriverOperation(DriverOperationType.SmartBlankCheck, null, enabledRegions));

                // EraseDevice - Erase Flash
                if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC || jobBceProcessEnum == (int)BceOperation.BceNormal || jobBceProcessEnum == (int)BceOperation.Erase)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));

                // BlankCheck
                if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC || jobBceProcessEnum == (int)BceOperation.BceNormal || jobBceProcessEnum == (int)BceOperation.BlankCheck)
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));

                // ProgramDevice - Program selected regions in Flash
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Only 0 and 1 enqueue work; any other job value leaves no program or verify
                    // step even when regions are enabled.
                    switch (jobOperation)
                    {
                        case (int)BaseAlgo.JobName.program: // Program Device
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)BaseAlgo.JobName.verify: // Verify Device (Silicon: Target File), Fast Verify.
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }

            }
            else if (type == ExecutionFlowType.ReadDevice)
            {
                Parameters.JobOperation = JobOperation.None;

                // A ReadDevice flow needs at least one region, so null or empty input throws instead of
                // returning an empty queue.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.NoRegionsConfigured, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post Processing
            foreach (IRun op in PostRegionOperations)
            {
                // In StandardFlow, disabled post-ops are dropped, which is how regions get skipped;
                // ReadDevice ignores that flag.
                if (op.Enabled || type == ExecutionFlowType.ReadDevice) // post-ops always run in ReadDevice, ignoring skip functionality
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, op, null));
                }
            }

            return queue;
        }

        /// <summary>
        /// Verifies the driver
        /// </summary>
        /// <param name="errors">
        ///     The collection of errors from the validation.
        /// </param>
        /// <returns>
        ///     <b>true</b>: an operation reported an error. <br />
        ///     <b>false</b>: no operation reported an error.
        /// </returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            //Validate the IOperations to assure none are null
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
