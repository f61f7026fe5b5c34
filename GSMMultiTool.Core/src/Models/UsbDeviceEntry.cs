namespace GSMMultiTool.Core.Models;

/// <summary>A USB device or COM port found by an IUsbScanner.</summary>
public sealed class UsbDeviceEntry
{
    public string InstanceId { get; init; } = "";

    public string Description { get; init; } = "";

    /// <summary>Upper-case hex, such as "05C6"; null for a COM port with no USB device behind it.</summary>
    public string? VendorId { get; init; }

    public string? ProductId { get; init; }

    /// <summary>The COM port the device is bound to, such as "COM7"; null when it has none.</summary>
    public string? PortName { get; init; }

    /// <summary>The service mode its VID/PID pair is known for, such as "Qualcomm EDL (9008)".</summary>
    public string? KnownMode { get; init; }
}
