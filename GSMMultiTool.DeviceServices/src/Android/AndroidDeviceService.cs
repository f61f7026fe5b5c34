/*
 * Finds Android devices attached over adb or fastboot by running those tools through the injected
 * runner and parsing their text output into targets. RequireTargetAsync lists targets from both
 * tools, then either uses the caller-set SelectedSerial or picks the single usable target, and
 * returns a coded failure otherwise. DescribeAsync turns the chosen target into a DeviceInfo in
 * one of three ways: adb targets in sideload state go through the recovery-info reader, other adb
 * targets through getprop, and fastboot targets through getvar all. The parsers are public static
 * methods that work only on the text they are given.
 */
using GSMMultiTool.Core.Enums;
using GSMMultiTool.Core.Interfaces;
using GSMMultiTool.Core.Models;
using GSMMultiTool.Core.Results;

namespace GSMMultiTool.DeviceServices.Android;

public sealed class AndroidDeviceService : IDeviceService, IAndroidDeviceProbe
{
    /// <summary>
    /// Bounds the two quick "devices -l" listings; full property dumps use the longer
    /// PropertyTimeout below.
    /// </summary>
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PropertyTimeout = TimeSpan.FromSeconds(20);
    private readonly IAndroidToolRunner _runner;
    /// <summary>
    /// Reads recovery key/value pairs for a serial. It is used only when an adb target is in
    /// sideload state, where no shell command is run.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyDictionary<string, string>>> _readRecoveryInfo;

    /// <summary>
    /// When non-blank, RequireTargetAsync accepts only the listed device whose serial matches this
    /// exactly (case-sensitive) instead of choosing one automatically.
    /// </summary>
    public string? SelectedSerial { get; set; }

    public AndroidDeviceService(
        IAndroidToolRunner runner,
        Func<string, CancellationToken, Task<IReadOnlyDictionary<string, string>>>? readRecoveryInfo = null)
    {
        _runner = runner;
        // A null reader falls back to MiRecoveryInfoReader.ReadAsync, so the sideload path always
        // has a reader.
        _readRecoveryInfo = readRecoveryInfo ?? MiRecoveryInfoReader.ReadAsync;
    }

    /// <summary>
    /// Goes straight to MiRecoveryInfoReader.RebootAsync and passes mode through unchanged; neither
    /// the runner nor the injected reader is involved.
    /// </summary>
    public Task RebootRecoveryAsync(
        string serial,
        string mode,
        CancellationToken cancellationToken) =>
        MiRecoveryInfoReader.RebootAsync(serial, cancellationToken, mode);

    /// <summary>
    /// Passes a null tool, so a device in either adb or fastboot mode can be chosen. A failed
    /// selection keeps its own error code and falls back to DEVICE_NOT_FOUND only when it has none.
    /// </summary>
    public async Task<OperationResult<DeviceInfo>> DetectAsync(Brand brand, CancellationToken cancellationToken)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var target = await RequireTargetAsync(null, cancellationToken);
        if (!target.Success || target.Data == null)
        {
            return OperationResult<DeviceInfo>.Fail(
                target.Message,
                target.ErrorCode ?? "DEVICE_NOT_FOUND",
                stopwatch.Elapsed);
        }

        // DescribeAsync starts its own stopwatch, so the elapsed time of a successful result
        // excludes the time spent selecting the target.
        return await DescribeAsync(target.Data, cancellationToken);
    }

    public Task<OperationResult<DeviceInfo>> ReadInformationAsync(Brand brand, CancellationToken cancellationToken) =>
        DetectAsync(brand, cancellationToken);

    /// <summary>
    /// Adb targets come before fastboot ones. A tool whose run fails adds nothing, so an empty list
    /// is returned rather than an error. Fastboot is parsed from combined output, adb from standard
    /// output only.
    /// </summary>
    public async Task<IReadOnlyList<AndroidTarget>> ListTargetsAsync(CancellationToken cancellationToken)
    {
        var targets = new List<AndroidTarget>();
        var adb = await _runner.RunAsync(AndroidTool.Adb, "devices -l", ShortTimeout, cancellationToken);
        if (adb.Success)
            targets.AddRange(ParseAdbDevices(adb.StandardOutput));
        var fastboot = await _runner.RunAsync(AndroidTool.Fastboot, "devices -l", ShortTimeout, cancellationToken);
        if (fastboot.Success)
            targets.AddRange(ParseFastbootDevices(fastboot.CombinedOutput));
        return targets;
    }

    public async Task<OperationResult<AndroidTarget>> RequireTargetAsync(AndroidTool? tool, CancellationToken cancellationToken)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // With a specific tool, that tool must resolve. With null, the call fails only if neither
        // adb nor fastboot resolves. For example, a null tool with adb missing but fastboot
        // present carries on; the failure message always describes the adb search locations when
        // the tool is null.
        if (_runner.ResolvePath(tool ?? AndroidTool.Adb) == null &&
            (tool != null || _runner.ResolvePath(AndroidTool.Fastboot) == null))
        {
            return OperationResult<AndroidTarget>.Fail(
                _runner.DescribeSearchLocations(tool ?? AndroidTool.Adb),
                "TOOL_NOT_FOUND",
                stopwatch.Elapsed);
        }

        var targets = await ListTargetsAsync(cancellationToken);
        // The selected-serial checks run in a fixed order: not listed gives DEVICE_NOT_FOUND, not
        // usable gives DEVICE_NOT_READY, and wrong tool gives DEVICE_MODE_MISMATCH.
        if (!string.IsNullOrWhiteSpace(SelectedSerial))
        {
            var selected = targets.FirstOrDefault(target => target.Serial == SelectedSerial);
            if (selected == null)
                return OperationResult<AndroidTarget>.Fail(
                    "Selected device is disconnected. Select a connected device.",
                    "DEVICE_NOT_FOUND",
                    stopwatch.Elapsed);
            if (!selected.IsUsable)
                return OperationResult<AndroidTarget>.Fail(
                    selected.Blocker ?? "Selected device is not ready.",
                    "DEVICE_NOT_READY",
                    stopwatch.Elapsed);
            // A null tool accepts the selected device in either mode.
            if (tool.HasValue && selected.Tool != tool.Value)
                return OperationResult<AndroidTarget>.Fail(
                    $"Selected device {selected.Serial} is in {selected.State} mode, not {tool}.",
                    "DEVICE_MODE_MISMATCH",
                    stopwatch.Elapsed);
            return OperationResult<AndroidTarget>.Ok(
                selected,
                $"{selected.Serial} ({selected.State}).",
                stopwatch.Elapsed);
        }

        // Without a selection, only targets of the requested tool are considered, or every target
        // when the tool is null.
        var relevant = tool == null ? targets : targets.Where(target => target.Tool == tool).ToList();
        var usable = relevant.Where(target => target.IsUsable).ToList();
        if (usable.Count == 1)
        {
            var only = usable[0];
            return OperationResult<AndroidTarget>.Ok(only, $"{only.Serial} ({only.State}).", stopwatch.Elapsed);
        }
        // More than one usable target is refused rather than guessed at. For example, usable adb
        // devices A and B give "2 devices are attached (A, B)".
        if (usable.Count > 1)
        {
            var serials = string.Join(", ", usable.Select(target => target.Serial));
            return OperationResult<AndroidTarget>.Fail(
                $"{usable.Count} devices are attached ({serials}). Disconnect other devices in this mode and retry.",
                "MULTIPLE_DEVICES",
                stopwatch.Elapsed);
        }

        // When nothing is usable, the first considered target that carries a Blocker explains why,
        // and the remaining targets are not reported.
        var blocked = relevant.FirstOrDefault(target => target.Blocker != null);
        if (blocked != null)
            return OperationResult<AndroidTarget>.Fail(
                blocked.Blocker!,
                "DEVICE_NOT_READY",
                stopwatch.Elapsed);

        // Searches every target, not only the relevant ones, to find a usable device in the other
        // tool's mode. With a null tool this step is skipped, because relevant already covered all
        // targets.
        var wrongMode = tool == null ? null : targets.FirstOrDefault(target => target.IsUsable && target.Tool != tool);
        if (wrongMode != null)
        {
            // The hint depends on which tool was asked for: a fastboot request that finds an adb
            // device suggests ADB Read Info or entering Fastboot manually.
            var hint = tool == AndroidTool.Fastboot
                ? "Use ADB Read Info for this connection, or manually enter Fastboot mode before using Fastboot tools."
                : "Use Fastboot Read Info, or reboot to Android with USB debugging enabled for ADB tools.";
            return OperationResult<AndroidTarget>.Fail(
                $"Device {wrongMode.Serial} is connected in {wrongMode.State} mode, not {tool}. {hint}",
                "DEVICE_MODE_MISMATCH",
                stopwatch.Elapsed);
        }

        // The enum name is lowercased for the message, for example "fastboot".
        var expected = tool == null ? "adb or fastboot" : tool.ToString()!.ToLowerInvariant();
        return OperationResult<AndroidTarget>.Fail(
            $"No device detected over {expected}. Check the cable, drivers and that the device is in the expected mode.",
            "DEVICE_NOT_FOUND",
            stopwatch.Elapsed);
    }

    /// <summary>
    /// Any tool other than Fastboot takes the adb path.
    /// </summary>
    public async Task<OperationResult<DeviceInfo>> DescribeAsync(AndroidTarget target, CancellationToken cancellationToken)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        return target.Tool == AndroidTool.Fastboot
            ? await DescribeFastbootAsync(target, stopwatch, cancellationToken)
            : await DescribeAdbAsync(target, stopwatch, cancellationToken);
    }

    private async Task<OperationResult<DeviceInfo>> DescribeAdbAsync(AndroidTarget target, System.Diagnostics.Stopwatch stopwatch, CancellationToken cancellationToken)
    {
        // Sideload mode allows no shell, so data comes from the recovery reader. The keys
        // getcodebase and getversion fill OsVersion and BuildNumber (or "N/A"), and Brand,
        // Platform and SecurityPatch are not set.
        if (target.State == "sideload")
        {
            var recovery = await _readRecoveryInfo(target.Serial, cancellationToken);
            // Copies the reader's result so that adding adb.product does not change the dictionary
            // the reader returned.
            var properties = new Dictionary<string, string>(recovery);
            if (!string.IsNullOrWhiteSpace(target.Product))
                properties["adb.product"] = target.Product!;
            var sideload = new DeviceInfo
            {
                Id = target.Serial,
                Serial = target.Serial,
                Model = Fallback(target.Model, target.Product, "Unknown"),
                BootMode = target.BootMode,
                UsbMode = "ADB sideload",
                OsVersion = Value(recovery, "getcodebase"),
                BuildNumber = Value(recovery, "getversion"),
                Properties = properties,
                State = DeviceConnectionState.Connected
            };
            return OperationResult<DeviceInfo>.Ok(
                sideload,
                $"Connected in ADB sideload: {sideload.Model} [{target.Serial}]. Recovery information read without shell commands.",
                stopwatch.Elapsed);
        }

        // Reads the full property dump from the chosen serial under the 20-second PropertyTimeout.
        var getprop = await _runner.RunAsync(AndroidTool.Adb, $"-s {target.Serial} shell getprop", PropertyTimeout, cancellationToken);
        if (!getprop.Success)
        {
            // The first output line becomes the failure message when there is one, so adb's own
            // error text reaches the caller.
            return OperationResult<DeviceInfo>.Fail(
                string.IsNullOrWhiteSpace(getprop.FirstLine) ? "adb could not read device properties." : getprop.FirstLine,
                "ADB_GETPROP_FAILED",
                stopwatch.Elapsed);
        }

        var props = ParseGetProp(getprop.StandardOutput);
        // Returns the first non-blank value among the keys in the order given, or "" when none has
        // one. Lookups ignore case because ParseGetProp builds a case-insensitive dictionary.
        string Prop(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (props.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return "";
        }

        var brand = Prop("ro.product.brand", "ro.product.manufacturer", "ro.product.system.brand");
        var model = Prop("ro.product.model", "ro.product.system.model", "ro.product.device");
        var platform = Prop("ro.board.platform", "ro.hardware", "ro.soc.model");
        var release = Prop("ro.build.version.release");
        var sdk = Prop("ro.build.version.sdk");
        var buildName = Prop("ro.build.display.id", "ro.build.id");
        var serialNumber = Prop("ro.serialno", "ro.boot.serialno");
        // Release "13" with sdk "33" gives "Android 13 (API 33)", and release "13" without an sdk
        // gives "Android 13". With no release the build name is used, and Fallback turns a blank
        // result into "N/A".
        var osVersion = release == "" ? buildName : string.IsNullOrWhiteSpace(sdk) ? $"Android {release}" : $"Android {release} (API {sdk})";

        var device = new DeviceInfo
        {
            Id = target.Serial,
            Brand = MapBrand(brand),
            Model = Fallback(model, target.Model, "Unknown"),
            Serial = Fallback(serialNumber, target.Serial, "N/A"),
            Platform = Fallback(platform, null, "N/A"),
            OsVersion = Fallback(osVersion, null, "N/A"),
            BootMode = target.BootMode,
            UsbMode = target.State == "sideload" ? "ADB sideload" : $"ADB ({target.State})",
            State = DeviceConnectionState.Connected,
            BuildNumber = Fallback(buildName, Prop("ro.build.fingerprint"), "N/A"),
            SecurityPatch = Fallback(Prop("ro.build.version.security_patch"), null, "N/A"),
            Properties = props
        };
        // Uses the raw brand text as read, not the mapped enum, so "Redmi" stays "Redmi" in the
        // message.
        var headline = string.IsNullOrWhiteSpace(brand) ? device.Model : $"{brand} {device.Model}".Trim();
        return OperationResult<DeviceInfo>.Ok(
            device,
            $"Connected over ADB: {headline} [{device.Serial}].",
            stopwatch.Elapsed,
            new[]
            {
                new OperationLogEntry(DateTimeOffset.Now, "Info", $"adb getprop returned {props.Count} properties.")
            });
    }

    /// <summary>
    /// A missing key yields "N/A"; a key that is present is returned as-is, even when blank.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> values, string key) =>
        values.GetValueOrDefault(key) ?? "N/A";

    /// <summary>
    /// The run's Success flag is not consulted. The result fails only when no variables can be
    /// parsed from the combined output.
    /// </summary>
    private async Task<OperationResult<DeviceInfo>> DescribeFastbootAsync(AndroidTarget target, System.Diagnostics.Stopwatch stopwatch, CancellationToken cancellationToken)
    {
        var getvar = await _runner.RunAsync(AndroidTool.Fastboot, $"-s {target.Serial} getvar all", PropertyTimeout, cancellationToken);
        var vars = ParseFastbootVars(getvar.CombinedOutput);
        if (vars.Count == 0)
        {
            return OperationResult<DeviceInfo>.Fail(
                string.IsNullOrWhiteSpace(getvar.FirstLine) ? "fastboot returned no variables." : getvar.FirstLine,
                "FASTBOOT_GETVAR_FAILED",
                stopwatch.Elapsed);
        }

        string Var(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (vars.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return "";
        }

        var product = Var("product");
        var unlocked = Var("unlocked");
        // Matching is exact and case-sensitive: "yes" or "true" gives Unlocked, "no" or "false"
        // gives Locked, and anything else, including "Yes" or a missing variable, gives Unknown.
        var lockState = unlocked is "yes" or "true" ? "Unlocked" : unlocked is "no" or "false" ? "Locked" : "Unknown";
        var device = new DeviceInfo
        {
            Id = target.Serial,
            Brand = MapBrand(Var("product-brand", "brand", "manufacturer")),
            Model = Fallback(Var("product-model", "product"), target.Model, "Unknown"),
            Serial = Fallback(Var("serialno"), target.Serial, "N/A"),
            Platform = Fallback(Var("hw-revision", "chipset", "cpu-abi"), product, "N/A"),
            OsVersion = Fallback(Var("version-baseband", "version-bootloader", "version"), null, "N/A"),
            BootMode = BootMode.Fastboot,
            UsbMode = $"Fastboot ({lockState.ToLowerInvariant()} bootloader)",
            State = DeviceConnectionState.Connected,
            BuildNumber = Fallback(Var("version-bootloader"), null, "N/A"),
            Properties = vars
        };
        return OperationResult<DeviceInfo>.Ok(
            device,
            $"Connected over Fastboot: {device.Model} [{device.Serial}], bootloader {lockState}.",
            stopwatch.Elapsed,
            new[] { new OperationLogEntry(DateTimeOffset.Now, "Info", $"fastboot getvar all returned {vars.Count} variables.") });
    }

    /// <summary>
    /// A line such as "R58M123 device product:beyond1 model:SM_G973F" becomes Serial R58M123, State
    /// device, Product beyond1 and Model "SM G973F". Header and daemon banner lines are skipped.
    /// </summary>
    public static IReadOnlyList<AndroidTarget> ParseAdbDevices(string output)
    {
        var targets = new List<AndroidTarget>();
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = raw.Trim();
            if (line.Length == 0 ||
                line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("*", StringComparison.Ordinal) ||
                line.StartsWith("adb server", StringComparison.OrdinalIgnoreCase))
                continue;

            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A line with only one token has no state and is dropped.
            if (parts.Length < 2) continue;

            var state = parts[1];
            // Splitting on spaces breaks the state "no permissions" into words, so it is joined
            // back into one state here.
            if (state == "no" && parts.Length > 2 && parts[2].StartsWith("permissions", StringComparison.OrdinalIgnoreCase))
                state = "no permissions";

            targets.Add(new AndroidTarget
            {
                Serial = parts[0],
                Tool = AndroidTool.Adb,
                State = state,
                Product = ExtractTag(parts, "product:"),
                Model = ExtractTag(parts, "model:")?.Replace('_', ' ')
            });
        }
        return targets;
    }

    /// <summary>
    /// A line such as "ABC123 fastboot" becomes a Fastboot target with state "fastboot". Lines
    /// starting with "&lt;" are skipped, and the second column only has to start with "fastboot",
    /// ignoring case.
    /// </summary>
    public static IReadOnlyList<AndroidTarget> ParseFastbootDevices(string output)
    {
        var targets = new List<AndroidTarget>();
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("<", StringComparison.Ordinal)) continue;
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !parts[1].StartsWith("fastboot", StringComparison.OrdinalIgnoreCase)) continue;
            targets.Add(new AndroidTarget
            {
                Serial = parts[0],
                Tool = AndroidTool.Fastboot,
                State = parts[1].ToLowerInvariant()
            });
        }
        return targets;
    }

    /// <summary>
    /// Returns the text after the prefix from the first token that starts with it, ignoring case. A
    /// bare "model:" token gives "", and no matching token gives null.
    /// </summary>
    private static string? ExtractTag(IEnumerable<string> parts, string prefix)
    {
        var value = parts.FirstOrDefault(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return value is null ? null : value[prefix.Length..];
    }

    /// <summary>
    /// Each line has the form "[key]: [value]"; "[ro.build.version.sdk]: [33]" gives key
    /// ro.build.version.sdk with value 33. A key seen again later overwrites the earlier value.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseGetProp(string output)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (!line.StartsWith('[') || !line.Contains("]: [")) continue;
            var split = line.IndexOf("]: [", StringComparison.Ordinal);
            var key = line[1..split];
            // Adding 4 skips the "]: [" separator, placing start at the first character of the
            // value.
            var start = split + 4;
            // Using the last "]" keeps values that contain "]" themselves.
            var end = line.LastIndexOf(']');
            // A line whose value bracket never closes, such as "[a]: [", finds only the
            // separator's "]" here, lies before start, and is skipped.
            if (end < start) continue;
            properties[key] = line[start..end];
        }
        return properties;
    }

    /// <summary>
    /// "(bootloader) unlocked: yes" gives unlocked = yes. Splitting at the first colon means
    /// "partition-size:system: 0x1000" gives key partition-size with value "system: 0x1000".
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseFastbootVars(string output)
    {
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.StartsWith("(bootloader)", StringComparison.OrdinalIgnoreCase))
                line = line["(bootloader)".Length..].Trim();
            else if (line.StartsWith("Finished", StringComparison.OrdinalIgnoreCase) ||
                     line.StartsWith("Total time", StringComparison.OrdinalIgnoreCase))
                continue;

            var colon = line.IndexOf(':');
            // Lines with no colon, or starting with one, have no key and are skipped.
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // The first occurrence wins, unlike ParseGetProp, so later lines with the same key,
            // such as other partition-size entries, are ignored.
            if (key.Length > 0 && !vars.ContainsKey(key))
                vars[key] = value;
        }
        return vars;
    }

    /// <summary>
    /// Returns primary when it is non-blank, otherwise secondary when it is non-blank, otherwise
    /// final; for example, a blank model with a listed model "Pixel 7" gives "Pixel 7".
    /// </summary>
    private static string Fallback(string? primary, string? secondary, string final) =>
        string.IsNullOrWhiteSpace(primary) ? string.IsNullOrWhiteSpace(secondary) ? final : secondary! : primary!;

    /// <summary>
    /// The value is trimmed and lowercased before an exact match, so " Redmi " maps to Xiaomi. A
    /// null or blank value gives Unknown, and any unlisted name gives Other.
    /// </summary>
    private static Brand MapBrand(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "xiaomi" or "redmi" or "poco" or "mi" => Brand.Xiaomi,
        "samsung" => Brand.Samsung,
        "oppo" => Brand.Oppo,
        "vivo" or "iqoo" => Brand.Vivo,
        "realme" => Brand.Realme,
        "oneplus" => Brand.OnePlus,
        "huawei" => Brand.Huawei,
        "honor" => Brand.Honor,
        "moto" or "motorola" or "lenovo/motorola" => Brand.Motorola,
        "nokia" or "hmd global" or "hmd" => Brand.Nokia,
        "google" => Brand.Google,
        "infinix" => Brand.Infinix,
        "tecno" => Brand.Tecno,
        "itel" => Brand.Itel,
        "lenovo" => Brand.Lenovo,
        "asus" => Brand.Asus,
        "lg" or "lge" => Brand.Lg,
        "sony" or "sony ericsson" => Brand.Sony,
        "nubia" or "zte" => Brand.NubiaZte,
        "apple" => Brand.Apple,
        "" => Brand.Unknown,
        _ => Brand.Other
    };
}
