/*
 * Lists USB devices and serial ports on Windows by asking the configuration manager for the
 * instance IDs of present USB devices, then reading each device's registry key for its description
 * and bound COM port. ScanUsbDevices does the core work: it pulls the vendor and product IDs from
 * each instance ID, looks up a known phone service mode, and sorts the devices. ScanComPorts reads
 * the serial-port device map and pairs each port with a scanned USB device that reports that port
 * name, or else builds a bare entry for it. ScanServiceModePorts keeps only devices with a
 * recognised mode. No state is kept between calls, so every scan reads the registry again.
 */
using System.Runtime.InteropServices;
using GSMMultiTool.Core.Interfaces;
using GSMMultiTool.Core.Models;
using Microsoft.Win32;

namespace GSMMultiTool.DeviceServices.Usb;

/// <summary>USB and COM-port discovery for Windows.</summary>
public sealed class WindowsUsbScanner : IUsbScanner
{
    // HKLM\SYSTEM\CurrentControlSet\Enum\<device instance id>.
    private const string UsbEnumKey = @"SYSTEM\CurrentControlSet\Enum\";
    // COM ports currently bound by device drivers.
    private const string SerialCommKey = @"HARDWARE\DEVICEMAP\SERIALCOMM";
    /// <summary>
    /// Return code the configuration-manager calls give on success; any other value makes
    /// enumeration yield an empty list.
    /// </summary>
    private const int CR_SUCCESS = 0;
    /// <summary>
    /// Both filters are OR-ed together, so the list holds only devices under the named enumerator
    /// that are currently present.
    /// </summary>
    private const uint CM_GETIDLIST_FILTER_ENUMERATOR = 0x0000_0001;
    private const uint CM_GETIDLIST_FILTER_PRESENT = 0x0000_0100;

    /// <summary>
    /// A key is built as "VID_xxxx&amp;PID_xxxx" from the uppercase hex that ReadHex returns; a
    /// missing key leaves KnownMode null.
    /// </summary>
    private static readonly Dictionary<string, string> ServiceModes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["VID_0E8D&PID_0003"] = "MediaTek BROM",
            ["VID_0E8D&PID_2000"] = "MediaTek Preloader",
            ["VID_0E8D&PID_2001"] = "MediaTek Preloader",
            ["VID_05C6&PID_9008"] = "Qualcomm EDL (9008)",
            ["VID_05C6&PID_900E"] = "Qualcomm Diagnostic",
            ["VID_05C6&PID_9006"] = "Qualcomm Download",
            ["VID_04E8&PID_685D"] = "Samsung Download",
            ["VID_04E8&PID_6601"] = "Samsung Download",
            ["VID_1782&PID_4D00"] = "Unisoc/SPD Download",
            ["VID_2717&PID_FF40"] = "Xiaomi Mi Assistant",
            ["VID_2717&PID_FF48"] = "Xiaomi Mi Assistant (ADB)",
            ["VID_2717&PID_F003"] = "Xiaomi Serial",
            ["VID_2717&PID_FF80"] = "Xiaomi MTP/ADB",
            ["VID_05AC&PID_1227"] = "Apple DFU",
            ["VID_05AC&PID_1281"] = "Apple Recovery",
            ["VID_18D1&PID_4EE0"] = "Android Fastboot",
            ["VID_18D1&PID_D00D"] = "Android Fastboot",
        };

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1416:Validate platform compatibility")]
    public IReadOnlyList<UsbDeviceEntry> ScanUsbDevices()
    {
        var list = new List<UsbDeviceEntry>();
        foreach (var instanceId in EnumeratePresentDeviceIds("USB"))
        {
            var (vid, pid) = SplitVidPid(instanceId);
            // An ID without both hex IDs is skipped, so such devices never appear in any scan.
            if (vid is null || pid is null)
            {
                continue;
            }
            // If the key is missing, the null-conditional reads leave the description empty and
            // the port null, and the device is still listed.
            using var device = Registry.LocalMachine.OpenSubKey(UsbEnumKey + instanceId);
            var description = device?.GetValue("FriendlyName") as string
                ?? device?.GetValue("DeviceDesc") as string ?? "";
            var semi = description.LastIndexOf(';');
            // An indirect string such as "@usb.inf,%desc%;USB Composite Device" keeps only the
            // text after the last ';', here "USB Composite Device"; it is left unchanged when
            // nothing follows the semicolon.
            if (description.StartsWith('@') && semi >= 0 && semi < description.Length - 1)
            {
                description = description[(semi + 1)..];
            }
            using var parameters = device?.OpenSubKey("Device Parameters");
            var port = parameters?.GetValue("PortName") as string;
            ServiceModes.TryGetValue($"VID_{vid}&PID_{pid}", out var mode);
            list.Add(new UsbDeviceEntry
            {
                InstanceId = instanceId,
                Description = description.Trim(),
                VendorId = vid,
                ProductId = pid,
                PortName = string.IsNullOrWhiteSpace(port) ? null : port,
                KnownMode = mode,
            });
        }
        // False sorts before true, so devices with a COM port come first, then alphabetically by
        // description.
        return list.OrderBy(d => d.PortName is null).ThenBy(d => d.Description, StringComparer.OrdinalIgnoreCase).ToList();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1416:Validate platform compatibility")]
    public IReadOnlyList<UsbDeviceEntry> ScanComPorts()
    {
        var result = new List<UsbDeviceEntry>();
        using var comm = Registry.LocalMachine.OpenSubKey(SerialCommKey);
        if (comm is null)
        {
            return result;
        }
        // Grouping by port keeps the first device when two report the same name, so ToDictionary
        // cannot throw on a duplicate key.
        var byPort = ScanUsbDevices().Where(d => d.PortName is not null)
            .GroupBy(d => d.PortName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var valueName in comm.GetValueNames())
        {
            // Value data is the port name ("COM7"); the value name is the device object.
            if (comm.GetValue(valueName) is not string port || port.Length == 0)
            {
                continue;
            }
            // A port with no matching USB device gets an entry whose ID and description are the
            // registry value name, with no vendor or product ID.
            result.Add(byPort.TryGetValue(port, out var device)
                ? device
                : new UsbDeviceEntry { InstanceId = valueName, Description = valueName, PortName = port });
        }
        // Numeric order puts COM10 after COM9, which plain string order would not.
        return result.OrderBy(p => PortNumber(p.PortName)).ToList();
    }

    public IReadOnlyList<UsbDeviceEntry> ScanServiceModePorts() =>
        ScanUsbDevices().Where(d => d.KnownMode is not null).ToList();

    // ---- CM_Get_Device_ID_List -------------------------------------------------------------

    private static IReadOnlyList<string> EnumeratePresentDeviceIds(string enumerator)
    {
        // Two-step call: the size (in chars, terminators included) is queried first, then a buffer
        // of that size is filled.
        if (CM_Get_Device_ID_List_Size(out var length, enumerator, CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT) != CR_SUCCESS
            || length == 0)
        {
            return Array.Empty<string>();
        }
        var buffer = new char[length];
        if (CM_Get_Device_ID_List(enumerator, buffer, length, CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT) != CR_SUCCESS)
        {
            return Array.Empty<string>();
        }
        // The buffer holds IDs separated by NUL characters; removing empty entries drops the
        // trailing terminators.
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    // ---- helpers ---------------------------------------------------------------------------

    private static (string? Vid, string? Pid) SplitVidPid(string instanceId)
    {
        var v = instanceId.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
        var p = instanceId.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
        // Both markers must be present, but ReadHex can still return null when no hex digit
        // follows one of them.
        return v < 0 || p < 0 ? (null, null) : (ReadHex(instanceId, v + 4), ReadHex(instanceId, p + 4));
    }

    /// <summary>
    /// Reads the run of hex digits from start and uppercases it, so "VID_0e8d&amp;PID_2000" read
    /// from index 4 gives "0E8D", stopping at '&amp;'.
    /// </summary>
    internal static string? ReadHex(string source, int start)
    {
        var end = start;
        while (end < source.Length && Uri.IsHexDigit(source[end]))
        {
            end++;
        }
        return end > start ? source[start..end].ToUpperInvariant() : null;
    }

    /// <summary>
    /// All digits are joined and parsed: "COM7" gives 7. A null name, one with no digits or one
    /// that overflows int gives int.MaxValue, sorting it last.
    /// </summary>
    private static int PortNumber(string? portName) =>
        int.TryParse(new string((portName ?? "").Where(char.IsDigit).ToArray()), out var n) ? n : int.MaxValue;

    // ---- P/Invoke --------------------------------------------------------------------------

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List_Size(out uint pulLen, string pszFilter, uint ulFlags);

    /// <summary>
    /// With Unicode marshalling, bufferLen counts chars, which matches the length returned by the
    /// size call.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List(string pszFilter, char[] buffer, uint bufferLen, uint ulFlags);
}
