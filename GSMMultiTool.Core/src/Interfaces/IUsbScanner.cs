using GSMMultiTool.Core.Models;

namespace GSMMultiTool.Core.Interfaces;

public interface IUsbScanner
{
    IReadOnlyList<UsbDeviceEntry> ScanUsbDevices();

    IReadOnlyList<UsbDeviceEntry> ScanComPorts();

    /// <summary>Only the devices whose VID/PID pair is a known service mode.</summary>
    IReadOnlyList<UsbDeviceEntry> ScanServiceModePorts();
}
