using Avalonia.Controls;

namespace Torterix.Desktop;

// Members the composer (MainWindow.Composer.cs, MainWindow.ComposerToolbar.cs) calls on the letter.
internal sealed partial class LetterCanvas
{
    /// <summary>
    /// A composer control changed the letter outside the editors (receipt, typewriter, a tool):
    /// the same notice as an edit, so the draft is marked for saving.
    /// </summary>
    public void MarkChanged() => Changed?.Invoke();
    /// <summary>
    /// Puts plain text in place of the selection of the editor in use, as a text paste does.
    /// </summary>
    public void PasteText(string text) => (active ?? first).SelectedText = text;
}
