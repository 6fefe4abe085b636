/*
 * Immutable record pairing account and signature ids with new-message and reply flags.
 */
namespace Torterix.Core;

public sealed record SignatureDefault(string AccountId, string SignatureId, bool NewMessages, bool Replies);
