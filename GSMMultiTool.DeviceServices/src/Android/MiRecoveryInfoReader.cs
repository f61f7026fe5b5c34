using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace GSMMultiTool.DeviceServices.Android;

/// <summary>
/// Reads only public, non-destructive properties from Xiaomi recovery.
/// The socket boundary stays inside Device Services; the UI and Orchestration
/// receive ordinary immutable data.
/// </summary>
public static class MiRecoveryInfoReader
{
    private static readonly string[] Commands =
    [
        "getdevice:", "getversion:", "getcodebase:", "getlanguage:",
        "getregion:", "getsn:", "getromzone:", "getbranch:"
    ];

    /// <summary>
    /// Each command gets its own 2-second deadline linked to the caller's token. A timed-out
    /// command or an IOException skips only that command, while a SocketException stops the loop
    /// and returns what was gathered. Caller cancellation propagates. Keys drop the trailing colon
    /// ("getdevice:" becomes "getdevice"), and empty values are not stored.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, string>> ReadAsync(string serial, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string>();
        foreach (var command in Commands)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                var response = await ExecuteAsync(serial, command, deadline.Token);
                var value = Clean(command, response);
                if (value.Length > 0) values[command.TrimEnd(':')] = value;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }
            catch (SocketException)
            {
                break;
            }
        }
        return values;
    }

    /// <summary>
    /// Reads until the server closes the connection or at least 64 KiB has been collected, then
    /// decodes the bytes as UTF-8.
    /// </summary>
    public static async Task<string> ExecuteAsync(string serial, string command, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", 5037, cancellationToken);
        using var stream = client.GetStream();
        await SendAsync(stream, "host:transport:" + serial, cancellationToken);
        await SendAsync(stream, command, cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while (buffer.Length < 64 * 1024)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0) break;
            buffer.Write(chunk, 0, read);
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// The transport is opened before the mode is checked. An empty mode sends "reboot:" and
    /// "recovery" sends "reboot:recovery".
    /// </summary>
    public static async Task RebootAsync(string serial, CancellationToken cancellationToken, string mode = "")
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", 5037, cancellationToken);
        using var stream = client.GetStream();
        await SendAsync(stream, "host:transport:" + serial, cancellationToken);
        if (mode is not ("" or "recovery"))
            throw new ArgumentException("Unsupported reboot mode.", nameof(mode));
        await SendAsync(stream, "reboot:" + mode, cancellationToken);
    }

    /// <summary>
    /// Frames the request as four uppercase hex digits holding the UTF-8 byte count followed by the
    /// bytes; "getdevice:" is 10 bytes, so it is sent as "000A getdevice:" without the space.
    /// Anything other than OKAY throws IOException.
    /// </summary>
    private static async Task SendAsync(NetworkStream stream, string command, CancellationToken cancellationToken)
    {
        var message = Encoding.UTF8.GetBytes(command);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(message.Length.ToString("X4")), cancellationToken);
        await stream.WriteAsync(message, cancellationToken);
        var status = new byte[4];
        await stream.ReadExactlyAsync(status, cancellationToken);
        if (Encoding.ASCII.GetString(status) != "OKAY")
        {
            if (Encoding.ASCII.GetString(status) == "FAIL")
            {
                var sizeBytes = new byte[4];
                await stream.ReadExactlyAsync(sizeBytes, cancellationToken);
                // The FAIL detail is read only when its hex length is 1 to 4096; otherwise the
                // generic unavailable error is thrown.
                if (int.TryParse(Encoding.ASCII.GetString(sizeBytes), System.Globalization.NumberStyles.HexNumber, null, out var size) && size is > 0 and <= 4096)
                {
                    var detail = new byte[size];
                    await stream.ReadExactlyAsync(detail, cancellationToken);
                    var text = Encoding.UTF8.GetString(detail);
                    // Runs of 32 or more hex characters are replaced before the text goes into the
                    // exception message.
                    text = Regex.Replace(text, @"\b[0-9a-fA-F]{32,}\b", "[data hidden]");
                    throw new IOException("Device service rejected the command: " + text);
                }
            }
            throw new IOException("Recovery service unavailable.");
        }
    }

    /// <summary>
    /// Splits on CR, LF and NUL and takes the first line that is not status or error text. An
    /// echoed command prefix is stripped first, matched case-insensitively, so "getversion: V14"
    /// gives "V14". Returns an empty string when no line qualifies.
    /// </summary>
    public static string Clean(string command, string response)
    {
        foreach (var line in response.Split(['\r', '\n', '\0'], StringSplitOptions.RemoveEmptyEntries))
        {
            var value = line.Trim();
            if (value.StartsWith(command, StringComparison.OrdinalIgnoreCase)) value = value[command.Length..].Trim();
            if (value.Length > 0 && !value.StartsWith("OKAY") && !value.StartsWith("FAIL") && !value.StartsWith("error", StringComparison.OrdinalIgnoreCase)) return value;
        }
        return "";
    }
}
