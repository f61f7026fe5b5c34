using GSMMultiTool.Core.Enums;
using GSMMultiTool.Core.Models;

namespace GSMMultiTool.Core.Interfaces;

/// <summary>Finds and runs adb and fastboot.</summary>
public interface IAndroidToolRunner
{
    /// <summary>The full path of the tool, or null when it is not found.</summary>
    string? ResolvePath(AndroidTool tool);

    /// <summary>A message that tells the user where to put the tool.</summary>
    string DescribeSearchLocations(AndroidTool tool);

    Task<ToolExecutionResult> RunAsync(
        AndroidTool tool,
        string arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken);

    /// <summary>As RunAsync, handing each non-blank output line to onOutputLine as it comes.</summary>
    Task<ToolExecutionResult> RunStreamingAsync(
        AndroidTool tool,
        string arguments,
        TimeSpan timeout,
        Action<string>? onOutputLine,
        CancellationToken cancellationToken);
}
