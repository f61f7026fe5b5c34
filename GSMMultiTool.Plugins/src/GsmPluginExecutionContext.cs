/*
 * Bundles the request for one plugin run: brand, operation name, parameters and an optional
 * progress sink.
 */
using System;
using System.Collections.Generic;
using GSMMultiTool.Core.Enums;

namespace GSMMultiTool.Plugins;

public sealed record GsmPluginExecutionContext
{
    public Brand Brand { get; init; }

    public string OperationName { get; init; } = "";

    /// <summary>
    /// Defaults to empty, not null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();

    public IProgress<int>? Progress { get; init; }
}
