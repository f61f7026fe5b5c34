using GSMMultiTool.Core.Enums;
using GSMMultiTool.DeviceServices.Android;
using GSMMultiTool.Example;
using GSMMultiTool.Plugins;

// Does the host's part: creates the device service as the tool does, then loads one plug-in and
// drives it. A serial given as the first argument pins every call to that phone.
var service = new AndroidDeviceService(new AndroidToolRunner()) { SelectedSerial = args.FirstOrDefault() };
foreach (var target in await service.ListTargetsAsync(CancellationToken.None))
{
    Console.WriteLine($"Attached: {target.Serial} ({target.State})");
}

var plugin = new ReadInfoPlugin(service);
await plugin.InitializeAsync(
    new GsmPluginContext { LogInformation = message => Console.WriteLine($"[info] {message}") },
    CancellationToken.None);
if (!plugin.CanExecute(ReadInfoPlugin.ReadInfo))
{
    Console.Error.WriteLine($"{plugin.Name} does not offer {ReadInfoPlugin.ReadInfo}.");
    return 1;
}

var result = await plugin.ExecuteAsync(
    new GsmPluginExecutionContext
    {
        Brand = Brand.Unknown,
        OperationName = ReadInfoPlugin.ReadInfo,
        Progress = new ConsoleProgress(),
    },
    CancellationToken.None);
await plugin.ShutdownAsync(CancellationToken.None);

if (!result.Success)
{
    Console.Error.WriteLine($"{result.ErrorCode}: {result.Message}");
    return 1;
}

Console.WriteLine(result.Data);
return 0;
