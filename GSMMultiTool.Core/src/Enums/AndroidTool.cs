/*
 * Names the two command-line tools the runner finds and runs.
 */
namespace GSMMultiTool.Core.Enums;

public enum AndroidTool
{
    Adb,
    Fastboot,
}
