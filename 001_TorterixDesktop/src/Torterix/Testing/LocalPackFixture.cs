/*
 * Loads a local test fixture and refuses anything outside a narrow sandbox. Read requires a
 * --profile flag and a profile folder named native-qa-*, then finds fixture.json through
 * --fixture; that file's folder becomes the root every referenced file must lie under. It reads a
 * public key and a 64-hex-digit credential from files named in the JSON. Both endpoints go through
 * Validate, which accepts only plain http to a loopback IP address on port 1024 or higher.
 */
using System.IO;
using System.Net;
using System.Text.Json;

namespace Torterix.Testing;

internal sealed record LocalPackFixture(
    string Endpoint,
    string AdminEndpoint,
    string PublicKey,
    string AdminToken,
    string CodeFile)
{
    public static LocalPackFixture Read(string[] args, string profile)
    {
        if (!args.Contains("--profile") ||
            !Path.GetFileName(Path.GetFullPath(profile)).StartsWith("native-qa-", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Choose a separate native-qa-* test profile.");
        }
        // The fixture path is the argument right after --fixture, so a trailing --fixture with
        // nothing after it is treated as missing.
        var index = Array.IndexOf(args, "--fixture");
        if (index < 0 || index + 1 >= args.Length)
        {
            throw new InvalidOperationException("Choose a local fixture.");
        }
        var file = Path.GetFullPath(args[index + 1]);
        var root = Path.GetDirectoryName(file)!;
        // Returns the full path only if it lies strictly below root, is not a reparse point and is
        // at most max bytes; the appended separator keeps a sibling such as native-qa-10 from
        // passing for root native-qa-1.
        string Inside(string value, int max)
        {
            var full = Path.GetFullPath(value);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                new FileInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                new FileInfo(full).Length > max)
            {
                throw new InvalidDataException("Invalid fixture file.");
            }
            return full;
        }
        if (Path.GetFileName(file) != "fixture.json" ||
            !Path.GetFileName(root).StartsWith("native-qa-", StringComparison.Ordinal) ||
            new DirectoryInfo(root).Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidOperationException("Use an isolated local fixture.");
        }
        Inside(file, 8 * 1024);
        // keyFile, credentialFile, codeFile, endpoint and adminEndpoint must all be present, or
        // the indexer throws.
        var fixture = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
            ?? throw new InvalidDataException();
        var key = File.ReadAllText(Inside(fixture["keyFile"], 4096));
        if (!key.Contains("BEGIN PUBLIC KEY"))
        {
            throw new InvalidDataException("Invalid fixture key.");
        }
        var credential = File.ReadAllText(Inside(fixture["credentialFile"], 128)).Trim();
        if (credential.Length != 64 || !credential.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Invalid local test credential.");
        }
        var code = Path.GetFullPath(fixture["codeFile"]);
        if (!code.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Invalid code file.");
        }
        return new(
            Validate(fixture["endpoint"]),
            Validate(fixture["adminEndpoint"]),
            key,
            credential,
            code);
    }

    internal static string Validate(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != "http" ||
            !IPAddress.TryParse(uri.Host, out var address) ||
            !IPAddress.IsLoopback(address) ||
            uri.Port < 1024 ||
            uri.UserInfo.Length > 0 ||
            uri.AbsolutePath != "/" ||
            uri.Query.Length > 0 ||
            uri.Fragment.Length > 0)
        {
            throw new InvalidDataException("The workspace can connect only to a local test service.");
        }
        return uri.GetLeftPart(UriPartial.Authority);
    }
}
