/*
 * Host settings and optional log callbacks passed to a plugin's initialization.
 */
using System;

namespace GSMMultiTool.Plugins;

public sealed record GsmPluginContext
{
    public string ApplicationVersion { get; init; } = "1.0.0";

    public string PluginDirectory { get; init; } = "";

    /// <summary>
    /// Both log callbacks are nullable.
    /// </summary>
    public Action<string>? LogInformation { get; init; }

    public Action<string>? LogWarning { get; init; }
}
