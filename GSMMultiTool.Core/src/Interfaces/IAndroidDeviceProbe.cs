using GSMMultiTool.Core.Enums;
using GSMMultiTool.Core.Models;
using GSMMultiTool.Core.Results;

namespace GSMMultiTool.Core.Interfaces;

/// <summary>Lists the attached Android targets and picks the one a tool talks to.</summary>
public interface IAndroidDeviceProbe
{
    /// <summary>When set, every call is pinned to the device with this serial.</summary>
    string? SelectedSerial { get; set; }

    Task<IReadOnlyList<AndroidTarget>> ListTargetsAsync(CancellationToken cancellationToken);

    /// <summary>The one usable target for the tool, or for either tool when it is null.</summary>
    Task<OperationResult<AndroidTarget>> RequireTargetAsync(AndroidTool? tool, CancellationToken cancellationToken);

    Task<OperationResult<DeviceInfo>> DescribeAsync(AndroidTarget target, CancellationToken cancellationToken);

    /// <summary>Reboots a phone in recovery or sideload; mode is "" (system) or "recovery".</summary>
    Task RebootRecoveryAsync(string serial, string mode, CancellationToken cancellationToken);
}
