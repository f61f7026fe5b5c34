/*
 * Wraps an IDeviceService as a host plug-in with a single operation. The operation detects the
 * attached phone and turns its details into text. The host calls InitializeAsync first to hand in
 * the logging context, then ExecuteAsync for each run, and ShutdownAsync at the end. CancelAsync
 * can be called while a run is in progress. The calls share two pieces of state: the saved
 * context, used for log lines, and the token source of the current run, which CancelAsync signals.
 */
using GSMMultiTool.Core.Enums;
using GSMMultiTool.Core.Interfaces;
using GSMMultiTool.Core.Results;
using GSMMultiTool.Plugins;

namespace GSMMultiTool.Example;

/// <summary>
/// A plug-in with one operation, ReadInfo, that reads the attached phone through the device
/// service the host hands in.
/// </summary>
public sealed class ReadInfoPlugin : IGsmPlugin
{
    public const string ReadInfo = "ReadInfo";
    private readonly IDeviceService _deviceService;
    private GsmPluginContext? _context;
    /// <summary>
    /// Set only while ExecuteAsync runs and null between runs, so CancelAsync then does nothing.
    /// </summary>
    private CancellationTokenSource? _running;

    public ReadInfoPlugin(IDeviceService deviceService)
    {
        _deviceService = deviceService;
    }

    public string Id => "example.read-info";

    public string Name => "Read info";

    public string Version => "1.0.0";

    // The brand is read from the phone, so the plug-in serves every brand.
    public Brand Brand => Brand.Unknown;

    public string Description => "Reads the attached phone's brand, model and Android version.";

    public IReadOnlyList<string> SupportedOperations { get; } = [ReadInfo];

    public Task InitializeAsync(GsmPluginContext context, CancellationToken cancellationToken)
    {
        _context = context;
        context.LogInformation?.Invoke($"{Name} {Version} loaded by host {context.ApplicationVersion}.");
        return Task.CompletedTask;
    }

    public bool CanExecute(string operationName) => operationName == ReadInfo;

    public async Task<OperationResult<string>> ExecuteAsync(
        GsmPluginExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Linked so that CancelAsync stops this run as well as the host's own token.
        using var running = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _running = running;
        try
        {
            context.Progress?.Report(0);
            _context?.LogInformation?.Invoke($"{context.OperationName}: looking for the phone.");
            var result = await _deviceService.DetectAsync(context.Brand, running.Token);
            context.Progress?.Report(100);
            // A failed result and a result without data are both turned into a failure; a missing
            // error code falls back to DEVICE_NOT_FOUND.
            if (!result.Success || result.Data is not { } device)
            {
                return OperationResult<string>.Fail(result.Message, result.ErrorCode ?? "DEVICE_NOT_FOUND", result.Duration);
            }

            var text = $"{result.Message}{Environment.NewLine}" +
                       $"Brand: {device.Brand}, model: {device.Model}, serial: {device.Serial}{Environment.NewLine}" +
                       $"Version: {device.OsVersion}, build: {device.BuildNumber}, security patch: {device.SecurityPatch}{Environment.NewLine}" +
                       $"Mode: {device.UsbMode}, platform: {device.Platform}";
            // The detection's message, duration and logs pass through unchanged; only the data is
            // replaced by text.
            return OperationResult<string>.Ok(text, result.Message, result.Duration, result.Logs);
        }
        finally
        {
            // Cleared before the source is disposed at method exit, so a CancelAsync between runs
            // finds nothing to cancel.
            _running = null;
        }
    }

    public Task CancelAsync(CancellationToken cancellationToken)
    {
        _running?.Cancel();
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(CancellationToken cancellationToken)
    {
        _context?.LogInformation?.Invoke($"{Name} stopped.");
        return Task.CompletedTask;
    }
}
