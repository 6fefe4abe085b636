using System.Diagnostics;
using System.Text.Json;

namespace Torterix.Installation.Tests;

// Runs the built installation helper as its users run it: the program with its arguments.
public class HelperRunTests
{
    static int Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TorterixInstallation.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.WaitForExit(60_000);
        return process.ExitCode;
    }

    static string NewFolder() => Path.Combine(Path.GetTempPath(), "torterix-helper-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void UninstallPublishesAcceptedRemovalStatus()
    {
        var runtime = NewFolder();
        Assert.Equal(0, Run("--uninstall", "--kind", "removal", "--runtime-dir", runtime, "--install-root", "x", "--update", "y"));
        using var status = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(runtime, "removal-delivery.json")));
        Assert.Equal("accepted", status.RootElement.GetProperty("status").GetString());
        Assert.Equal(1, status.RootElement.GetProperty("schema").GetInt32());
        Assert.Empty(Directory.GetFiles(runtime, "*.tmp"));
    }

    [Fact]
    public void ArgumentRulesDecideTheExitCode()
    {
        var runtime = NewFolder();
        // Another kind stops before any status is published.
        Assert.Equal(1, Run("--uninstall", "--kind", "update", "--runtime-dir", runtime));
        Assert.False(Directory.Exists(runtime));
        // The status is still published when --install-root or --update is missing.
        Assert.Equal(1, Run("--uninstall", "--runtime-dir", runtime, "--install-root", "x"));
        Assert.True(File.Exists(Path.Combine(runtime, "removal-delivery.json")));
        Assert.Equal(1, Run("--update", "y"));
        // A flag given last has no value: an empty kind is allowed.
        Assert.Equal(0, Run("--install-root", "x", "--update", "y", "--kind"));
    }
}
