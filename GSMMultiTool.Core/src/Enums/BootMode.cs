namespace GSMMultiTool.Core.Enums;

/// <summary>
/// The mode a phone was found in: Android, Recovery and Sideload come from adb's device,
/// recovery and sideload states.
/// </summary>
public enum BootMode
{
    Unknown,
    Android,
    Recovery,
    Sideload,
    Fastboot,
}
