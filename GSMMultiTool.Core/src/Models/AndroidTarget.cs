using GSMMultiTool.Core.Enums;

namespace GSMMultiTool.Core.Models;

/// <summary>
/// One row of "adb devices -l" or "fastboot devices -l". State is the tool's own word for the
/// device, such as "device", "unauthorized" or "fastboot".
/// </summary>
public sealed class AndroidTarget
{
    public string Serial { get; init; } = "";

    public AndroidTool Tool { get; init; }

    public string State { get; init; } = "";

    public string? Product { get; init; }

    public string? Model { get; init; }

    /// <summary>Only these states accept commands; any other needs the user first.</summary>
    public bool IsUsable => State is "device" or "recovery" or "sideload" or "fastboot";

    /// <summary>What the user must do before this target can be used; null when nothing is known.</summary>
    public string? Blocker => State switch
    {
        "unauthorized" => $"Device {Serial} is unauthorized. Unlock the phone and accept the USB debugging prompt, then retry.",
        "no permissions" => $"Device {Serial} has no permissions. Fix the USB permissions for this device (udev rules or driver), then retry.",
        "offline" => $"Device {Serial} is offline. Reconnect the USB cable, then retry.",
        _ => null,
    };

    public BootMode BootMode => State switch
    {
        "device" => BootMode.Android,
        "recovery" => BootMode.Recovery,
        "sideload" => BootMode.Sideload,
        "fastboot" => BootMode.Fastboot,
        _ => BootMode.Unknown,
    };
}
