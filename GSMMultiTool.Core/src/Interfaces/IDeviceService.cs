using GSMMultiTool.Core.Enums;
using GSMMultiTool.Core.Models;
using GSMMultiTool.Core.Results;

namespace GSMMultiTool.Core.Interfaces;

/// <summary>Finds the attached phone and reads what it reports.</summary>
public interface IDeviceService
{
    Task<OperationResult<DeviceInfo>> DetectAsync(Brand brand, CancellationToken cancellationToken);

    Task<OperationResult<DeviceInfo>> ReadInformationAsync(Brand brand, CancellationToken cancellationToken);
}
