using AlgoApi;

namespace DorvaTix
{
    /// <summary>The job operation the post-region steps act on.</summary>
    public enum JobOperation
    {
        None = 0,
        Program,
        Verify,
        Read,
    }

    /// <summary>
    /// The blank check / erase choice of a job: 1 erase, 2 blank check, 3 erase and blank check,
    /// 4 smart blank check, erase and blank check.
    /// </summary>
    public enum BceOperation
    {
        Erase = 1,
        BlankCheck = 2,
        BceNormal = 3,
        BceNormalSmartBC = 4,
    }

    /// <summary>The part's settings and the job's results, shared by all operations of a driver.</summary>
    public class StdSpiAlgorithmSettings
    {
        public int DutId { get; set; }
        public int PageSize { get; set; }
        public int OtpPageSize { get; set; }
        public long NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public DataBusWidth DataWidth { get; set; }
        public DataXferMode DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public uint InitTimeoutMs { get; set; }
        public uint BusyTimeoutMs { get; set; }
        public uint EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
        public byte StatusRegisterMask { get; set; } = 0xFF;
        public int StatusRegisterCount { get; set; } = 1;
        public bool Support4ByteAddressing { get; set; }
        public JobOperation JobOperation { get; set; }
        public long ProgrammedBytes { get; set; }
        public string Failures { get; set; } = "None";
        public byte[] UniqueId { get; set; } = new byte[16];
        public byte[] StatusRegisterBeforeProgramming { get; set; } = new byte[3];
        public byte[] StatusRegisterAfterProgramming { get; set; } = new byte[3];
    }
}
