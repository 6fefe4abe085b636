/*
 * Reads a JSON list of sounds from a catalog file under the given base directory, and picks one
 * entry by exact identifier or at random.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torterix.Core;

public sealed record NotificationSound(string Id, string Name, string Category, string File);

public static class NotificationSounds
{
    public static IReadOnlyList<NotificationSound> Load(string baseDirectory)
    {
        var metadataPath = Path.Combine(baseDirectory, "assets/sounds/library/catalog.json");
        return Json.Read<List<NotificationSound>>(File.ReadAllText(metadataPath));
    }

    public static NotificationSound? Select(IReadOnlyList<NotificationSound> sounds, string id)
    {
        // Any id other than "random" is an exact, case-sensitive match, and no match gives null.
        if (id != "random") return sounds.FirstOrDefault(s => s.Id == id);
        return sounds.Count == 0 ? null : sounds[System.Random.Shared.Next(sounds.Count)];
    }
}
