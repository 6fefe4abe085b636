/*
 * Two lookups gather the Text of every TextBlock in a window's visual tree, joined by newlines in
 * tree order. VisibleText forces a layout pass first, while AllText reads the tree exactly as it
 * stands.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.IO.Pipes;
using System.Text.Json;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;
using System.Collections;
using System.IO.Compression;

namespace Torterix.Desktop;

// Copies moved out of MainWindow.QaFindersAndRecords.cs: VisibleText and AllText (MainWindow.QaLookups.cs holds the built ones). Kept out of the build.
public sealed partial class MainWindow
{
    internal static string VisibleText(Window window)
    {
        // A layout pass applies pending templates, so text inside newly built controls is in the
        // visual tree before it is read.
        window.UpdateLayout();
        // string.Join writes a null Text as an empty line, so blocks without text still add a
        // separator.
        return string.Join('\n', window.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
    }

    internal static string AllText(Window window) =>
        string.Join("\n", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
}
