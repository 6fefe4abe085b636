/*
 * Defines the release record read from signed update metadata, and the status value the updater
 * passes to listeners at each stage of checking and downloading.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torterix.Core;

public sealed record NativeRelease(string Product, string Runtime, string Version, string Name,
    string Url, long Size, string Sha256, string Sha512, string Summary)
{
    public List<string> Changes { get; init; } = [];
    public string Title { get; init; } = "";
}

public sealed record UpdateStatus(string Stage, string Detail, int Percent = 0, string? Version = null, string? File = null);
