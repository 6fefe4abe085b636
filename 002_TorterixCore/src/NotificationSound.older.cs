/*
 * Describes a notification sound by its id, name, category and file.
 */
using System.IO;

namespace Torterix.Core;
public sealed record NotificationSound(string Id, string Name, string Category, string File);
