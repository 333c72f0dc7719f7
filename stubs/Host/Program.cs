// Stand-in for the device-programmer host, the start of this project:
//   dotnet run --project stubs/Host -- <driver class> <chip description> <program|verify|read> [bce 0-4] [region=file ...]
using Host;
using HostStubs;

if (args.Length < 3)
{
    Console.WriteLine("usage: <driver class> <chip description> <program|verify|read> [bce 0-4] [region=file ...]");
    return 2;
}
int bce = 0;
var regions = new Dictionary<int, string>();
foreach (var arg in args.Skip(3))
{
    var parts = arg.Split('=', 2);
    if (parts.Length == 2)
        regions[int.Parse(parts[0])] = parts[1];
    else
        bce = int.Parse(arg);
}

var runner = new JobRunner(args[0], ChipDescription.Load(args[1]));
try
{
    runner.Run(args[2], bce, regions);
    Console.WriteLine(runner.DeviceInfo);
    Console.WriteLine("PASS");
    return 0;
}
catch (Exception e)
{
    if (runner.DeviceInfo != null)
        Console.WriteLine(runner.DeviceInfo);
    Console.WriteLine("FAIL: " + e.Message);
    return 1;
}
