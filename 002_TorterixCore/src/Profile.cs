namespace Torterix.Core;

/// <summary>The profile folder and safe writes into it.</summary>
public static class Profile
{
    /// <summary>
    /// "--profile &lt;folder&gt;" names the profile; otherwise it is the TORTERIX folder under the
    /// local application data.
    /// </summary>
    public static string Resolve(string[] args)
    {
        var index = Array.IndexOf(args, "--profile");
        if (index >= 0 && index + 1 < args.Length) return Path.GetFullPath(args[index + 1]);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTERIX");
    }

    /// <summary>
    /// Writes a temporary file beside the target, flushes it to disk and then replaces the target,
    /// so a crash leaves either the old file or the new one, never half of either.
    /// </summary>
    public static void AtomicWrite(string path, byte[] content)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
