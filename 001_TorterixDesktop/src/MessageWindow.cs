namespace Torterix.Desktop;

/// <summary>
/// A message opened in its own window. HasRepairedReaderLayout tells that the reader is laid out
/// with its command toolbar in a fixed row above the scrolling message.
/// </summary>
internal sealed class MessageWindow : Avalonia.Controls.Window
{
    public bool HasRepairedReaderLayout { get; init; }
}
