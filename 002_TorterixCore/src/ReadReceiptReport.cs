/*
 * Holds a read receipt's disposition, original message id and final recipient.
 */
namespace Torterix.Core;
public sealed record ReadReceiptReport(string Disposition, string OriginalMessageId, string FinalRecipient);
