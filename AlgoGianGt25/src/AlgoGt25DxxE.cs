/*
 * Defines the driver for a 2-Mbit Giantec serial flash part. The constructor fixes the part's
 * identity, package, timing and status register layout. Init must run next: it builds one shared
 * settings object (Parameters) and the operation objects, all of which share the FPGA API handle
 * and Parameters. ConstructOperationQueue then picks operations from those lists by position to
 * build a queue for a standard or read flow. CollectDeviceInfo reads the values that the
 * operations left in Parameters, logs and returns them as JSON, and then resets them for the next
 * job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoFoundation;
using DorvaTix;
using DorvaTix.StdOperations;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using Newtonsoft.Json;

namespace AlgoGianGt25
{
    namespace AlgoGt25DxxE
    {
        /// <summary>
        /// Supplies the device-specific values and operation list that the base AlgoGt25 driver
        /// uses.
        /// </summary>
        public class AlgoGt25DxxE : AlgoGt25
        {
            public AlgoGt25DxxE()
            {
                Name = "Giantec Gt25DxxE support";
                DriverFeature = "Standard Support";
                Keywords = "Serial Flash Memory";
                ReleaseStatus = DataIO.Viper.DriverInterface.Driver.DriverReleaseStatus.ProductionReady;
                AlgoTypeVersion = 1;                // current algo version.  The version of the algo itself. Not changed unless the Algo code is changed.
                Version = 0;                        // Unique number for NRE driver version
                AlgoFlavor = 0;                    
                DeviceId = 0x1016F;                 // Device Id in flash - driver matches this against target device
                MemorySize = "2-Mbit";
                Manufacturer = ManufacturerList.Giantec;
                DeviceMenuName = "GT25D20E-UGLI";
                // This comma-separated list is turned into PartNames in Init, so every listed part
                // shares this driver.
                PartNamesString = "GT25D20E-UGLI,GT25D20E-UGLIH,GT25D20E-UGLA0,GT25D20E-UGLA1,GT25D20E-UGLA2";
                DevicePackage = "SO8";
                // This is parsed into AdapterIds in Init in the same way as the part names.
                AdapterListString = "130102,330102";
                // Byte 0 is logged as the one-byte ID and bytes 1 and 2 as the two-byte ID in
                // CollectDeviceInfo.
                ChipId = new byte[] { 0xc4, 0x60, 0x12 };
                // With PageSize 256, this gives 1024 × 256 = 262144 bytes, or 2097152 bits, which
                // matches MemorySize "2-Mbit".
                NumUserPages = 1024;

                // The ID is computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it
                // must follow their assignment.
                DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
                ClockSpeed = ClockFrequency.Mhz25;
                IoVoltage = VoltageLevel.V3_3;
                InitTimeoutMs = 3000;
                BusyTimeoutMs = 500;

                PageSize = 256;

                // The default is one all-zero byte. Init passes byte 0 to the clear-status
                // operation.
                Gt25StatusRegisterDefault = new byte[1];
                // Mask 0xFC keeps bits 7 to 2, which are the bits described in FootNotes. It drops
                // bits 1 and 0.
                Gt25StatusRegisterMask = new byte[] { 0xFC };

                FootNotes = "Register definition: ";
                FootNotes += "\r\n" + "Status Register 1: S7 - S0\r\n" +
                  "  Bit        Name                               Settings:    \r\n" +
                  "   7         Status Register Protect            0: Disabled (Default), 1: Enabled\r\n" +
                  "  6-5        Output Driver Strength[1:0]        00: 100%, 01: 50%, 10: 25%, 11: 10%\r\n" +
                  "  4-2        Block Protection Bits[2:0]         See Protected Area table";

                PinResourceFilter = new string[] { "EX1", "EX9", "EX10", "EX11", "EX12&SKIP", "EX18" };
                AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
            }

            public override void Init()
            {
                // These two lists are built here from the strings set in the constructor, not in
                // the constructor itself.
                AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
                PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
                // The as cast gives null when FpgaApi is of another type, and every operation
                // created below receives this value.
                FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

                // This read command description and the program command description below are
                // passed to the flash CRC operation.
                SQspiCommandParameters sDualOutputFastRead = new SQspiCommandParameters("Dual Output Fast Read", 0x3B, 0x01, 0x01, 0x02, 0x03, 0x00, 0x08);
                SQspiCommandParameters sPageProgram = new SQspiCommandParameters("Page Programming", 0x02, 0x01, 0x01, 0x01, 0x03, 0x00, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);

                // Every operation created below gets this one object and reads from it or writes
                // to it. CollectDeviceInfo later reads the results back from it.
                Parameters = new AlgoGt25AlgorithmSettings(this)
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

                    StatusRegisterCount = 1,
                    Gt25StatusRegisterDefault = Gt25StatusRegisterDefault,
                    Gt25StatusRegisterMask = Gt25StatusRegisterMask,
                };

                // The option value is passed as a string, not as a number.
                IDictionary<string, string> dictionaryForFlashCrcOperation = new Dictionary<string, string>
                {
                        {"MaxSubRangeSize", "4194304"}
                };

                FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, dictionaryForFlashCrcOperation, FpgaApiV04, Parameters,
                    sDualOutputFastRead, sPageProgram);
                // Registers the flash operation in MemoryRegions.
                MemoryRegions.Add(FlashCrc32);

                PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
                PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

                // The order of these four adds matters: ConstructOperationQueue uses indexes 0 to
                // 3 to mean ID check, unique ID, status read and status clear.
                PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
                PreRegionOperations.Add(new AlgoGt25UniqueID(FpgaApiV04, Parameters));
                PreRegionOperations.Add(new AlgoGt25ReadStatusRegister(FpgaApiV04, Parameters));
                PreRegionOperations.Add(new AlgoGt25ClearStatusRegister(FpgaApiV04, Parameters, 1, Gt25StatusRegisterDefault[0], 0, 0));

                // This status operation is queued after the region steps, following the Enabled
                // rule in ConstructOperationQueue.
                PostRegionOperations.Add(new AlgoGt25StatusRegister(FpgaApiV04, Parameters, 0));

                // This is the operation that the Erase queue entry runs.
                EraseOperation = new AlgoGt25Erase(FpgaApiV04, Parameters);
            }

            public override string CollectDeviceInfo()
            {
                string sDutId = string.Format("{0:X2}", DutId);
                string sChipId0 = string.Format("{0:X2}", Parameters.ChipId[0]);
                // With ChipId { 0xc4, 0x60, 0x12 }, this gives "60 12", and sChipId0 gives "C4".
                string sChipId1 = string.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);
                string sUniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
                // Only byte 0 of each status array is logged, which matches StatusRegisterCount =
                // 1.
                string sStatusBefore = FpgaApi.CreateStringFromBuffer("", new byte[1] { Parameters.StatusRegisterBeforeProgramming[0] });
                string sStatusAfter = FpgaApi.CreateStringFromBuffer("", new byte[1] { Parameters.StatusRegisterAfterProgramming[0] });
                // Formats as eight hex digits with leading zeros. For example, 262144 gives
                // "00040000".
                string sProgrammedBytes = string.Format("{0:X8}", Parameters.ProgrammedBytes);

                // The anonymous type's property names become the JSON keys, and algo is written as
                // an empty object. The uniqueId Substring needs at least 24 characters, or it
                // throws ArgumentOutOfRangeException.
                var dataset = new
                {
                    data = new
                    {
                        dutId = sDutId.TrimEnd(' '),
                        oneByteId = sChipId0.TrimEnd(' '),
                        twoByteId = sChipId1.TrimEnd(' '),
                        uniqueId = sUniqueId.Substring(0, 24).TrimEnd(' '),
                        startStatus1 = sStatusBefore.TrimEnd(' '),
                        finishStatus1 = sStatusAfter.TrimEnd(' '),
                        programmedBytes = sProgrammedBytes.TrimEnd(' '),
                        Failures = Parameters.Failures.TrimEnd(' '),
                    },
                    algo = new { },
                };

                // The same JSON text is both logged and returned.
                string debugString = JsonConvert.SerializeObject(dataset);
                DorvaTix.BaseAlgo.Logger.Info("{0}", debugString);

                // The reset runs after serialization, so the returned string still holds this
                // job's values. Clearing the arrays in place keeps their lengths, so the byte 0
                // reads above stay valid.
                Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
                Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
                Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
                Parameters.ProgrammedBytes = 0;
                Parameters.Failures = "None";

                return debugString;
            }

            public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
            {
                Queue<DriverOperation> operations = new Queue<DriverOperation>();

                // The job value is compared as an integer against BaseAlgo.JobName values, both
                // here and in the switch below.
                int jobOperation = Convert.ToInt32(JobProcessEnum);

                if (type == ExecutionFlowType.StandardFlow) {

                    // A JobProcessEnum of 0 selects Program. Any other value selects Verify.
                    Parameters.JobOperation = (jobOperation == (int)BaseAlgo.JobName.program ? JobOperation.Program : JobOperation.Verify);

                    // The ID check, unique ID read and status read are queued in every standard
                    // flow, in that order.
                    operations.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
                    operations.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));
                    operations.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null));
                    // The status register is cleared only in a program job. A verify job leaves
                    // it as read.
                    if (Parameters.JobOperation == JobOperation.Program)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3], null));
                    }

                    int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
                    // Values 4, 3 and 2 blank check the enabled regions, and 4 runs a smart blank
                    // check first. Values 4, 3 and 1 erase the chip.
                    // A value outside these adds none of these steps.
                    if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.SmartBlankCheck, null, enabledRegions));
                    }
                    if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC || jobBceProcessEnum == (int)BceOperation.BceNormal || jobBceProcessEnum == (int)BceOperation.Erase)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                    }
                    if (jobBceProcessEnum == (int)BceOperation.BceNormalSmartBC || jobBceProcessEnum == (int)BceOperation.BceNormal || jobBceProcessEnum == (int)BceOperation.BlankCheck)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                    }
                    
                    // With no enabled region, no Program, Verify or Read step is queued, but the
                    // steps queued above still run.
                    if (enabledRegions != null && enabledRegions.Length != 0) {
                        // A job value that is neither program nor verify matches no case.
                        // Parameters.JobOperation is still set to Verify for it above, but no
                        // region step is queued.
                        switch (jobOperation) {
                            case (int)BaseAlgo.JobName.program: //Program
                                //Program and CRC
                                operations.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                                // Verify follows Program on the same regions, so every program job
                                // is checked afterwards.
                                operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                                break;
                            case (int)BaseAlgo.JobName.verify: // Verify
                                operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                                break;
                        }
                    }
                }
                else if (type == ExecutionFlowType.ReadDevice) {
                    Parameters.JobOperation = JobOperation.Read;
                    // The read flow reads only the chip ID and unique ID. The status register is
                    // not read, so the status fields logged for this job keep the values left by
                    // the last reset.
                    operations.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
                    operations.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));
                    if (enabledRegions != null && enabledRegions.Length != 0) {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions)); //Flash CRC
                    } else {
                        // A read job with no enabled region has nothing to read, so it is
                        // rejected before anything is queued.
                        throw new ViperException(ErrorCodes.ProgrammingError, "ConstructOperationQueue has been called without a region enabled.");
                    }
                }

                // For a flow type that is neither standard nor read, this loop is the only source
                // of entries, and it queues just the enabled post-region operations.
                foreach (IRun op in PostRegionOperations) {
                    // Post-region operations always run in the read flow, even when disabled. In
                    // the standard flow they run only when enabled.
                    if (op.Enabled || (type == ExecutionFlowType.ReadDevice)) {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Run, op, null));
                    }
                }

                return operations;
            }

            public override bool Validate(ref Collection<DriverValidationError> errors)
            {
                // Both operation sets of each kind are passed on, and ValidateOperations produces
                // the result and fills errors.
                return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
        }
    }
}
