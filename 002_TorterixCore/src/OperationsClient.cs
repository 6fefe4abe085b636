/*
 * Defines immutable records for the operations-service settings, a signed client policy, its
 * decoded version policy and the stored installation identity; the settings load from a JSON file
 * when it exists.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Torterix.Core;

public sealed record OperationsClientOptions(
    string Endpoint = "", string PolicyPublicKeyPem = "", string Channel = "beta", bool TrialRequired = false)
{
    public bool Configured => Endpoint.Length > 0;
    /// <summary>
    /// A missing file yields all defaults, so Configured is false and Channel is "beta".
    /// </summary>
    public static OperationsClientOptions Load(string file) => File.Exists(file)
        ? Json.Read<OperationsClientOptions>(File.ReadAllText(file)) : new();
}
public sealed record SignedClientPolicy(string Payload, string Signature);


public sealed record ClientVersionPolicy(int Schema, string InstallationId, string MinimumVersion,
    long? EnforceAt, int Revision, long IssuedAt, long ExpiresAt, string UpdateUrl,
    string TrialDeviceHash = null, long? TrialStartedAt = null, long? TrialEndsAt = null);
public sealed record InstallationIdentity(string Id, string Secret,
    SignedClientPolicy Policy = null, string LastVersion = "", long LastReport = 0, long HighWater = 0, string LastLanguage = "");
