namespace Torterix.Core;

/// <summary>
/// Card-only delivery chrome: one accent, one background, one font.
/// </summary>
public sealed record EcardPresentation(string Accent, string Background, string Font);
