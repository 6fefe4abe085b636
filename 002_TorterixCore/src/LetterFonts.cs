/*
 * Reduces font, colour, link and alignment values to a small accepted set, falling back to
 * defaults when a value does not match.
 */
using System;
using System.Text.RegularExpressions;

namespace Torterix.Core;

public static class LetterFonts
{
    /// <summary>
    /// Allows only letters, digits, spaces, dots, underscores and hyphens, 1–100 characters, so
    /// quotes, semicolons and braces cannot reach the quoted CSS name.
    /// </summary>
    public static string? Clean(string? family) => family != null && Regex.IsMatch(family, "\\A[\\p{L}\\p{N} ._-]{1,100}\\z") ? family : null;
    public static string Native(string? family) => family is "sans" ? "Segoe UI" : family is "serif" ? "Georgia" : family is "mono" ? "Consolas" : Clean(family) ?? "Segoe UI";
    public static string Css(string? family) => family is "sans" ? "Arial,sans-serif" :
        family is "serif" ? "Georgia,serif" : family is "mono" ? "Consolas,monospace" : "'" + (Clean(family) ?? "Arial") + "',Arial,sans-serif";

    public static string? Colour(string? value) => value != null && Regex.IsMatch(value, "\\A#[a-fA-F0-9]{6}\\z") ? value : null;
    public static string? Link(string? value)
    {
        Uri? uri = null;
        // Requires an absolute URI of at most 2048 characters, with the http, https, mailto or tel
        // scheme.
        bool safe = value is { Length: <= 2048 } && Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme is "https" or "http" or "mailto" or "tel";
        // Returns the normalised AbsoluteUri rather than the input text.
        return safe ? uri!.AbsoluteUri : null;
    }

    public static string Align(string? value) => value is "center" or "right" or "justify" ? value : "left";
}
