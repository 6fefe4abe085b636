/*
 * Loads a JSON sound catalog from under the base directory and picks one entry by exact id, or a
 * random entry when asked.
 */
using System.Text.Json;

namespace Torterix.Core;

public static class NotificationSounds
{
	public static IReadOnlyList<NotificationSound> Load(string baseDirectory)
	{
		var path = Path.Combine(baseDirectory, "assets/sounds/library/catalog.json");
		return Json.Read<List<NotificationSound>>(File.ReadAllText(path));
	}

	public static NotificationSound? Select(IReadOnlyList<NotificationSound> sounds, string id)
	{
		// With "random", an empty list yields null instead of throwing.
		if (id == "random")
			return sounds.Count == 0 ? null : sounds[Random.Shared.Next(sounds.Count)];

		return sounds.FirstOrDefault(s => s.Id == id);
	}
}
