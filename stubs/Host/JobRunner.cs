// Stand-in for the device-programmer host's part in a job: it creates the driver, hands it the socket,
// asks it for its queue of steps and runs them against the chip. Not the host program itself.
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DorvaTix;
using HostStubs;

namespace Host
{
    public class JobRunner
    {
        /// <summary>The libraries whose drivers the host can load.</summary>
        private static readonly System.Reflection.Assembly[] DriverLibraries = { typeof(BaseAlgo).Assembly, typeof(AlgoGianGt25.AlgoGt25).Assembly };

        public FpgaSocket Socket { get; }
        public BaseAlgo Driver { get; }
        public KeyStore KeyStore { get; } = new KeyStore();
        public string DeviceInfo { get; private set; }

        public JobRunner(string driverClass, ChipDescription description)
        {
            Socket = new FpgaSocket(description);
            var type = DriverLibraries.Select(a => a.GetType(driverClass)).FirstOrDefault(t => t != null)
                ?? throw new ArgumentException($"No driver class '{driverClass}'");
            Driver = (BaseAlgo)Activator.CreateInstance(type);
            Driver.HsmCall = KeyStore;
        }

        /// <summary>
        /// Runs one job: "program", "verify" or "read", the blank check / erase choice, and the enabled
        /// regions with their files (the data to program or compare with, or where a read goes).
        /// Throws on the first failure; the part is powered down and the device info taken in any case.
        /// configure stands for the user's settings, applied to the driver's steps after Init.
        /// </summary>
        public void Run(string job, int bce, IDictionary<int, string> regionFiles, Action<BaseAlgo> configure = null)
        {
            Driver.InitDut(Socket, Socket, Socket, Socket);
            Driver.JobProcessEnum = job == "verify" ? BaseAlgo.JobName.verify : BaseAlgo.JobName.program;
            Driver.JobBceProcessEnum = (BceOperation)bce;
            Driver.Init();
            configure?.Invoke(Driver);

            var errors = new Collection<DriverValidationError>();
            if (Driver.Validate(ref errors))
                throw new InvalidOperationException("Validation failed: " + string.Join("; ", errors.Select(e => e.Message)));
            if (Driver.DoContinuityTest())
                throw new InvalidOperationException("Continuity test failed");
            if (Driver.DoEmptySocketTest())
                throw new InvalidOperationException("Socket is empty");

            var flow = job == "read" ? ExecutionFlowType.ReadDevice : ExecutionFlowType.StandardFlow;
            try
            {
                Driver.PowerUp.Run();
                bool blank = false;
                foreach (var step in ((IDriverOperationQueue)Driver).ConstructOperationQueue(flow, regionFiles.Keys.ToArray()))
                {
                    Console.WriteLine($"  step: {step.Type} {step.Operation?.Name ?? string.Join(",", Regions(step).Select(r => Driver.MemoryRegions[r].Name))}");
                    switch (step.Type)
                    {
                        case DriverOperationType.Run:
                            step.Operation.Run();
                            break;
                        case DriverOperationType.SmartBlankCheck:
                            blank = Regions(step).All(IsBlank);
                            Console.WriteLine(blank ? "    blank: erase skipped" : "    not blank");
                            break;
                        case DriverOperationType.Erase:
                            if (!blank)
                                step.Operation.Run();
                            break;
                        case DriverOperationType.BlankCheck:
                            foreach (int region in Regions(step))
                                Driver.MemoryRegions[region].BlankCheckOperation[0].Run();
                            break;
                        case DriverOperationType.Program:
                        case DriverOperationType.Verify:
                            foreach (int region in Regions(step))
                            {
                                var operation = Driver.MemoryRegions[region].Operations[step.Type == DriverOperationType.Program ? 0 : 2];
                                operation.PutData(File.ReadAllBytes(regionFiles[region]));
                                operation.Run();
                            }
                            break;
                        case DriverOperationType.Read:
                            foreach (int region in Regions(step))
                            {
                                var operation = Driver.MemoryRegions[region].Operations[1];
                                operation.Run();
                                File.WriteAllBytes(regionFiles[region], operation.GetData(null));
                            }
                            break;
                    }
                }
            }
            finally
            {
                Driver.PowerDown.Run();
                DeviceInfo = Driver.CollectDeviceInfo();
            }
        }

        /// <summary>The step's regions that the job enabled.</summary>
        private IEnumerable<int> Regions(DriverOperation step) =>
            (step.Regions ?? Array.Empty<int>()).Where(r => r < Driver.MemoryRegions.Count);

        private bool IsBlank(int region)
        {
            try
            {
                Driver.MemoryRegions[region].BlankCheckOperation[0].Run();
                return true;
            }
            catch (ViperExceptions.ViperException)
            {
                return false;
            }
        }
    }
}
