/*
 * Runs AndroidDeviceService end to end through the real AndroidToolRunner. Each test writes phone
 * files into a StubPhones folder, and the tools found under ANDROID_HOME report those files as
 * attached devices. A file is named serial.state and holds the answers that phone gives. A test
 * sets up its devices, calls one service method and checks the DeviceInfo, message or error code
 * it gets back. The sideload and reboot tests also start the ADB server process from StubPhones
 * before calling the service.
 */
using GSMMultiTool.Core.Enums;
using GSMMultiTool.DeviceServices.Android;
using Xunit;

namespace GSMMultiTool.Tests;

/// <summary>The device service's jobs, run against the stand-ins of stubs/.</summary>
public sealed class AndroidDeviceServiceTests
{
    [Fact]
    public async Task ReadsAPhoneOverAdb()
    {
        using var phones = new StubPhones();
        // Properties are written as key=value lines; the expected OsVersion "Android 14 (API 34)"
        // is built from the release and sdk values.
        phones.Add("R58N", "device",
            "ro.product.brand=Redmi", "ro.product.model=Note 13", "ro.build.version.release=14",
            "ro.build.version.sdk=34", "ro.build.version.security_patch=2024-05-01");

        var result = await StubPhones.CreateService().ReadInformationAsync(Brand.Unknown, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.StartsWith("Connected over ADB: Redmi Note 13", result.Message);
        var device = result.Data!;
        // The brand string the phone reports differs from the enum name, so this checks the
        // service's brand mapping rather than a direct copy.
        Assert.Equal(Brand.Xiaomi, device.Brand);
        Assert.Equal("Note 13", device.Model);
        Assert.Equal("R58N", device.Serial);
        Assert.Equal("Android 14 (API 34)", device.OsVersion);
        Assert.Equal("2024-05-01", device.SecurityPatch);
        Assert.Equal(BootMode.Android, device.BootMode);
    }

    /// <summary>
    /// The unlocked variable sets the lock state in the message: "yes" gives Unlocked, "false"
    /// gives Locked, and anything else gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("yes", "Unlocked")]
    [InlineData("false", "Locked")]
    [InlineData("maybe", "Unknown")]
    public async Task ReadsAPhoneOverFastbootWithItsLockState(string unlocked, string lockState)
    {
        using var phones = new StubPhones();
        phones.Add("FB01", "fastboot", "product=sapphire", "serialno=FB01", $"unlocked={unlocked}");

        var result = await StubPhones.CreateService().DetectAsync(Brand.Unknown, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Equal($"Connected over Fastboot: sapphire [FB01], bootloader {lockState}.", result.Message);
        Assert.Equal("FB01", result.Data!.Serial);
        Assert.Equal(BootMode.Fastboot, result.Data.BootMode);
    }

    [Fact]
    public async Task ReadsTheRecoveryInfoOfAPhoneInSideload()
    {
        using var phones = new StubPhones();
        // In sideload the file also holds recovery answers: getversion becomes BuildNumber,
        // getcodebase becomes OsVersion, and the model property still becomes Model.
        phones.Add("SL01", "sideload", "ro.product.model=Note 13", "getversion=V14.0.5", "getcodebase=14");
        await phones.StartServerAsync();
        var service = StubPhones.CreateService();

        var result = await service.DetectAsync(Brand.Unknown, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Equal("Note 13", result.Data!.Model);
        Assert.Equal("V14.0.5", result.Data.BuildNumber);
        Assert.Equal("14", result.Data.OsVersion);
        Assert.Equal(BootMode.Sideload, result.Data.BootMode);

        // Writing the same serial and state again replaces the file; with no getcodebase answer,
        // OsVersion falls back to N/A.
        phones.Add("SL01", "sideload", "getversion=V14.0.5");
        var unanswered = await service.DetectAsync(Brand.Unknown, CancellationToken.None);
        Assert.Equal("N/A", unanswered.Data!.OsVersion);
    }

    [Fact]
    public async Task RebootsAPhoneFromSideloadToRecovery()
    {
        using var phones = new StubPhones();
        phones.Add("SL01", "sideload", "getversion=V14.0.5");
        await phones.StartServerAsync();
        var service = StubPhones.CreateService();

        // Afterwards a single target remains, now in recovery; an unsupported mode throws
        // ArgumentException, and an unknown serial throws IOException naming it.
        await service.RebootRecoveryAsync("SL01", "recovery", CancellationToken.None);

        var target = Assert.Single(await service.ListTargetsAsync(CancellationToken.None));
        Assert.Equal("recovery", target.State);
        await Assert.ThrowsAsync<ArgumentException>(() => service.RebootRecoveryAsync("SL01", "bootloader", CancellationToken.None));
        var unknown = await Assert.ThrowsAsync<IOException>(() => service.RebootRecoveryAsync("GONE", "", CancellationToken.None));
        Assert.Contains("device 'GONE' not found", unknown.Message);
    }

    /// <summary>
    /// Each files entry is serial.state. The tool and the selected serial decide the error; for
    /// example, A1 in device mode with Fastboot asked for and no serial gives DEVICE_MODE_MISMATCH.
    /// </summary>
    [Theory]
    [InlineData("A1.device B2.device", null, null, "MULTIPLE_DEVICES", "2 devices are attached (A1, B2)")]
    [InlineData("A1.unauthorized", null, null, "DEVICE_NOT_READY", "accept the USB debugging prompt")]
    [InlineData("A1.device", AndroidTool.Fastboot, null, "DEVICE_MODE_MISMATCH", "A1 is connected in device mode")]
    [InlineData("A1.device B2.fastboot", AndroidTool.Fastboot, "A1", "DEVICE_MODE_MISMATCH", "Selected device A1 is in device mode")]
    [InlineData("A1.device", null, "GONE", "DEVICE_NOT_FOUND", "Selected device is disconnected")]
    public async Task SaysWhyNoTargetIsPicked(string files, AndroidTool? tool, string? selected, string errorCode, string message)
    {
        using var phones = new StubPhones();
        foreach (var file in files.Split(' '))
        {
            // Written with no property lines, since only the serial and state take part in picking
            // a target.
            phones.Add(file.Split('.')[0], file.Split('.')[1]);
        }
        var service = StubPhones.CreateService();
        service.SelectedSerial = selected;

        var result = await service.RequireTargetAsync(tool, CancellationToken.None);

        Assert.Equal(errorCode, result.ErrorCode);
        Assert.Contains(message, result.Message);
    }

    [Fact]
    public async Task SaysWhereToPutTheToolsWhenNoneIsFound()
    {
        using var phones = new StubPhones();
        // Points ANDROID_HOME at a temp folder named no-android-sdk, expected to hold no tools, so
        // the lookup fails; Dispose restores the old value.
        Environment.SetEnvironmentVariable("ANDROID_HOME", Path.Combine(Path.GetTempPath(), "no-android-sdk"));

        var result = await StubPhones.CreateService().DetectAsync(Brand.Unknown, CancellationToken.None);

        Assert.Equal("TOOL_NOT_FOUND", result.ErrorCode);
        Assert.StartsWith("adb.exe was not found.", result.Message);
    }
}
