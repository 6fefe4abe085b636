/*
 * Builds pieces of the main window's mail UI: the right-click menu for the message list, a dialog
 * that shows or hides message list columns, a search dialog for downloaded mail, and the reader
 * pane with its toolbar. Menu items and toolbar buttons only call other window methods that act on
 * the current selection. The column dialog records hidden column names in settings, hands them to
 * the store and reapplies the columns at once. The search dialog replaces mailQuery and reloads
 * the list.
 */
using System;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using MimeKit;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private ContextMenu MessageContext()
    {
        // Local helper that turns a label and an action into a MenuItem whose Click runs the
        // action.
        MenuItem Item(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => action();
            return item;
        }
        // The buddy icon item does nothing unless the table's selected item is a MailRow.
        return new ContextMenu { ItemsSource = new object[]
        {
            Item(Localization.T("Open / read"), () => OpenMessageWindow()), Item(Localization.T("Reply"), () => Compose(true)), Item(Localization.T("Reply all"), () => Compose(true,false,null,true)),
            Item(Localization.T("Forward"), () => Compose(false,true)), new Separator(),
            Item(Localization.T("Mark read/unread"), ToggleReadSelected), Item(Localization.T("Flag/unflag"), () => FlagSelected()),
            Item(Localization.T("Move to folder…"), () => PickDestination(false)), Item(Localization.T("Copy to folder…"), () => PickDestination(true)),
            Item(Localization.T("Archive"), () => SpecialMove("archive")), Item(Localization.T("Move to Trash"), () => DeleteSelected()),
            Item(Localization.T("Clean up this sender…"), () => SenderCleanupDialog()), Item(Localization.T("Add sender to contacts"), () => AddSender()),
            Item(Localization.T("Choose buddy icon…"), () => { if (table.SelectedItem is MailRow r) ChooseBuddy(CorrespondentAddress(r), CorrespondentName(r)); }),
            Item(Localization.T("Block sender"), () => BlockSender()),
            Item(Localization.T("AI: teach this is spam"), () => TeachAiSpam(true)), Item(Localization.T("AI: teach this is ordinary mail"), () => TeachAiSpam(false)),
            Item(Localization.T("AI SPAM: restore & trust sender"), () => RestoreAiSpamSelected()),
            Item(Localization.T("Print…"), () => PrintSelected()), Item(Localization.T("Properties…"), () => MessageProperties())
        } };
    }
    private async Task ColumnsDialog()
    {
        var dialog = Dialog(Localization.T("Message columns"), 430, 340);
        var panel = new StackPanel { Spacing = 10 };
        // Each name is both the localization key for the label and the key stored in
        // HiddenColumns. A column is shown unless its name is in that collection.
        foreach (var name in new[] { "Status", "Attachment", "Buddy", "From", "Subject", "Received" })
        {
            var check = new CheckBox { Content = Localization.T(name), IsChecked = !settings.HiddenColumns.Contains(name) };
            check.IsCheckedChanged += (_, _) =>
            {
                // The name is removed first and added back only when the box is unchecked, so
                // repeated toggling never adds the same name twice.
                settings.HiddenColumns.Remove(name);
                if (!check.IsChecked.GetValueOrDefault()) settings.HiddenColumns.Add(name);
                // The updated settings go back to the store and the columns are rebuilt on every
                // toggle, so changes show while the dialog is still open.
                store.Settings = settings;
                ConfigureColumns();
            };
            panel.Children.Add(check);
        }
        panel.Children.Add(Ui.Button(Localization.T("Close"), dialog.Close));
        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }
    private async Task AdvancedSearch()
    {
        var dialog = Dialog(Localization.T("Search downloaded mail"), 530, 500);
        var from = Ui.Input(Localization.T("Sender contains"), mailQuery.Sender ?? "");
        var subject = Ui.Input(Localization.T("Subject contains"), mailQuery.Subject ?? "");
        // The word field is filled from the main search box, not from mailQuery.Query. The other
        // fields reuse the current query.
        var words = Ui.Input(Localization.T("Words in subject, sender or body"), search.Text ?? "");
        // Both date pickers start empty, so earlier Since and Until values are not shown again.
        var since = new DatePicker();
        var until = new DatePicker();
        var all = new CheckBox { Content = Localization.T("Search all downloaded folders"), IsChecked = mailQuery.AllFolders };
        // Search builds a new MailQuery from trimmed text and keeps the current FolderId. An empty
        // picker gives a null Since or Until, and picked dates are converted to UTC. Clear resets
        // every filter except FolderId.
        dialog.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.T("Find a little hello"), 23), from, subject, words,
            Ui.Text(Localization.T("Received from / until (optional)"), 13), since, until, all,
            Ui.Button(Localization.T("Search"), () => { mailQuery = new MailQuery { Query = words.Text?.Trim(), Sender = from.Text?.Trim(), Subject = subject.Text?.Trim(),
                FolderId = mailQuery.FolderId, AllFolders = all.IsChecked == true, Since = since.SelectedDate?.UtcDateTime, Until = until.SelectedDate?.UtcDateTime }; LoadMail(); dialog.Close(); }, true),
            Ui.Button(Localization.T("Clear"), () => { mailQuery = new MailQuery { FolderId = mailQuery.FolderId }; LoadMail(); dialog.Close(); }, false)) };
        await dialog.ShowDialog(this);
    }
    private Border ReaderPane()
    {
        // Row one is a fixed 31-pixel toolbar, and row two takes the remaining height for the
        // reader.
        var layout = new Grid { RowDefinitions = new RowDefinitions("31,*") };
        // The star column holds the message actions on the left, and the Auto column holds the
        // export and properties buttons on the right.
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Background = Ui.Pale };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(5, 0) };
        toolbarButton(actions, "archive", "Archive", () => SpecialMove("archive"));
        toolbarButton(actions, "trash", "Delete", () => DeleteSelected());
        toolbarButton(actions, "folder", "Move to folder", () => PickDestination(false));
        toolbarButton(actions, "mail", "Mark read / unread", ToggleReadSelected);
        toolbarButton(actions, "clean", "Clean up this sender", () => SenderCleanupDialog());
        toolbar.Children.Add(actions);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 7, 0) };
        toolbarButton(tools, "download", "Save complete message", () => ExportMessage()); toolbarButton(tools, "file", "Message properties", () => MessageProperties()); Grid.SetColumn(tools,1); toolbar.Children.Add(tools);
        // The shared reader control becomes the scroll viewer's content. Horizontal scrolling is
        // disabled, so content is laid out to the pane's width. Because an Avalonia control can
        // have only one parent, this pane can host the reader only once.
        layout.Children.Add(Ui.LineBorder(toolbar)); var scroll = new ScrollViewer { Content = reader, HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }; Grid.SetRow(scroll,1); layout.Children.Add(scroll);
        return new Border { Child=layout, Background=Ui.Canvas };
    }
}
