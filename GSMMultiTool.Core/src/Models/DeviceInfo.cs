using GSMMultiTool.Core.Enums;

namespace GSMMultiTool.Core.Models;

/// <summary>What a device service read from one phone.</summary>
public sealed class DeviceInfo
{
    public string Id { get; init; } = "";

    public Brand Brand { get; init; }

    public string Model { get; init; } = "";

    public string Serial { get; init; } = "";

    public string Platform { get; init; } = "";

    public string OsVersion { get; init; } = "";

    public BootMode BootMode { get; init; }

    /// <summary>How the phone is attached, for example "ADB (device)" or "ADB sideload".</summary>
    public string UsbMode { get; init; } = "";

    public DeviceConnectionState State { get; init; }

    public string BuildNumber { get; init; } = "";

    public string SecurityPatch { get; init; } = "";

    /// <summary>Every property or variable the phone reported, as read.</summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } = new Dictionary<string, string>();
}
