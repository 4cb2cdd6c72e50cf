using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace CodeComply.Tests;

/// <summary>EngineLauncher against the engine stand-in (stubs/engine), with nothing on port 8123.</summary>
public class EngineLauncherTests : RevitSession, IDisposable
{
    private readonly Process? _startedBefore = StartedEngine();

    private static Process? StartedEngine() => (Process?)typeof(EngineLauncher)
        .GetField("_engine", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    /// <summary>Installs the stand-in where EngineLauncher looks, as the README does.</summary>
    private static void InstallEngine()
    {
        var repo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repo.FullName, "stubs", "engine"))) repo = repo.Parent!;
        Directory.CreateDirectory(Path.Combine(EngineLauncher.EngineDir, "python"));
        // This uses ln -s and /usr/bin/python3, so the test needs a Unix system with Python at
        // that path.
        Link("/usr/bin/python3", Path.Combine(EngineLauncher.EngineDir, "python", "python.exe"));
        Link(Path.Combine(repo.FullName, "stubs", "engine", "pipeline"), Path.Combine(EngineLauncher.EngineDir, "pipeline"));
    }

    private static void Link(string target, string link) =>
        Process.Start(new ProcessStartInfo("ln", $"-s \"{target}\" \"{link}\"") { UseShellExecute = false })!.WaitForExit();

    /// <summary>Ends the engine that the test started.</summary>
    void IDisposable.Dispose()
    {
        var engine = StartedEngine();
        // An engine that was already running before the test is left alone.
        if (engine != _startedBefore && engine is { HasExited: false })
        {
            engine.Kill();
            engine.WaitForExit();
        }
        Dispose();
    }

    [Fact]
    public async Task EnsureRunningStartsTheInstalledLocalEngine()
    {
        InstallEngine();
        Assert.True(await EngineLauncher.EnsureRunning());
    }

    [Fact]
    public async Task EnsureRunningNeverStartsARemoteServer()
    {
        InstallEngine();
        File.WriteAllText(ConfigFile("server.txt"), "http://[::1]:8124");
        // The server is set to a remote address, so the call must return false within 5 seconds.
        // The next line checks that no process was started.
        Assert.False(await EngineLauncher.EnsureRunning(TimeSpan.FromSeconds(5)));
        Assert.Same(_startedBefore, StartedEngine());
    }

    [Fact]
    public async Task EnsureRunningFailsWithoutAnInstalledEngine() =>
        Assert.False(await EngineLauncher.EnsureRunning(TimeSpan.FromSeconds(5)));
}
