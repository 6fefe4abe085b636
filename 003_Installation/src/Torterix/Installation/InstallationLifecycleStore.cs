/*
 * Defines the records for installation lifecycle data: a numbered journal of events, and a payload
 * that bundles an id, a secret, a sequence, events and an OS version.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torterix.Installation;

/// <summary>
/// A new journal starts at sequence 0 and may hold no event list at all.
/// </summary>
public sealed record LifecycleJournal(long Sequence = 0, List<LifecycleEvent>? Events = null);

public sealed record LifecyclePayload
{
    public LifecyclePayload(
        string Id,
        string Secret,
        long Sequence,
        LifecycleEvent[] Events,
        string OsVersion)
    {
        this.Id = Id;
        this.Secret = Secret;
        this.Sequence = Sequence;
        this.Events = Events;
        this.OsVersion = OsVersion;
    }

    public string Id { get; init; }
    public string Secret { get; init; }
    public long Sequence { get; init; }
    public LifecycleEvent[] Events { get; init; }
    public string OsVersion { get; init; }
}

public sealed record LifecycleEvent(
    long Sequence,
    string Kind,
    long At,
    string Version);
