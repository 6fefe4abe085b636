using Avalonia.Media;

namespace Torterix.Desktop;

// Maps the composer's font choice to a family; the bundled face is loaded from the
// application's own resources, every other name goes through the letter font table.
#pragma warning disable CS8602,CS8603,CS8625
internal static class ComposerFonts
{
    public const string Animax="ANIMAX FONT";
    /// <summary>
    /// Only the exact constant selects the bundled embedded face. Any other value, including
    /// differently cased text, is resolved by the letter font table.
    /// </summary>
    public static FontFamily Family(string value)=>value==Animax
        ? new FontFamily("avares://TORTERIX.Native/Fonts#ANIMAX FONT")
        : new FontFamily(Torterix.Core.LetterFonts.Native(value));
}
#pragma warning restore CS8602,CS8603,CS8625
