/*
 * Defines a device driver for a 128-Mbit Giantec serial flash part, plus the erase operation it
 * uses. The constructor fills in fixed device facts. Init then builds the one settings object,
 * Parameters, that every region and operation shares. It registers the flash array and three
 * 512-byte security registers as memory regions, and fills the pre- and post-region operation
 * lists. ConstructOperationQueue turns the job type and blank-check/erase choice into an ordered
 * queue that picks pre-region operations by list position, so Init must run first.
 * CollectDeviceInfo reports the per-device values gathered in Parameters as JSON and then resets
 * them. The erase class clears the whole array and then each security register whose lock bit is
 * still clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using DorvaTix;
using DorvaTix.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoGianGt25.AlgoGt25QxxH
{
    public class AlgoGt25QxxH : AlgoGt25
    {
        public AlgoGt25SecurityRegister SecurityRegister1;
        public AlgoGt25SecurityRegister SecurityRegister2;
        public AlgoGt25SecurityRegister SecurityRegister3;
        public bool StatusRegister3Enabled;
        public uint NumberOfOtpRegionPages;

        public AlgoGt25QxxH()
         {
            Name = "Giantec Gt25Q support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            ReleaseStatus = DriverReleaseStatus.Released;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 0x0001059E;
            MemorySize = "128-Mbit";
            Manufacturer = ManufacturerList.Giantec;
            DeviceMenuName = "GT25Q128EZ-HWLI-TR";
            PartNamesString = "GT25Q128EZ-HWLI-TR";
            DevicePackage = "SO8";
            AdapterListString = "130104,330104";
            ChipId = new byte[] {0x1C, 0x71, 0x18};
            // 0x1000000 / 256 gives 65536 pages of 256 bytes, which is 16 MiB or 128 Mbit,
            // agreeing with MemorySize. The erase code compares this count against 256 to choose
            // 64K-block erase and to include the security registers.
            NumUserPages = 0x1000000 / 256;
            NumberOfOtpRegionPages = 2;
            // Default and mask both hold one byte per status register, in line with
            // StatusRegisterCount = 3 set in Init.
            Gt25StatusRegisterDefault = new byte[3];
            Gt25StatusRegisterMask = new byte[] {0xFC, 0x7A, 0xF8 };
            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // since the ID is derived from them.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency.Mhz8;
            IoVoltage = VoltageLevel.V3_3;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            PageSize = 0x100;
            FootNotes = "Register definition: ";
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                "  Bit       Name                                Settings\r\n" +
                "    7       Status Register Protection          0: Disabled (Default), 1: Enabled\r\n" +
                "    6       4KB Boot Lock bit                   0: 64KB-Block (Default), 1: 4KB-Block\r\n" +
                "    5       Top / Bottom Protect                0: Top (Default), 1: Bottom\r\n" +
                "  4-2       Block Protect Bits[2:0]             See Protected Area Table";
            FootNotes += "\r\n\r\nStatus Register 2: S7 - S0\r\n" +
                "    Bit     Name                                Settings\r\n" +
                "    6       Complement Protect bit              0: Disabled (Default), 1: Enabled \r\n" +
                "    5       SPL0(OTP)                           0: unprotected (Default), 1: OTP1 sector is protected \r\n" +
                "    4       SPL1(OTP)                           0: unprotected (Default), 1: OTP2 sector is protected \r\n" +
                "    3       SPL2(OTP)                           0: unprotected (Default), 1: OTP3 sector is protected\r\n" +
                "    1       Quad Enable                         0: WP# and HOLD#/RESET# enable (default), 1: WP# and HOLD#/RESET# disable\r\n";
            FootNotes += "\r\nStatus Register 3: S7 - S0\r\n" +
                "  Bit       Name                                Settings\r\n" +
                "    7       HOLD/RST                            0: HOLD(Default), 1: RESET\r\n" +
                "  6-5       Output Driver Strength Bits         00: 67%(default), 01: 100%, 10: 50%, 11: 33%\r\n" +
                "  4-3       Burst Length                        00: 8 Bytes(default), 01: 16 Bytes, 10: 32 Bytes, 11: 64 Bytes";
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Builds everything the job flow needs from the constructor fields and values set before
        /// this call (DutId, DataWidth, DataMode, EraseTimeoutMs, BlankState). Because
        /// ConstructOperationQueue and CollectDeviceInfo read Parameters and the operation lists,
        /// they rely on Init having run.
        /// </summary>
        public override void Init()
        {
            // Do calculations based on user selectable parameters
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Create API objects
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            var readCmdParameters = new SQspiCommandParameters(
                "Dual Output Fast Read", 0x3Bu, 1, 1, 2, 3, 0x00, 8);
            var programCmdParameters = new SQspiCommandParameters(
                "Page Programming", 0x02, 1, 1, 1, 3, 0x00, 0x00, 5, 6, 0xFC, 0x00, 0xFF);

            // initialize all the values for the params
            Parameters = new AlgoGt25AlgorithmSettings(this)
            {
                DutId = DutId, // this was set by GenerateCode in the UI
                PageSize = PageSize, // this too
                OtpPageSize = PageSize,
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
                StatusRegisterCount = 3,
                Gt25StatusRegisterDefault = Gt25StatusRegisterDefault,
                Gt25StatusRegisterMask = Gt25StatusRegisterMask
            };

            // Add memory regions to the driver
            IDictionary<string, string> settingsFlash = new Dictionary<string, string>();
            // 4194304 is 4 MiB, a quarter of the 16 MiB array.
            settingsFlash.Add("MaxSubRangeSize", "4194304");
            FlashCrc32 = new FlashOperationCrc32(
                "Flash", NumUserPages, settingsFlash, FpgaApiV04, Parameters, readCmdParameters, programCmdParameters);
            MemoryRegions.Add(FlashCrc32);

            var readRegCmdParameters = new SQspiCommandParameters(
                "Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0x00, 8);
            var writeRegCmdParameters = new SQspiCommandParameters(
                "Write Security Register", 0x42, 1, 1, 1, 3, 0x00, 0x00, 5, 6, 0xFC, 0x00, 0xFF);

            IDictionary<string, string> settingsReg = new Dictionary<string, string>();
            // The page offset 0xFFF000 / 256 = 0xFFF0 together with NumberOfOtpRegionPages = 2
            // gives 2 × 256 = 512 bytes, matching the 0xFFF000–0xFFF1FF range in the label.
            // Registers 2 and 3 sit 0x1000 and 0x2000 lower. All three share the same empty
            // settings dictionary and command parameters.
            SecurityRegister1 = new AlgoGt25SecurityRegister("Security Register 1 (0xFFF000 – 0xFFF1FF)",
                NumberOfOtpRegionPages, settingsReg, FpgaApiV04, Parameters, readRegCmdParameters, writeRegCmdParameters, 0xFFF000 / 256);
            // Order of addition fixes region indices: Flash is 0 and security registers 1–3
            // follow. ConstructOperationQueue relies on this when it maps regions 1–3 to OTP lock
            // bits.
            MemoryRegions.Add(SecurityRegister1);
            SecurityRegister2 = new AlgoGt25SecurityRegister("Security Register 2 (0xFFE000 – 0xFFE1FF)",
                NumberOfOtpRegionPages, settingsReg, FpgaApiV04, Parameters, readRegCmdParameters, writeRegCmdParameters, 0xFFE000 / 256);
            MemoryRegions.Add(SecurityRegister2);
            SecurityRegister3 = new AlgoGt25SecurityRegister("Security Register 3 (0xFFD000 – 0xFFD1FF)",
                NumberOfOtpRegionPages, settingsReg, FpgaApiV04, Parameters, readRegCmdParameters, writeRegCmdParameters, 0xFFD000 / 256);
            MemoryRegions.Add(SecurityRegister3);

            // Add Pre and Post scripts
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // ConstructOperationQueue picks these by index: 0 ID check, 1 security register
            // protection check, 2 unique ID, 3 status register read, 4 status register clear.
            // Inserting or reordering an Add changes which operation runs at each step.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGt25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGt25UniqueID(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGt25ReadStatusRegister(FpgaApiV04, Parameters));
            // Parameters.Gt25StatusRegisterDefault is the same array as Gt25StatusRegisterDefault,
            // so both indexings read the all-zero defaults. The second byte is then OR-ed with 2,
            // giving 0x02, which sets bit 1, the bit the FootNotes name Quad Enable.
            PreRegionOperations.Add(new AlgoGt25ClearStatusRegister3Bytes(
                FpgaApiV04,
                Parameters, 
                Gt25StatusRegisterDefault[0], 
                (byte)(Parameters.Gt25StatusRegisterDefault[1] | 2),
                0, 
                0xC7));

            PostRegionOperations.Add(new AlgoGt25StatusRegister3Bytes(FpgaApiV04, Parameters));
            // Only register 1's page offset is passed; the erase operation reaches registers 2 and
            // 3 by stepping down 0x1000 bytes per register.
            EraseOperation = new AlgoGt25QxxHEraseWithOtpSupport(FpgaApiV04, Parameters, NumberOfOtpRegionPages, 0xFFF000 / 256);
        }

        /// <summary>
        /// Formats the values gathered during the job into strings first, then clears those values
        /// in Parameters so the next device starts fresh. Because the anonymous object already
        /// holds the finished strings, clearing before serialization does not change the JSON. Only
        /// the first byte of each status register snapshot is reported.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var dutIdString = $"{DutId:X2}";
            var manIdString = $"{Parameters.ChipId[0]:X2}";
            var devIdString = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}";
            var uniqueIdString = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            var statusRegisterBefore = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.StatusRegisterBeforeProgramming[0] });
            var statusRegisterAfter = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.StatusRegisterAfterProgramming[0] });
            var progBytes = $"{Parameters.ProgrammedBytes:X8}";
            var store = new
            {
                AlgoInfo = new
                {
                    DutId = dutIdString.TrimEnd(' '),
                    ManId = manIdString.TrimEnd(' '),
                    DevId = devIdString.TrimEnd(' '),
                    UniqueId = uniqueIdString.Substring(0, 12 * 2).TrimEnd(' '), // spec dictates only 12bytes maximum
                    StatusRegisterBefore = statusRegisterBefore.TrimEnd(' '),
                    StatusRegisterAfter = statusRegisterAfter.TrimEnd(' '),
                    ProgramBytes = progBytes.TrimEnd(' '),
                    Failures = Parameters.Failures.TrimEnd(' '),
                },
                AdditionalInfo = new { }
            };
            // reset values
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";
            var json= JsonConvert.SerializeObject(store);

            BaseAlgo.Logger.Info("{0}", json);
            return json;
        }

        /// <summary>
        /// Builds the run order for one job. In the standard flow this is the four check
        /// operations, then the status register clear (program jobs only), then smart blank check /
        /// erase / blank check as chosen, then program and verify or verify alone. Reading runs the
        /// ID and protection checks and then Read. Post-region operations come last in every flow.
        /// For any other flow type only the enabled post-region operations are queued, and
        /// JobOperation keeps its earlier value.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();
            var procType = Convert.ToInt32(JobProcessEnum);

            // Build test execution order. Also, set any parameter settings.
            if (type == ExecutionFlowType.StandardFlow)
            {
                // Set operation type for UI
                Parameters.JobOperation = procType == (int)BaseAlgo.JobName.program ? JobOperation.Program : JobOperation.Verify;

                // The security registers a program job writes (regions 1-3): register 1 locks with
                // status register 2 bit 5, register 2 with bit 4, register 3 with bit 3.
                OtpDataFlags = 0;
                if (Parameters.JobOperation == JobOperation.Program && enabledRegions != null)
                {
                    // Region numbers map to bits by shifting 0x40 right: region 1 gives 0x20,
                    // region 2 gives 0x10, region 3 gives 0x08. With all three enabled the flags
                    // are 0x38, and region 0 (Flash) is filtered out.
                    foreach (int region in enabledRegions.Where(r => r >= 1 && r <= 3))
                        OtpDataFlags |= (byte)(0x40 >> region);
                }

                // Settings independent from region list selected
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null));
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3], null));
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // The status-register clear runs only in a program job, and it runs before any
                    // erase so protection bits cannot block it.
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run,
                        PreRegionOperations[4], null)); // Clear Bytes
                }

                // BceNormalSmartBC queues smart blank check, erase and blank check. BceNormal
                // queues erase and blank check. Erase and BlankCheck queue only their own step.
                // Any other value queues none of the three.
                var procEraseVerify = Convert.ToInt32(JobBceProcessEnum);
                if (procEraseVerify == (int)BceOperation.BceNormalSmartBC) queue.Enqueue(new DriverOperation(DriverOperationType.SmartBlankCheck, null, enabledRegions));

                // Erase only - Perform Erase process
                if (procEraseVerify == (int)BceOperation.BceNormalSmartBC || procEraseVerify == (int)BceOperation.BceNormal || procEraseVerify == (int)BceOperation.Erase)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }

                // Verify only - Perform blank check
                if (procEraseVerify == (int)BceOperation.BceNormalSmartBC || procEraseVerify == (int)BceOperation.BceNormal || procEraseVerify == (int)BceOperation.BlankCheck)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // Only perform if regions are selected
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // A job value other than program or verify adds no operation here, even with
                    // regions selected.
                    switch (procType)
                    {
                        case (int)BaseAlgo.JobName.program:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)BaseAlgo.JobName.verify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadDevice)
            {
                Parameters.JobOperation = JobOperation.Read;

                // Settings independent from region list selected
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));

                // Perform read of device.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    // A read with no region selected is rejected before anything further is
                    // queued.
                    throw new ViperException(ErrorCodes.InputParameterOutsideOfRange,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            foreach (var operation in PostRegionOperations)
            {
                // In a read every post-region operation runs whether or not it is enabled; in the
                // other flows only the enabled ones run.
                if (operation.Enabled || type == ExecutionFlowType.ReadDevice)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, operation, null));
                }
            }

            return queue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }

    /// <summary>
    /// Erase operation for the whole device. Run erases the main array through EraseFlash, then
    /// erases each of the three security registers whose lock bit is not set. Each command is
    /// waited on before the next is sent, and a failed response throws with the address that
    /// failed.
    /// </summary>
    [Serializable]
    public class AlgoGt25QxxHEraseWithOtpSupport : IRun, IOperation
    {
        private uint _numberOfOtpPages;
        private uint _memPageOffset;

        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoGt25AlgorithmSettings _parms;

        public bool Optional => false;
        public string Name => "Gt25 Flash Erase";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        public AlgoGt25QxxHEraseWithOtpSupport(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parms, uint numberOfOtpPages, uint memPageOffset)
        {
            _api = api;
            _parms = parms;
            _numberOfOtpPages = numberOfOtpPages;
            _memPageOffset = memPageOffset;
        }

        public void Run()
        {
            EraseFlash(_api, _parms);

            // The security register pass only runs for parts with more than 256 pages; with this
            // driver's 65536 pages it always runs.
            if (_parms.NumUserPages > 256)
            {
                var erase = new SQspiCommandParameters(
                    "Erase Security Register",0x44,1,1,1,3,0x00,0x00, 5, 6, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                // The byte read with index 1 is tested against bits 5, 4 and 3. These are the lock
                // bits the FootNotes list for status register 2 and the ones the OtpDataFlags
                // mapping uses for registers 1, 2 and 3.
                byte statusRegister2 = Gt25StatusRegisters.Read(_api, 1);
                byte mask = 0x20;
                for (uint count = 0; count < 3; count++)
                {
                    // A register whose lock bit is set is skipped without error, so
                    // programmed-and-locked OTP data is left in place.
                    if ((statusRegister2 & mask) == 0)
                    {
                        // With _memPageOffset = 0xFFF0 and OtpPageSize = 256 the base is 0xFFF000.
                        // Count 0 gives 0xFFF000 (bit 5), count 1 gives 0xFFE000 (bit 4) and count
                        // 2 gives 0xFFD000 (bit 3). The length passed is 2 × 256 = 0x200.
                        var byteAddress = _memPageOffset * (uint)_parms.OtpPageSize - (count * 0x1000);
                        Logger.Info(" *** Do Erase Security register cnt:{0}, {1:X}, pagelen: {2:X}",
                            count, byteAddress, (uint)(_numberOfOtpPages * _parms.OtpPageSize));
                        _api.EraseDevice(erase, 1u, (uint)(_numberOfOtpPages * _parms.OtpPageSize), byteAddress, (uint)(_numberOfOtpPages * _parms.OtpPageSize));
                        var response = _api.EndVerifyData(20000);
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.EraseDeviceFail,
                                $" {response.ResponseString} at address 0x{(byteAddress):X} ");
                    }

                    mask >>= 1;
                }
            }
        }

        /// <summary>
        /// Erases the flash array: 4K sectors for parts of up to 256 pages, 64K blocks otherwise.
        /// </summary>
        internal static void EraseFlash(IAlgoFpgaV04 api, AlgoGt25AlgorithmSettings parms)
        {
            // In the 4K branch page counts 4K sectors and advances by 16, so byteAddress = page <<
            // 12 steps by 0x10000. For NumUserPages = 256 the limit is 256 / 16 = 16, so a single
            // call is made at address 0.
            if (parms.NumUserPages <= 256)
            {
                var cmdParameters = new SQspiCommandParameters(
                    "Erase Command - 4K", 0x20, 1, 1, 1, 3, 0x00, 0x00, 5, 6, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);

                for (uint page = 0; page < parms.NumUserPages / 16; page += 16)
                {
                    uint byteAddress = page << 12;
                    api.EraseDevice(cmdParameters, 16u, 4096u, byteAddress, 4096u);
                    spiApiResponse response = api.EndVerifyData(20000);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.EraseDeviceFail,
                            $"{response.ResponseString} at address 0x{(byteAddress):X} - status 0x{response.ResponseValue:X8}");
                    }
                }
            }
            else
            {
                var cmdParameters = new SQspiCommandParameters(
                    "Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0x00, 0x00, 5, 6, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                // The 4-byte variant differs only in its opcode and in the address-length
                // argument, which is 4 instead of 3.
                if (parms.Support4ByteAddressing)
                    cmdParameters = new SQspiCommandParameters(
                        "Block Erase Command - 64K - 4 byte", 0xDC, 1, 1, 1, 4, 0x00, 0x00, 5, 6, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);

                // Here page counts 64K blocks and advances by 8, so byteAddress = page << 16 steps
                // by 0x80000. With 65536 pages the limit is 65536 / 256 = 256 blocks, giving 32
                // calls from 0x000000 to 0xF80000.
                for (uint page = 0; page < parms.NumUserPages / 256; page += 8)
                {
                    uint byteAddress = page << 16;
                    api.EraseDevice(cmdParameters, 8u, 65536u, byteAddress, 65536u);
                    spiApiResponse response = api.EndVerifyData(20000);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.EraseDeviceFail,
                            $"{response.ResponseString} at address 0x{(byteAddress):X} - status 0x{response.ResponseValue:X8}");
                    }
                }
            }
        }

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

        /// <summary>
        /// Shared by all instances; Run uses it to log each security register erase before it is
        /// sent.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger =
                DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
    }
}
