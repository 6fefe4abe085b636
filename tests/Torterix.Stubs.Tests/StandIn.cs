namespace Torterix.Stubs.Tests;

/// <summary>Where the running stand-in keeps its state, and the program's own endpoint files.</summary>
static class StandIn
{
    public static string State => Environment.GetEnvironmentVariable("TORTERIX_STUBS_DIR") ?? "/var/lib/torterix-stubs";
    public static string FixtureKey => File.ReadAllText(Path.Combine(State, "fixture-key")).Trim();
    /// <summary>The last sign-in code the stand-in e-mailed to an address.</summary>
    public static string Code(string address) => File.ReadAllText(Path.Combine(State, "codes", address.ToLowerInvariant())).Trim();

    static string Root
    {
        get
        {
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
                if (File.Exists(Path.Combine(folder.FullName, "Torterix.slnx"))) return folder.FullName;
            throw new DirectoryNotFoundException("Torterix.slnx");
        }
    }

    /// <summary>A file of the project, by its path from the repository's root.</summary>
    public static string RepositoryFile(string path) => Path.Combine(Root, path);

    /// <summary>An endpoint file the desktop program embeds or ships (operations-client.json, after-dark-client.json, oauth-clients.json, update-public-key.pem).</summary>
    public static string DesktopFile(string name) => Directory.EnumerateFiles(Path.Combine(Root, "001_TorterixDesktop"), name, SearchOption.AllDirectories)
        .First(p => !p.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}") && !p.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"));

    public static string NewProfile()
    {
        var profile = Path.Combine(Path.GetTempPath(), "torterix-stubs-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        return profile;
    }
}
