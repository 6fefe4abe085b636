/*
 * Distinguishes ordinary keys from space, backspace and return strokes.
 */
namespace Torterix.Core;

public enum TypingStroke
{
    Key = 0,
    Space = 1,
    Backspace = 2,
    Return = 3,
}
