/*
 * Abstract base for the device drivers. It holds the driver's descriptive properties and
 * electrical settings, the socket API, and the memory regions and operation lists. InitDut creates
 * the socket API for the part, and Init and CollectDeviceInfo are left to each driver. Validate
 * walks the four pre-region and post-region lists and reports whether any operation found an
 * error. Static helpers build the driver id and split comma-separated adapter and part-name lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DorvaTix.StdOperations;

namespace DorvaTix
{
    /// <summary>
    /// The base of every driver: its identity, the part's settings, the socket driver of the
    /// "spi_V04" register layout and the operation lists the driver's queue is built from.
    /// </summary>
    public abstract class BaseAlgo : FpgaApiFramework
    {
        /// <summary>
        /// The members take the implicit values program = 0 and verify = 1.
        /// </summary>
        public enum JobName
        {
            program,
            verify,
        }

        /// <summary>
        /// Static, so one logger is shared by every driver instance.
        /// </summary>
        protected static DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string FootNotes { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public long DeviceId { get; set; }
        public long DriverId { get; set; }
        public byte[] ChipId { get; set; }
        public long NumUserPages { get; set; }
        /// <summary>
        /// Defaults to 256 bytes per page unless the driver sets another size.
        /// </summary>
        public int PageSize { get; set; } = 256;
        public ClockFrequency ClockSpeed { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public DataBusWidth DataWidth { get; set; } = DataBusWidth.Bit1;
        public DataXferMode DataMode { get; set; } = DataXferMode.Sdr;
        public uint InitTimeoutMs { get; set; }
        public uint BusyTimeoutMs { get; set; }
        /// <summary>The wait for a chip erase.</summary>
        public uint EraseTimeoutMs { get; set; } = 60000;
        /// <summary>
        /// The byte value an erased location reads as, 0xFF unless set otherwise.
        /// </summary>
        public byte BlankState { get; set; } = 0xFF;
        public AlgoVersioning AlgoVersioning { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }

        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }
        public FlashOperationCrc32 FlashCrc32 { get; set; }
        /// <summary>
        /// The region and operation lists are get-only and start empty, so drivers add to them
        /// instead of replacing them, and they are never null.
        /// </summary>
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        /// <summary>The job the host runs: program (0) or verify (1).</summary>
        public JobName JobProcessEnum { get; set; }
        /// <summary>The blank check / erase choice of the job.</summary>
        public BceOperation JobBceProcessEnum { get; set; }
        /// <summary>The host's key store.</summary>
        public IKeyStore HsmCall { get; set; }

        /// <summary>Every driver names the "spi_V04" layout, so the socket driver is an AlgoFpgaApiv04.</summary>
        public override void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            // The socket API is assigned before base.InitDut runs.
            FpgaApi = new AlgoFpgaApiv04(dutHardware, control, dut, dutData);
            base.InitDut(dutHardware, control, dut, dutData);
        }

        public abstract void Init();

        public abstract string CollectDeviceInfo();

        /// <summary>True when any operation reported an error.</summary>
        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Only the four pre-region and post-region lists are validated. PowerUp, PowerDown,
            // EraseOperation and the memory regions are not.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] lists)
        {
            bool hasErrors = false;
            foreach (var list in lists)
            {
                foreach (var operation in list)
                    hasErrors |= operation.Validate(errors);
            }
            return hasErrors;
        }

        /// <summary>Device id in bits 24 and up, then algo type version, version and flavor a byte each.</summary>
        protected static long CalculateDriverId(long deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            // Only the low byte of each of the three small values is kept, and deviceId is shifted
            // unmasked. Example: deviceId 0x12, algoTypeVersion 4, version 2 and flavor 1 give
            // 0x12040201.
            return (deviceId << 24) | ((long)(algoTypeVersion & 0xFF) << 16) | ((long)(version & 0xFF) << 8) | (long)(algoFlavor & 0xFF);
        }

        protected static List<string> CreateAdapterListFromAdapterString(string adapters) => SplitList(adapters);

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames) => SplitList(partNames);

        /// <summary>
        /// Splits on commas, trims each entry and drops empty ones, so " a, ,b " gives ["a", "b"].
        /// </summary>
        private static List<string> SplitList(string list) =>
            list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
