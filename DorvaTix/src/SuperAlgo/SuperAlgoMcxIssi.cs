using AlgoApi;
using DorvaTix.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Logger;
using Newtonsoft.Json;
using ViperExceptions;
using System.Collections.ObjectModel;

namespace DorvaTix.SuperAlgo { 

/// <summary>
/// Driver for a 16-Mbit serial NOR part. Init builds the operations, and ConstructOperationQueue
/// decides which of them run and in what order.
/// </summary>
public class SuperAlgoMcxIssi : SuperAlgo, IDriverOperationQueue
{
    public SuperAlgoMcxIssi()
    {
        // Drivers implement a base set of functions exposed in the
        // IDriver interface, called the Driver API. To add custom
        // workflows and functionality for this driver, a custom
        // set of functions called a Driver Extension can be implemented.

        //           Description            |    FPGA Name     |    MI Tool Name
        // Driver Timeout Setting                InitTimeoutMs       Driver Timeout
        // Interface Voltage Level               IoVoltage           Interface Voltage
        // Domain Setting                        ClockSpeed          Clock Speed
        // Data width                            DataWidth           I/O Type
        // Transfer Domain Setting               DataMode            Transfer Domain
        // Static WC                             JobMode             Write Window
        // Instructions for erase/program/read   AlgoOperations      AlgoOperation
        // First 4 bytes of id from chip         ChipId              Manufacturer ID
        // Initial status code of a blank device BlankState          Default Value
        // Total number of chip pages            NumUserPages        Instances
        // Total number of chip pages            PageSize            Page Size
        // Offset of pages for multiple chips    PageStartAddress    Page Start Address

        // SuperAlgo Driver Name, Focus, Flavor
        Name = "Super Algo Mcx Issi";
        DriverFeature = "Multi Chip Algo - Flash and Status Register";
        AlgoTypeVersion = 1;
        Version = 0;
        AlgoFlavor = 0;
        IoVoltage = VoltageLevel.V1_8;

        // MI Info
        Manufacturer = ManufacturerList.Custom;
        Keywords = "Serial NOR Flash";
        DeviceId = 0x0000_8cf8;
        MemorySize = "16MBit";
        PartNamesString = "SPI_16MBit_18V_130102";
        DeviceMenuName = "SPI_16MBit_18V_130102";
        DevicePackage = "SO8";
        AdapterListString = "130102";

        NumUserPages = 8192;
        ClockSpeed = ClockFrequency.Mhz50;

        ChipId = new byte[] { 0xc2, 0x25, 0x35, 0x9d, 0x70, 0x15 }; // Valid Ids specified in driver dasb
        FootNotes = "Supported Devices:\r\nMacronix - MX25U1635FM1\r\nISSI  - IS25WP016D\r\n";
        // The id is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so those must
        // be assigned above this line. Changing any of them changes DriverId.
        DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
        InitTimeoutMs = 3000;
        BusyTimeoutMs = 500;

        // These lines are appended after the supported-device list, so the register table shows
        // below it.
        FootNotes += $"\r\nStatus Register:\r\n" +
                    $"  Bit        Name                            Settings";
       FootNotes += $"\r\n   7         Status Register Write Protect   0: Protection Disabled(Default), 1: Protection Enabled\r\n" +
                    $"   6         Quad Enable                     0: Disabled, 1: Enabled\r\n" +
                    $"  5-2        BP[3:0]                         See Protected Area table";
        // Use any adapters to override "PinConfig>Pin Resource" tool method called to both the
        // xml and pinmap returned in the get screens.
        PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11", "EX12", "EX18" };
        AlgoVersioning = new AlgoVersioning("spi_V04");
    }

    // Used to indirectly load algo binaries related to the driver. Users do not
    // need to change these.
    private SuperAlgoParameter StdParameters { get; set; }

    public override void Init()
    {
        AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
        PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
        FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

        // Setup any custom algorithm options.
        SQspiCommandParameters readParameters = new("Read", 0x03, 1, 1, 1, 3, 0, 0);

        SQspiCommandParameters writePageParameters = new("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);

        // This single instance is handed to every operation built below. The JobOperation value
        // set later in ConstructOperationQueue is therefore seen by all of them.
        StdParameters = new SuperAlgoParameter(this)
        {
            DutId = DutId, PageSize = PageSize, NumUserPages = NumUserPages,
            ClockSpeed = ClockSpeed, DataWidth = DataWidth, DataMode = DataMode,
            IoVoltage = IoVoltage,
            InitTimeoutMs = InitTimeoutMs, BusyTimeoutMs = BusyTimeoutMs,
            EraseTimeoutMs = EraseTimeoutMs,
            ChipId = ChipId, BlankState = BlankState,
            StatusRegisterMask = 0xFC
        };
        // Set any algo parameters from the custom algorithm options.

        FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, new Dictionary<string, string> { { "MaxSubRangeSize", "4194304" } }, FpgaApiV04, StdParameters, readParameters, writePageParameters);
        MemoryRegions.Add(FlashCrc32);

        PowerUp = new PowerUpOperation(FpgaApiV04, StdParameters);
        PowerDown = new PowerDownOperation(FpgaApiV04, StdParameters);
        SuperAlgoIdCheck idCheck = new(FpgaApiV04, StdParameters);
        // ConstructOperationQueue reads these by index: [0] must stay the ID check and [1] the
        // status register clear. Reordering the Add calls changes what runs.
        PreRegionOperations.Add(idCheck);
        PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, StdParameters, 0));
        // PostRegionOperations[0] is queued last as the status register step.
        PostRegionOperations.Add(new StatusRegister(FpgaApiV04, StdParameters, 0));
        EraseOperation = new ChipErase(FpgaApiV04, StdParameters);
    }

    public override string CollectDeviceInfo()
    {
        // Produces {"Version":1,"Issi":{},"Win":{}}.
        var issi = new { };
        var win = new { };
        var info = new { Version = 1, Issi = issi, Win = win };

        return JsonConvert.SerializeObject(info);
    }

    public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[]? enabledRegions)
    {
        Queue<DriverOperation> operationQueue = new();

        // 0 means program and verify, and 1 means verify only. Any value other than 0 sets
        // Verify below.
        int jobOp = Convert.ToInt32(JobProcessEnum);

        if (type == ExecutionFlowType.StandardFlow)
        {
            StdParameters.JobOperation = (jobOp == (int)BaseAlgo.JobName.program) ? JobOperation.Program : JobOperation.Verify;

            if (PreRegionOperations[0].Enabled)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0])); // Id Check
            }

            // Clear status is queued whenever jobOp is 0, without checking its Enabled flag,
            // unlike the ID check above.
            if (jobOp == (int)BaseAlgo.JobName.program) // Program And Verify
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1])); // Clear Status Register
            }

            // 4 gives region erase, chip erase and blank check. 3 gives chip erase and blank
            // check. 2 gives blank check only, and 1 gives chip erase only. Any other value adds
            // no erase step.
            int currChoice = Convert.ToInt32(JobBceProcessEnum);

            if (currChoice == (int)BceOperation.BceNormalSmartBC)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.SmartBlankCheck, null, new[] { 0 }));
            }

            if (currChoice == (int)BceOperation.BceNormalSmartBC || currChoice == (int)BceOperation.BceNormal || currChoice == (int)BceOperation.Erase)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
            }

            if (currChoice == (int)BceOperation.BceNormalSmartBC || currChoice == (int)BceOperation.BceNormal || currChoice == (int)BceOperation.BlankCheck)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] { 0 }));
            }

            // Data operations are queued only when the region list contains region 0. A null list,
            // or a jobOp other than 0 or 1, queues none.
            if (enabledRegions is not null)
            {
                if (enabledRegions.Contains(0))
                {
                    if (jobOp == (int)BaseAlgo.JobName.program) // Program And Verify
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new[] { 0 }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
                    }
                    else if (jobOp == (int)BaseAlgo.JobName.verify) // Verify Only
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
                    }
                }
            }
        }
        else if (type == ExecutionFlowType.ReadDevice)
        {
            // In this flow the ID check is always queued, whatever its Enabled flag says.
            StdParameters.JobOperation = JobOperation.None;
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0])); // Id Check

            // A null or empty region list throws, so an override never runs with no region.
            if (enabledRegions is not null && enabledRegions.Length > 0)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
            }
            else
            {
                throw new ViperException(ErrorCodes.DriverExecutionError, $"ConstructOperationQueue has been called without a region enabled.");
            }
        }

        // This is reached for every flow type, so an unrecognised type still returns a queue
        // holding only this step, if it is enabled.
        if (PostRegionOperations[0].Enabled)
        {
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PostRegionOperations[0])); // Status Register
        }

        return operationQueue;
    }

    public override bool Validate(ref Collection<DriverValidationError>? errors)
    {
        return ValidateOperations(ref errors,
                PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);
    }
}
}
