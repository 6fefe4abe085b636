namespace Torterix.Core;

/// <summary>
/// Product and SchemaVersion identify the format; Validate accepts only "TORTERIX.StationeryPack"
/// with version 1.
/// </summary>
public sealed record StationeryPack(string Product, int SchemaVersion, string Id, string Name,
    string Publisher, string Version, string Description, List<StationeryTemplate> Designs);
