using System.Text.Json.Serialization;

namespace Torterix.Installation;

/// <summary>
/// Source-generated JSON metadata for the removal status file and the lifecycle journal.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(RemovalDeliveryStatus))]
[JsonSerializable(typeof(LifecycleJournal))]
public partial class LifecycleJson : JsonSerializerContext;
