using System.Diagnostics;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The built program as its users start it (under Xvfb): a second start on a profile that a running copy holds
// hands its arguments to that copy (NativeActivation) and exits.
public sealed class SecondStartTests : IDisposable
{
    readonly string profile = Path.Combine(Directory.CreateTempSubdirectory("torterix-second-").FullName, "profile");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(profile)!, true);

    Process Start()
    {
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-a", "-s", "-screen 0 1400x900x24", "dotnet", Path.Combine(AppContext.BaseDirectory, "TORTERIX.Native.dll"), "--profile", profile })
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    string Log() => File.Exists(Path.Combine(profile, "diagnostics", "torterix.log"))
        ? DiagnosticLog.ReadText(Path.Combine(profile, "diagnostics", "torterix.log")) : "";

    [Fact]
    public void ASecondStartHandsItsArgumentsToTheRunningCopyAndExits()
    {
        using var first = Start();
        try
        {
            // The first copy holds the profile lock and listens for activations.
            for (var wait = 0; wait < 600 && !first.HasExited && !Log().Contains("activation.listener.start"); wait++) Thread.Sleep(100);
            Assert.Contains("activation.listener.start", Log());
            using var second = Start();
            Assert.True(second.WaitForExit(30_000), "the second start did not exit");
            Assert.Equal(0, second.ExitCode);
            for (var wait = 0; wait < 100 && !Log().Contains("window.reveal"); wait++) Thread.Sleep(100);
            Assert.Contains("window.reveal", Log());
            Assert.False(first.HasExited, "the first copy ended");
        }
        finally
        {
            first.Kill(true);
            first.WaitForExit(10_000);
        }
    }
}
