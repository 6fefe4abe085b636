namespace Torterix.Core;

/// <summary>One message in the local outbox: its complete MIME and where its delivery stands.</summary>
public sealed record Outgoing(string Id, string AccountId, byte[] Mime, string Status, string Detail);

/// <summary>An outbox entry without its MIME, for listing and recovery.</summary>
public sealed record DeliveryRecord(string Id, string AccountId, string Status, string Detail);
