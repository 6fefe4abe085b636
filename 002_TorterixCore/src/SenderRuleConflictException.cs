/*
 * Declares a sealed InvalidOperationException that only passes its message to the base class.
 */
namespace Torterix.Core;

public sealed class SenderRuleConflictException(string message) : InvalidOperationException(message);
