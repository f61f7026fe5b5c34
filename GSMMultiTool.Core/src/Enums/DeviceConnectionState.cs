/*
 * Whether the phone a DeviceInfo describes is attached or not.
 */
namespace GSMMultiTool.Core.Enums;

public enum DeviceConnectionState
{
    Disconnected,
    Connected,
}
