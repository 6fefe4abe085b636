/*
 * Defines the removal status record that Program serializes to removal-delivery.json, with At in
 * Unix milliseconds.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torterix.Installation;

public sealed record RemovalDeliveryStatus(
    int Schema,
    string Version,
    string Status,
    long At,
    string? Reason = null);
