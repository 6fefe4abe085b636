using System.Diagnostics;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The start modes that return an exit code without opening a window, run as the installer runs them:
// the built program with its arguments.
public sealed class StartModeTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("torterix-start-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static int Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TORTERIX.Native.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(90_000), "the program did not return");
        return process.ExitCode;
    }

    [Fact]
    public void ABuiltStationeryPackIsOneTheProgramInstalls()
    {
        File.WriteAllText(Path.Combine(folder, "letter.html"), "<div style=\"color:#123456\"><p>{{message}}</p></div>");
        var definition = Path.Combine(folder, "pack.json");
        File.WriteAllText(definition, """
            {"id":"acme","name":"Acme letters","publisher":"Acme Ltd","version":"1.0.0","description":"Company letters",
             "designs":[{"id":"letter","name":"Letter","htmlFile":"letter.html"}]}
            """);
        var output = Path.Combine(folder, "acme.torterixstationery");
        Assert.Equal(0, Run("--build-stationery-pack", definition, output));
        var installed = Assert.Single(StationeryPacks.Merge([], StationeryPacks.ReadDelivery(output).Pack, false));
        Assert.Equal("pack-acme-letter", installed.Id);
        // A definition without designs is refused and writes nothing.
        File.WriteAllText(definition, """{"id":"acme","name":"Acme","publisher":"Acme","version":"1.0.0","designs":[]}""");
        Assert.NotEqual(0, Run("--build-stationery-pack", definition, Path.Combine(folder, "empty.torterixstationery")));
        Assert.False(File.Exists(Path.Combine(folder, "empty.torterixstationery")));
    }

    [Fact]
    public void RegistrationAndTrialAreRefusedWithoutASignedPolicy()
    {
        // The licence stand-in signs no policy, so both installer modes report failure (2).
        var profile = Path.Combine(folder, "profile");
        Assert.Equal(2, Run("--register-installation", "--profile", profile));
        Assert.Equal(2, Run("--activate-trial", "--profile", profile));
        Assert.False(File.Exists(Path.Combine(profile, "native-profile.lock")));
    }

    [Fact]
    public void UninstallPreparationSucceedsWhenNoCopyHoldsTheProfile()
    {
        var profile = Directory.CreateDirectory(Path.Combine(folder, "profile")).FullName;
        Assert.Equal(0, Run("--prepare-uninstall", "--profile", profile));
        // A lock held by another process that never answers the close request fails the preparation.
        using var held = new FileStream(Path.Combine(profile, "native-profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Assert.Equal(2, Run("--prepare-uninstall", "--profile", profile));
    }
}
