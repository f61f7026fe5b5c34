/*
 * One timestamped, levelled message in an OperationResult's log list.
 */
namespace GSMMultiTool.Core.Results;

public sealed record OperationLogEntry(DateTimeOffset Timestamp, string Level, string Message);
