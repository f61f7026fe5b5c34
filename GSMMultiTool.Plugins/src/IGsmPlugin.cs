/*
 * Defines the contract for a brand-specific plugin: identity metadata, listed operations, and
 * asynchronous initialize, execute, cancel and shutdown steps, each cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GSMMultiTool.Core.Enums;
using GSMMultiTool.Core.Results;

namespace GSMMultiTool.Plugins;

public interface IGsmPlugin
{
    string Id { get; }

    string Name { get; }

    string Version { get; }

    Brand Brand { get; }

    string Description { get; }

    IReadOnlyList<string> SupportedOperations { get; }

    Task InitializeAsync(GsmPluginContext context, CancellationToken cancellationToken);

    bool CanExecute(string operationName);

    /// <summary>
    /// Inputs arrive in the execution context, and the output is an OperationResult carrying a
    /// string.
    /// </summary>
    Task<OperationResult<string>> ExecuteAsync(
        GsmPluginExecutionContext context,
        CancellationToken cancellationToken);

    Task CancelAsync(CancellationToken cancellationToken);

    Task ShutdownAsync(CancellationToken cancellationToken);
}
