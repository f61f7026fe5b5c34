using System.Diagnostics;
using System.Net.Sockets;
using GSMMultiTool.DeviceServices.Android;
using Xunit;

// STUB_PHONES, ANDROID_HOME and the server's port 127.0.0.1:5037 are shared by the whole process,
// so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GSMMultiTool.Tests;

/// <summary>
/// Points AndroidToolRunner at the stand-ins of stubs/ through ANDROID_HOME, as the README does,
/// and the stand-ins at a fresh folder of phone files through STUB_PHONES.
/// </summary>
internal sealed class StubPhones : IDisposable
{
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("ANDROID_HOME");
    private readonly string? _previousPhones = Environment.GetEnvironmentVariable("STUB_PHONES");
    private readonly string _folder = Directory.CreateTempSubdirectory("stub-phones-").FullName;
    private Process? _server;

    public StubPhones()
    {
        Environment.SetEnvironmentVariable("ANDROID_HOME", StubsDirectory);
        Environment.SetEnvironmentVariable("STUB_PHONES", _folder);
    }

    public static string StubsDirectory { get; } = FindStubs();

    public static string Adb => Path.Combine(StubsDirectory, "platform-tools", "adb.exe");

    public static AndroidDeviceService CreateService() => new(new AndroidToolRunner());

    /// <summary>Attaches a phone, or replaces the one of that serial and state.</summary>
    public void Add(string serial, string state, params string[] lines) =>
        File.WriteAllLines(Path.Combine(_folder, $"{serial}.{state}"), lines);

    /// <summary>Starts the stand-in ADB server and waits until it takes connections.</summary>
    public async Task StartServerAsync()
    {
        _server = Process.Start(Adb, "nodaemon server");
        for (var attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync("127.0.0.1", 5037);
                // Another server already on the port would answer for other phones.
                Assert.False(_server.HasExited, "The stand-in server could not take 127.0.0.1:5037.");
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }
        throw new TimeoutException("The stand-in server did not start.");
    }

    public void Dispose()
    {
        if (_server is not null)
        {
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit();
            _server.Dispose();
        }
        Environment.SetEnvironmentVariable("ANDROID_HOME", _previousHome);
        Environment.SetEnvironmentVariable("STUB_PHONES", _previousPhones);
        Directory.Delete(_folder, recursive: true);
    }

    private static string FindStubs()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var stubs = Path.Combine(directory.FullName, "stubs");
            if (File.Exists(Path.Combine(directory.FullName, "GSMMultiTool.sln")) && Directory.Exists(stubs))
            {
                return stubs;
            }
        }
        throw new DirectoryNotFoundException("stubs/ was not found above the test's folder.");
    }
}
