/*
 * Keeps attachment working files in a profile's folders protected at rest. Write stores an ASCII
 * header followed by LocalMailProtection output, Read unprotects only data that starts with that
 * header, and ProtectLegacy rewrites headerless files in place. RemoveWorkingCopies deletes listed
 * files only inside those folders and only when no reparse point lies on the way.
 */
using System.Security.Cryptography;

namespace Torterix.Core;

public static class AttachmentFiles
{
    static readonly string[] Folders={"draft-files","forwarded-files","legacy-draft-files","recordings","outbox-draft"};
    static readonly byte[] Header=System.Text.Encoding.ASCII.GetBytes("TORTERIX protected attachment v1\n");
    /// <summary>
    /// A file without the header is returned byte for byte, so both headerless and protected files
    /// read back as content.
    /// </summary>
    public static byte[] Read(string file){var raw=File.ReadAllBytes(file);return raw.AsSpan().StartsWith(Header)?LocalMailProtection.Unprotect(raw[Header.Length..]):raw;}
    public static void Write(string file,byte[] content){Profile.AtomicWrite(file,[..Header,..LocalMailProtection.Protect(content)]);}
    /// <summary>
    /// Files that already carry the header are skipped, so a repeated run converts only new
    /// headerless files; reparse points are not followed while recursing.
    /// </summary>
    public static void ProtectLegacy(string profile){foreach(var folder in Folders){var root=Path.Combine(profile,folder);if(!Directory.Exists(root))continue;foreach(var path in new DirectoryInfo(root).EnumerateFiles("*",new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint})){var raw=File.ReadAllBytes(path.FullName);if(!raw.AsSpan().StartsWith(Header))Write(path.FullName,raw);}}}
    public static void RemoveWorkingCopies(string profile,IEnumerable<string> candidates,IEnumerable<string> keep)
    {
        var allowed=keep.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each root ends with a separator so the prefix test cannot match a sibling folder such as
        // recordings-old.
        var roots=Folders.Select(name=>Path.GetFullPath(Path.Combine(profile,name))+Path.DirectorySeparatorChar).ToArray();
        foreach(var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path=Path.GetFullPath(candidate);
            var root=roots.FirstOrDefault(r=>path.StartsWith(r,StringComparison.OrdinalIgnoreCase));
            if(root is null||allowed.Contains(path)||!File.Exists(path))
                continue;
            bool known=true;
            // Walks from the file up to the root folder itself, whose path is root.Length-1 long;
            // for root C:\p\recordings\ and file C:\p\recordings\a\b.wav it checks b.wav, a, then
            // recordings, and a reparse point on any of them cancels the delete.
            for(var current=path;current.Length>=root.Length-1;current=Path.GetDirectoryName(current)!)
            {
                if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                {
                    known=false;
                    break;
                }
                if(current.Length==root.Length-1)
                    break;
            }
            if(known)
                File.Delete(path);
        }
    }
}
