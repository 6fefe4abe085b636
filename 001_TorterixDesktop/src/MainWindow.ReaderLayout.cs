/*
 * Builds and wires the main window's reading-layout pieces: the reading-pane mode switch, a helper
 * that pulls a control out of its parent, the message context menu, the column-visibility and
 * advanced-search dialogs, and the reader pane with its toolbar. These members share the window's
 * `settings` (handed back to `store` after each change), the current `mailQuery` and `search` box,
 * and the `previewTools`/`previewToolbar` pair. Most actions end by calling `ShowWorkspace`,
 * `ConfigureColumns` or `ReloadRows` so that the change shows up on screen.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Writes the new mode into `settings` and hands the settings back to `store` before
    /// `ShowWorkspace` runs, so the rebuild sees the new mode.
    /// </summary>
    private void View(string mode)
    {
        settings.ReadingPane = mode;
        store.Settings = settings;
        ShowWorkspace();
    }

    /// <summary>
    /// An Avalonia control can have only one parent, so it must be detached before it is placed
    /// elsewhere. This clears whichever slot holds it: a panel's children, a decorator's child or a
    /// content control's content. Any other parent, or no parent, leaves it untouched.
    /// </summary>
    private static void Detach(Control control)
    {
        if (control.Parent is Panel panel)
            panel.Children.Remove(control);
        else if (control.Parent is Decorator decorator)
            decorator.Child = null;
        else if (control.Parent is ContentControl content)
            content.Content = null;
    }

    private ContextMenu MessageContext()
    {
        // Wraps an action as a menu item whose click handler ignores the sender and event
        // arguments.
        MenuItem Item(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => action();
            return item;
        }

        // Each call builds a fresh menu with new items. The buddy-icon entry does nothing unless
        // the table's selected item is a `MailRow`.
        return new ContextMenu
        {
            ItemsSource = new object[]
            {
                Item(Localization.T("Open / read"), () => OpenMessageWindow()),
                Item(Localization.T("Reply"), () => Compose(true)),
                Item(Localization.T("Reply all"), () => Compose(true, false, null, true)),
                Item(Localization.T("Forward"), () => Compose(false, true)),
                new Separator(),
                Item(Localization.T("Mark as read"), () => ReadSelected(true)),
                Item(Localization.T("Mark as unread"), () => ReadSelected(false)),
                Item(Localization.T("Flag/unflag"), () => FlagSelected()),
                Item(Localization.T("Move to folder…"), () => PickDestination(false)),
                Item(Localization.T("Copy to folder…"), () => PickDestination(true)),
                Item(Localization.T("Always move mail from this sender…"), () => CreateSenderFolderRule()),
                Item(Localization.T("Archive"), () => SpecialMove("archive")),
                Item(Localization.T("Move to Trash"), () => DeleteSelected()),
                Item(Localization.T("Clean up this sender…"), () => SenderCleanupDialog()),
                Item(Localization.T("Add sender to contacts"), () => AddSender()),
                Item(Localization.T("Choose buddy icon…"), () => { if (table.SelectedItem is MailRow row) ChooseBuddy(CorrespondentAddress(row), CorrespondentName(row)); }),
                Item(Localization.T("Block sender"), () => BlockSender()),
                Item(Localization.T("AI: teach this is spam"), () => TeachAiSpam(true)),
                Item(Localization.T("AI: teach this is ordinary mail"), () => TeachAiSpam(false)),
                Item(Localization.T("AI SPAM: restore & trust sender"), () => RestoreAiSpamSelected()),
                Item(Localization.T("Print…"), () => PrintSelected()),
                Item(Localization.T("Properties…"), () => MessageProperties())
            }
        };
    }

    private async Task ColumnsDialog()
    {
        var dialog = Dialog(Localization.T("Message columns"), 430, 340);
        var panel = new StackPanel { Spacing = 10 };
        foreach (var name in new[] { "Status", "Attachment", "Buddy", "From", "Subject", "Received" })
        {
            // A column starts ticked when its name is absent from `HiddenColumns`.
            var check = new CheckBox { Content = Localization.T(name), IsChecked = !settings.HiddenColumns.Contains(name) };
            check.IsCheckedChanged += (_, _) =>
            {
                // The name is removed first and re-added only if the box is unticked. Repeated
                // toggles therefore never leave the same name listed twice, and ticking a box
                // always makes its column visible.
                settings.HiddenColumns.Remove(name);
                if (check.IsChecked != true) settings.HiddenColumns.Add(name);
                store.Settings = settings;
                ConfigureColumns();
            };
            panel.Children.Add(check);
        }
        panel.Children.Add(Ui.Button(Localization.T("Close"), () => dialog.Close()));
        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }

    private async Task AdvancedSearch()
    {
        var dialog = Dialog(Localization.T("Search downloaded mail"), 530, 500);
        var from = Ui.Input(Localization.T("Sender contains"), mailQuery.Sender ?? "");
        var subject = Ui.Input(Localization.T("Subject contains"), mailQuery.Subject ?? "");
        var words = Ui.Input(Localization.T("Words in subject, sender or body"), search.Text ?? "");
        // The date pickers start empty on each opening, so earlier `Since`/`Until` values are not
        // shown here. An empty picker yields null, which leaves that bound off.
        var since = new DatePicker();
        var until = new DatePicker();
        var all = new CheckBox { Content = Localization.T("Search all downloaded folders"), IsChecked = mailQuery.AllFolders };
        dialog.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.T("Find a little hello"), 23),
            from, subject, words, Ui.Text(Localization.T("Received from / until (optional)"), 13), since, until, all,
            Ui.Button(Localization.T("Search"), () =>
                {
                    // Builds a new query instead of editing the old one and carries only the
                    // current `Folder` over. For example, picking 5 March for both dates gives
                    // `Since` at 00:00 on the 5th and `Until` at the last tick of the 5th, so mail
                    // from the whole day matches.
                    mailQuery = new MailQuery
                    {
                        Folder = mailQuery.Folder,
                        Text = words.Text,
                        Sender = from.Text,
                        Subject = subject.Text,
                        Since = since.SelectedDate?.DateTime.Date,
                        Until = until.SelectedDate?.DateTime.Date.AddDays(1).AddTicks(-1),
                        AllFolders = all.IsChecked == true
                    };
                    // Keeps the toolbar search box in step with the words used in the query.
                    search.Text = words.Text;
                    dialog.Close();
                    ReloadRows();
                }, true),
            Ui.Button(Localization.T("Clear"), () =>
                {
                    search.Text = "";
                    // Clearing resets every filter except the folder and reloads the rows.
                    mailQuery = new MailQuery { Folder = mailQuery.Folder };
                    dialog.Close();
                    ReloadRows();
                })) };
        await dialog.ShowDialog(this);
    }

    private Border ReaderPane()
    {
        var root = new Grid { RowDefinitions = new("Auto,*") };
        var tools = new Grid { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto"), Background = Ui.Pale };
        var left = new WrapPanel { ItemSpacing = 4, LineSpacing = 4, Margin = new Thickness(8, 4), VerticalAlignment = VerticalAlignment.Center };
        AddIconButton(left, "archive", "Archive", () => SpecialMove("archive"));
        AddIconButton(left, "trash", "Delete", () => DeleteSelected());
        AddIconButton(left, "folder", "Move to folder", () => PickDestination(false));
        // If any selected row is unread, all selected rows are marked read; otherwise they are
        // marked unread. With one read row and one unread row, this calls `ReadSelected(true)`.
        AddIconButton(left, "mail", "Mark read / unread", () => ReadSelected(SelectedRows().Any(r => !r.Read)));
        AddIconButton(left, "clean", "Clean up this sender", () => SenderCleanupDialog());
        // The current tool set is saved and then cleared while `previewToolbar` still points at
        // the old panel. It is applied again once `previewToolbar` is the new `left` panel, which
        // moves the tools onto the new toolbar.
        var toolButtons = previewTools;
        SetPreviewMessageTools(null);
        previewToolbar = left;
        SetPreviewMessageTools(toolButtons);
        tools.Children.Add(left);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Top };
        AddIconButton(right, "download", "Save complete message", () => ExportMessage());
        AddIconButton(right, "file", "Message properties", () => MessageProperties());
        Grid.SetColumn(right, 1);
        tools.Children.Add(right);
        tools.SizeChanged += (_, change) =>
        {
            // Below a width of 260, the left buttons span both columns and the right group drops
            // to the second row. This stacks the two groups instead of squeezing them side by
            // side.
            bool narrow = change.NewSize.Width < 260;
            Grid.SetColumnSpan(left, narrow ? 2 : 1);
            Grid.SetRow(right, narrow ? 1 : 0);
        };
        root.Children.Add(Ui.LineBorder(tools, Ui.Pale));
        // Horizontal scrolling is disabled, so the reader is limited to the pane's width and only
        // scrolls vertically.
        var scroller = new ScrollViewer { Content = reader, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);
        return new Border { Child = root, Background = Ui.Canvas };
    }
}
