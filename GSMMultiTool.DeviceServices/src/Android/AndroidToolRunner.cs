/*
 * Finds adb.exe or fastboot.exe and runs it as a child process, returning its captured output,
 * exit code, duration and timeout flag. The first lookup for each tool probes a fixed list of
 * directories in order, and the result is cached per tool, including a not-found result. RunAsync
 * and RunStreamingAsync share one execution path. That path starts the process, collects both
 * streams through events, and waits for exit until the timeout or the caller's token fires. On
 * cancellation it kills the process tree, then gives the readers a short drain period before
 * building the result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using GSMMultiTool.Core.Enums;
using GSMMultiTool.Core.Interfaces;
using GSMMultiTool.Core.Models;

namespace GSMMultiTool.DeviceServices.Android;

/// <summary>
/// Runs ADB / Fastboot by resolving the binary under the application's own
/// tools directory first, then falling back to the Android SDK locations and PATH.
/// </summary>
public sealed class AndroidToolRunner : IAndroidToolRunner
{
    private readonly string _rootDirectory;
    /// <summary>
    /// Caches one lookup result per tool for the life of the instance; a null entry means a tool
    /// added to disk later is not seen by this instance.
    /// </summary>
    private readonly ConcurrentDictionary<AndroidTool, string?> _resolved = new();

    public AndroidToolRunner(string? rootDirectory = null)
    {
        // Without an explicit root, bundled tools are searched relative to the application's base
        // directory.
        _rootDirectory = rootDirectory ?? AppContext.BaseDirectory;
    }

    /// <summary>
    /// Every value other than Adb maps to fastboot.exe.
    /// </summary>
    private static string ExecutableName(AndroidTool tool) => tool switch
    {
        AndroidTool.Adb => "adb.exe",
        _ => "fastboot.exe",
    };

    public string? ResolvePath(AndroidTool tool)
    {
        // ConcurrentDictionary.GetOrAdd may run Locate more than once under concurrent first
        // calls, but only one result is stored and returned to all callers.
        return _resolved.GetOrAdd(tool, Locate);
    }

    private string? Locate(AndroidTool tool)
    {
        var name = ExecutableName(tool);

        // The enumeration is lazy, so the first existing file wins and later sources such as PATH
        // are never read once a bundled copy is found.
        foreach (var directory in SearchDirectories())
        {
            var candidate = Path.Combine(directory, name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private IEnumerable<string> SearchDirectories()
    {
        // Bundled with the application first.
        yield return Path.Combine(_rootDirectory, "tools", "platform-tools");
        yield return Path.Combine(_rootDirectory, "tools");
        yield return Path.Combine(_rootDirectory, "platform-tools");
        yield return _rootDirectory;

        // ANDROID_HOME is probed before ANDROID_SDK_ROOT when both are set.
        foreach (var variable in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(root))
            {
                yield return Path.Combine(root, "platform-tools");
            }
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            yield return Path.Combine(localAppData, "Android", "Sdk", "platform-tools");
        }

        // A missing PATH yields no entries; blank entries are dropped and surrounding quotes are
        // removed, so "C:\x y" becomes C:\x y.
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var entry in path.Split(
             Path.PathSeparator,
             StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            yield return entry.Trim('"');
        }
    }

    /// <summary>
    /// Returned as StandardError when resolution fails; it names only the bundled location even
    /// though more places are searched.
    /// </summary>
    public string DescribeSearchLocations(AndroidTool tool)
    {
        return $"{ExecutableName(tool)} was not found. Place Android platform-tools in " +
               $"'{Path.Combine(_rootDirectory, "tools", "platform-tools")}', set ANDROID_HOME, or add it to PATH.";
    }

    public Task<ToolExecutionResult> RunAsync(
        AndroidTool tool,
        string arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
        => ExecuteAsync(tool, arguments, timeout, onOutputLine: null, cancellationToken);

    public Task<ToolExecutionResult> RunStreamingAsync(
        AndroidTool tool,
        string arguments,
        TimeSpan timeout,
        Action<string>? onOutputLine,
        CancellationToken cancellationToken)
        => ExecuteAsync(tool, arguments, timeout, onOutputLine, cancellationToken);

    private async Task<ToolExecutionResult> ExecuteAsync(
        AndroidTool tool,
        string arguments,
        TimeSpan timeout,
        Action<string>? onOutputLine,
        CancellationToken cancellationToken)
    {
        // Started before resolution, so Duration also covers the lookup and the not-found case.
        var stopwatch = Stopwatch.StartNew();
        var executable = ResolvePath(tool);

        if (executable is null)
        {
            return new ToolExecutionResult
            {
                FileName = ExecutableName(tool),
                Arguments = arguments,
                ExitCode = -1,
                StandardError = DescribeSearchLocations(tool),
                Duration = stopwatch.Elapsed,
            };
        }

        // The working directory is the tool's own folder, falling back to the root directory.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? _rootDirectory,
            },
            EnableRaisingEvents = true,
        };

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // A null line marks the end of a stream and is ignored. The lock is needed because stdout
        // and stderr events can arrive on different threads. Every line is kept in the buffers,
        // but the streaming callback gets only non-blank lines, trimmed.
        void Capture(StringBuilder target, string? line)
        {
            if (line is null)
            {
                return;
            }

            lock (target)
            {
                target.AppendLine(line);
            }

            if (onOutputLine is not null && !string.IsNullOrWhiteSpace(line))
            {
                onOutputLine(line.Trim());
            }
        }

        process.OutputDataReceived += (_, e) => Capture(stdout, e.Data);
        process.ErrorDataReceived += (_, e) => Capture(stderr, e.Data);

        // The linked token fires on either the timeout or the caller's cancellation; timeoutSource
        // is kept separately so the two causes can be told apart.
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeoutSource.Token);

        // Asynchronous continuations keep the code after the await from running inline on the
        // process event thread.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult();

        try
        {
            process.Start();
        }
        catch (Exception exception)
        {
            // A start failure reports -1 with the exception message instead of throwing.
            return new ToolExecutionResult
            {
                FileName = executable,
                Arguments = arguments,
                ExitCode = -1,
                StandardError = $"Could not start {ExecutableName(tool)}: {exception.Message}",
                Duration = stopwatch.Elapsed,
            };
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The Exited event can fire before or while this continuation is
        // being attached, so check the flag directly as well.
        if (process.HasExited)
        {
            exited.TrySetResult();
        }

        var timedOut = false;

        try
        {
            await exited.Task.WaitAsync(linkedSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Only the timeout sets TimedOut; caller cancellation also kills the process but is
            // rethrown later.
            timedOut = timeoutSource.IsCancellationRequested;
            TryKill(process);
        }

        // Let the event handlers drain everything already written so stdout is complete when the
        // exit code is read. Only WaitForExitAsync, not WaitForExit(500), waits for the streams'
        // end; the bound stays because a child that outlives the tool can hold the pipes open.
        using var drained = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        try
        {
            await process.WaitForExitAsync(drained.Token);
        }
        catch (OperationCanceledException)
        {
        }

        // These calls may throw InvalidOperationException if reading is not active, so that
        // exception is ignored.
        try
        {
            process.CancelOutputRead();
            process.CancelErrorRead();
        }
        catch (InvalidOperationException)
        {
        }

        string stdoutText;
        lock (stdout)
        {
            stdoutText = stdout.ToString();
        }

        string stderrText;
        lock (stderr)
        {
            stderrText = stderr.ToString();
        }

        // -1 stays when the process has not exited, for example after a failed kill.
        var exitCode = -1;
        try
        {
            exitCode = process.HasExited ? process.ExitCode : -1;
        }
        catch (InvalidOperationException)
        {
        }

        // A generated message is used only when the tool wrote nothing to stderr; a 2.5 s timeout
        // gives "timed out after 2.5s" and 30 s gives "30s".
        if (timedOut && string.IsNullOrWhiteSpace(stderrText))
        {
            stderrText = $"{ExecutableName(tool)} timed out after {timeout.TotalSeconds:0.#}s.";
        }

        // Throws only after the process has been killed and drained, so a cancelled run leaves no
        // child behind and returns no partial result.
        cancellationToken.ThrowIfCancellationRequested();

        return new ToolExecutionResult
        {
            FileName = executable,
            Arguments = arguments,
            ExitCode = exitCode,
            StandardOutput = stdoutText,
            StandardError = stderrText,
            Duration = stopwatch.Elapsed,
            TimedOut = timedOut,
        };
    }

    /// <summary>
    /// Kills the whole process tree and waits up to 3 seconds for it to go.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(3000);
            }
        }
        catch (Exception)
        {
            // Already gone, or access was denied. Nothing left to clean up.
        }
    }
}
