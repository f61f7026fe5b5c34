namespace GSMMultiTool.Core.Results;

/// <summary>
/// The outcome of one operation: Data on success, an ErrorCode such as DEVICE_NOT_FOUND on
/// failure, and the Message to show either way.
/// </summary>
public sealed class OperationResult<T>
{
    public bool Success { get; init; }

    public T? Data { get; init; }

    public string Message { get; init; } = "";

    /// <summary>Null on success.</summary>
    public string? ErrorCode { get; init; }

    public TimeSpan Duration { get; init; }

    public IReadOnlyList<OperationLogEntry> Logs { get; init; } = Array.Empty<OperationLogEntry>();

    public static OperationResult<T> Ok(
        T data,
        string message,
        TimeSpan duration,
        IReadOnlyList<OperationLogEntry>? logs = null) =>
        new()
        {
            Success = true,
            Data = data,
            Message = message,
            Duration = duration,
            Logs = logs ?? Array.Empty<OperationLogEntry>(),
        };

    public static OperationResult<T> Fail(string message, string errorCode, TimeSpan duration) =>
        new() { Message = message, ErrorCode = errorCode, Duration = duration };
}
