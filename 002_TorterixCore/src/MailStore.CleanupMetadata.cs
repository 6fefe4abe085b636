/*
 * Bundles a stored mail row with a remote string and a visibility flag.
 */
using Microsoft.Data.Sqlite;
using MimeKit;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torterix.Core;

public sealed partial class MailStore
{
    private sealed record CleanupMetadata(MailRow Row, string Remote, bool Visible);
}
