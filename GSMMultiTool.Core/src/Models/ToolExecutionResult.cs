namespace GSMMultiTool.Core.Models;

/// <summary>One run of adb or fastboot.</summary>
public sealed class ToolExecutionResult
{
    public string FileName { get; init; } = "";

    public string Arguments { get; init; } = "";

    /// <summary>-1 when the tool was not found, could not start or did not exit.</summary>
    public int ExitCode { get; init; }

    public string StandardOutput { get; init; } = "";

    public string StandardError { get; init; } = "";

    public TimeSpan Duration { get; init; }

    public bool TimedOut { get; init; }

    public bool Success => ExitCode == 0 && !TimedOut;

    /// <summary>fastboot prints much of its output on stderr, so callers parse both streams.</summary>
    public string CombinedOutput => StandardOutput + StandardError;

    /// <summary>
    /// The error output is preferred, since that is where both tools say why they failed; the
    /// result becomes the failure message.
    /// </summary>
    public string FirstLine => FirstNonBlankLine(StandardError) ?? FirstNonBlankLine(StandardOutput) ?? "";

    private static string? FirstNonBlankLine(string text) =>
        text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
}
