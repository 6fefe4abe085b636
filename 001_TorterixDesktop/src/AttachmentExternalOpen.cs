/*
 * Copies allowed attachments to a fresh folder under a local cache root so a Windows program can
 * open them, and deletes those copies again. Prepare rejects blocked parts, extensions outside the
 * list and content starting with the executable header. It prunes folders older than a day and
 * enforces a cap of 8 files and 300 MB. It then writes the file into a GUID-named folder
 * restricted to the current user, tags it with an Internet-zone Zone.Identifier stream and makes
 * it read-only. Launch hands the path to the shell. Remove and Cleanup only delete inside
 * GUID-named folders and skip reparse points.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

/// <summary>
/// Document attachments get inert Mark-of-the-Web copies on the local disk
/// for their external viewer. Executables, scripts and macro-style document
/// types are deliberately not eligible for OS execution.
/// </summary>
internal static class AttachmentExternalOpen
{
    private static readonly HashSet<string> allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        ".odt", ".ods", ".odp", ".rtf", ".txt", ".csv", ".log", ".eml",
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".heic", ".tif",
        ".tiff", ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".flac",
        ".wma", ".mp4", ".m4v", ".mov", ".avi", ".webm", ".mkv", ".wmv"
    };
    private static readonly string defaultRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TORTERIX Attachment Previews");
    /// <summary>
    /// Requires both that the part is not blocked and that its extension is in the list.
    /// </summary>
    internal static bool Allowed(MimeEntity part) =>
        !AttachmentPreviewData.Blocked(part) && allowed.Contains(AttachmentPreviewData.Extension(part));

    /// <summary>
    /// A test root is accepted only in QA mode and only when the folder name starts with
    /// "native-qa-"; otherwise the call throws.
    /// </summary>
    private static string Root(string? testRoot)
    {
        if (testRoot == null) return defaultRoot;
        var full = Path.GetFullPath(testRoot);
        if (!Program.IsQa || !Path.GetFileName(full).StartsWith("native-qa-"))
            throw new InvalidOperationException("External preview fixtures require an isolated QA profile.");
        return Path.Combine(full, "external-preview-cache");
    }

    internal static void Cleanup(string? testRoot = null)
    {
        var root = Root(testRoot);
        // A root that is a reparse point is left alone, so links are not followed.
        if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return;
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            try
            {
                var item = new DirectoryInfo(directory);
                // Folders written within the last day, and folders whose name is not a 32-digit
                // GUID, are kept.
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    item.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-1) ||
                    !Guid.TryParseExact(item.Name, "N", out _)) continue;
                foreach (var file in item.EnumerateFiles())
                {
                    if ((file.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        // Prepare marks copies read-only, so the flag is cleared before deleting.
                        file.Attributes &= ~FileAttributes.ReadOnly;
                        file.Delete();
                    }
                }
                // The folder is deleted only when nothing is left in it, for example when no
                // reparse-point file remains.
                if (!item.EnumerateFileSystemInfos().Any())
                    item.Delete();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal static async Task<string> Prepare(MimeEntity part, CancellationToken token,
        string? testRoot = null)
    {
        var root = Root(testRoot);
        if (!OperatingSystem.IsWindows() || !Allowed(part))
            throw new InvalidDataException(Localization.T("This attachment cannot be opened as a program."));
        Cleanup(testRoot);
        var bytes = await Task.Run(() => AttachmentPreviewData.Read(part, token, 100 * 1024 * 1024), token)
            .ConfigureAwait(true);
        // "MZ" starts Windows executables, so such content is refused whatever its extension.
        if (bytes.AsSpan().StartsWith("MZ"u8))
            throw new InvalidDataException(Localization.T("This attachment cannot be opened as a program."));
        Directory.CreateDirectory(root);
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Invalid preview directory.");
        var inventory = Directory.EnumerateDirectories(root)
            .Where(directory => (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
            .SelectMany(Directory.EnumerateFiles).Select(f => new FileInfo(f)).ToList();
        // Counts existing copies before adding: with 8 already present, the open is refused. The
        // size limit includes the new file.
        if (inventory.Count >= 8 || inventory.Sum(f => f.Length) + bytes.Length > 300L * 1024 * 1024)
            throw new IOException("Close external previews before opening more.");
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var user = WindowsIdentity.GetCurrent().User ?? throw new IOException("Windows identity unavailable.");
        var security = new DirectorySecurity();
        // Drops inherited permissions and grants only the current user full control, which is
        // passed on to files created inside.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(folder).SetAccessControl(security);
        var path = Path.Combine(folder, "attachment" + AttachmentPreviewData.Extension(part));
        try
        {
            // The empty file is created first so encryption can apply before content is written.
            // Encryption failures are ignored.
            using (File.Create(path)) { }
            try { File.Encrypt(path); } catch (Exception e) when (
                e is IOException or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException) { }
            await File.WriteAllBytesAsync(path, bytes, token).ConfigureAwait(true);
            // Writes the Zone.Identifier alternate data stream, where ZoneId=3 marks the file as
            // coming from the Internet zone.
            await File.WriteAllTextAsync(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n", token).ConfigureAwait(true);
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            return path;
        }
        catch
        {
            // On any failure, removes the partial file and folder, ignores errors from that
            // cleanup, and rethrows the original exception.
            try { File.Delete(path); Directory.Delete(folder); } catch { }
            throw;
        }
    }

    internal static void Remove(string path, string? testRoot = null)
    {
        var root = Root(testRoot);
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
            // Acts only when the file's folder sits directly in the root (an exact string
            // comparison), has a GUID name and is not a reparse point.
            if (Path.GetDirectoryName(folder) != root || !Guid.TryParseExact(Path.GetFileName(folder), "N", out _) ||
                (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            File.Delete(path);
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Shell execution opens the file with the program Windows associates with its extension.
    /// </summary>
    internal static Process Launch(string path) => Process.Start(new ProcessStartInfo(path)
    { UseShellExecute = true })!;
}
