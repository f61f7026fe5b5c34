/*
 * Feeds raw output samples to the static parsers and checks which rows or keys survive each edge
 * case.
 */
using GSMMultiTool.DeviceServices.Android;
using GSMMultiTool.DeviceServices.Usb;
using Xunit;

namespace GSMMultiTool.Tests;

/// <summary>The parsing rules the jobs rest on.</summary>
public sealed class ParserTests
{
    [Fact]
    public void ParseAdbDevicesSkipsNoticesAndKeepsNoPermissions()
    {
        // Notices before the header are dropped, a multi-word state such as no permissions is kept
        // whole, and underscores in the model become spaces.
        var targets = AndroidDeviceService.ParseAdbDevices(
            "* daemon not running; starting now at tcp:5037\n* daemon started successfully\n" +
            "adb server version (41) doesn't match this client (39); killing...\nList of devices attached\n" +
            "R58N\tdevice product:sapphire model:Redmi_Note_13 device:sapphire\n" +
            "X9\tno permissions (missing udev rules?); see [http://developer.android.com/tools/device.html]\n");

        Assert.Collection(
            targets,
            first =>
            {
                Assert.Equal(("R58N", "device", "sapphire", "Redmi Note 13"), (first.Serial, first.State, first.Product, first.Model));
            },
            second => Assert.Equal(("X9", "no permissions", null), (second.Serial, second.State, second.Model)));
    }

    [Fact]
    public void ParseFastbootDevicesKeepsOnlyFastbootRows()
    {
        var targets = AndroidDeviceService.ParseFastbootDevices(
            "< waiting for any device >\nFB01\tfastboot\nFB02 Fastbootd\nnoise line here\n");

        // Only fastboot or fastbootd rows survive, with the state lower-cased; either a tab or a
        // space separates serial and state.
        Assert.Equal(["FB01:fastboot", "FB02:fastbootd"], targets.Select(target => $"{target.Serial}:{target.State}"));
    }

    [Fact]
    public void ParseGetPropKeepsTheLastDuplicateAndBracketsInAValue()
    {
        var properties = AndroidDeviceService.ParseGetProp(
            "[ro.build.id]: [OLD]\r\n[RO.BUILD.ID]: [UP1A.231005]\n[k]: [a]b]\n[broken]: value\n[empty]: []\n");

        // Keys match case-insensitively and the later duplicate wins; the value runs to the last
        // bracket, so a]b survives, and an unbracketed value is skipped.
        Assert.Equal("UP1A.231005", properties["ro.build.id"]);
        Assert.Equal("a]b", properties["k"]);
        Assert.Equal("", properties["empty"]);
        Assert.False(properties.ContainsKey("broken"));
    }

    [Fact]
    public void ParseFastbootVarsKeepsTheFirstAndSkipsTimingLines()
    {
        var vars = AndroidDeviceService.ParseFastbootVars(
            "(bootloader) product: sapphire\n(bootloader) product: other\n(bootloader) version-baseband: 1.2:3\n" +
            ": no key\nFinished. Total time: 0.050s\nTotal time: 0.1s\n");

        // Only (bootloader) lines count, the first duplicate wins, and the value keeps any colons
        // after the first.
        Assert.Equal(2, vars.Count);
        Assert.Equal("sapphire", vars["product"]);
        Assert.Equal("1.2:3", vars["version-baseband"]);
    }

    [Theory]
    [InlineData("getversion:", "OKAY\ngetversion: V14.0.5\n", "V14.0.5")]
    [InlineData("getsn:", "FAIL\r\nerror: closed\0", "")]
    public void CleanTakesTheFirstAnswerLine(string command, string response, string expected)
    {
        // An OKAY answer yields the text after the command prefix; a FAIL answer yields an empty
        // string.
        Assert.Equal(expected, MiRecoveryInfoReader.Clean(command, response));
    }

    [Fact]
    public void ReadHexReadsTheUpperCasedRunOrNull()
    {
        const string instanceId = @"USB\VID_05c6&PID_9008\5&2B3";

        // The argument is the index where four hex digits start; they come back upper-cased, and a
        // non-hex start gives null.
        Assert.Equal("05C6", WindowsUsbScanner.ReadHex(instanceId, 8));
        Assert.Equal("9008", WindowsUsbScanner.ReadHex(instanceId, 17));
        Assert.Null(WindowsUsbScanner.ReadHex(instanceId, 3));
    }
}
