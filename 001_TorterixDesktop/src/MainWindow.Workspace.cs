/*
 * Builds the main mail workspace: a left rail with the account picker, folder list and footer
 * buttons, and a main area with search, filters, sort, folder actions and the message list beside
 * or above a reading pane. ShowWorkspace can run many times, since the theme toggle and the
 * preview-size slider both call it again. So it detaches the long-lived controls, rebuilds the
 * containers around them, and wires their event handlers only on the first call. Most user actions
 * change mailQuery, page or settings, write settings back to store, and then call ReloadRows.
 * Account and folder selection changes go through the switching flag, which keeps the folder
 * selection handler from reacting to programmatic updates.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Torterix.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    internal void ShowWorkspace()
    {
        RefreshMailboxPlan();
        accountSyncFlyout?.Hide();
        root.Children[0].IsVisible = true;
        root.Children[1].IsVisible = true;
        folders.Classes.Set("night", settings.Theme == "dark");
        table.Classes.Set("night", settings.Theme == "dark");
        root.RowDefinitions[0].Height = new(29);
        root.RowDefinitions[1].Height = new(94);
        // Prefers the saved mailbox id when it is non-empty, and otherwise falls back to the id of
        // the account currently shown in the picker, which may be null.
        var activeId = settings.MailboxAccountId.Length > 0 ? settings.MailboxAccountId : (accountPicker.SelectedItem as MailAccount)?.Id;
        body.Child = null;
        // The same control instances are placed into new containers on every rebuild, so each is
        // detached from the previous layout first and the old body content is dropped.
        Detach(accountLabel); Detach(accountPicker); Detach(folders); Detach(search); Detach(table); Detach(reader); Detach(cardList);
        Detach(allCount); Detach(unreadCount); Detach(avatarName); Detach(moreMail);
        filterButtons.Clear();
        var workspace = new Grid { ColumnDefinitions = new("218,1,*"), Background = Ui.Canvas };
        var rail = new Grid { RowDefinitions = new("72,30,*,68"), Background = Ui.Pale };
        var account = new Grid { ColumnDefinitions = new("42,*,26"), Margin = new(9, 10, 7, 8) };
        account.Children.Add(new Border { Background = Brush.Parse("#DCE9F3"), BorderBrush = Brush.Parse("#BDCFDB"), BorderThickness = new(1), CornerRadius = new(4), Width = 37, Height = 41, Child = avatarName });
        avatarName.HorizontalAlignment = HorizontalAlignment.Center; avatarName.VerticalAlignment = VerticalAlignment.Center;
        var accountText = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new(5, 0, 0, 0) };
        accountLabel.FontSize = 8; accountLabel.LetterSpacing = .6;
        accountText.Children.Add(accountLabel);
        accountText.Children.Add(accountPicker);
        Grid.SetColumn(accountText, 1); account.Children.Add(accountText);
        var add = Ui.Flat("+", () => AddAccount());
        add.FontSize = 18;
        add.Padding = new Thickness(3);
        Grid.SetColumn(add, 2); account.Children.Add(add);
        rail.Children.Add(Ui.LineBorder(account, Ui.Pale));
        // The all-accounts entry is offered only when more than one account is not LocalOnly. For
        // example, two remote accounts plus one local account give four entries, while one remote
        // account plus one local account give just the two accounts.
        var visibleAccounts = accounts.Count(a => !a.LocalOnly) > 1
            ? new[] { allAccountsChoice }.Concat(accounts).ToList()
            : [.. accounts];
        // While switching is true, the folder selection handler returns at once, so filling the
        // picker here does not start folder navigation.
        switching = true;
        try
        {
            accountPicker.ItemsSource = visibleAccounts;
            // Selection falls through four steps: the entry whose Id matches activeId, then the
            // account marked Default, then the first account, and finally null when there are no
            // accounts.
            accountPicker.SelectedItem = visibleAccounts.FirstOrDefault(a => a.Id == activeId) ?? accounts.FirstOrDefault(a => a.Default) ?? accounts.FirstOrDefault();
            var chosen = accountPicker.SelectedItem as MailAccount;
            // The chosen id is written back to settings only when it differs, so an unchanged
            // selection does not rewrite the store.
            if (chosen is not null && settings.MailboxAccountId != chosen.Id)
            {
                settings.MailboxAccountId = chosen.Id;
                store.Settings = settings;
            }
        }
        finally
        {
            switching = false;
        }
        UpdateAvatar();
        RefreshAccountPickerTemplate();
        var folderHeader = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(11, 3, 9, 0) };
        folderHeader.Children.Add(Ui.Text(Localization.T("Folders"), 10, Ui.Muted));
        var newFolder = Ui.Flat("+", () => NewFolder()); newFolder.FontSize = 17; newFolder.MinHeight = 22; newFolder.Padding = new(6, 0); ToolTip.SetTip(newFolder, Localization.T("New mail folder"));
        Grid.SetColumn(newFolder, 1); folderHeader.Children.Add(newFolder); Grid.SetRow(folderHeader, 1); rail.Children.Add(folderHeader);
        // The controls below outlive each rebuild, so their handlers are attached once and guarded
        // by workspaceHandlers. Attaching them again would make each event fire its action once
        // per earlier rebuild.
        if (!workspaceHandlers)
        {
            accountPicker.SelectionChanged += (_, _) => MailboxChanged();
            ConnectMailDeleteKey(table);
            ConnectMailDeleteKey(cardList);
            cardList.SelectionMode = SelectionMode.Multiple;
            // Registered as a tunnelling handler that also receives handled events, so releasing
            // Delete clears deleteKeyHeld even when a child control consumes the key. Losing
            // window focus clears it too, because the key-up may then never arrive.
            AddHandler(KeyUpEvent, (_, e) => { if (e.Key == Key.Delete) deleteKeyHeld = false; }, RoutingStrategies.Tunnel, true);
            Deactivated += (_, _) => deleteKeyHeld = false;
            // Each folder row gets its context menu when its container is prepared, because rows
            // are created by the list and not here.
            folders.ContainerPrepared += (_, e) =>
            {
                if (e.Container is ListBoxItem listItem && listItem.DataContext is MailFolder folder)
                    listItem.ContextMenu = TrashFolderMenu(folder);
            };
            folders.SelectionChanged += (_, _) =>
            {
                if (switching || folders.SelectedItem is not MailFolder f) return;
                // Picking the unified folder does not change selectedFolder. It selects the
                // all-accounts picker entry instead and leaves the rest of the work to the
                // picker's handler.
                if (f.Kind == "unified")
                {
                    accountPicker.SelectedItem = allAccountsChoice;
                    return;
                }
                if (f.Kind == "heading") return;
                // Outbox and local-drafts folders are opened through OpenLocalFolder and do not
                // change selectedFolder, page or the filter.
                if (f.Kind is "outbox" or "local-drafts")
                {
                    OpenLocalFolder(f.Path);
                    return;
                }
                selectedFolder = f.Path;
                UpdateEmptyFolderButton(f);
                // A new folder starts on the first page, with the filter reset to "all" and the
                // query limited to that one folder.
                page = 0;
                mailQuery = mailQuery with { Filter = "all", AllFolders = false };
                UpdateFilterStyles();
                ReloadRows();
            };
            // Each keystroke restarts the timer, so rows reload only once typing pauses. The tick
            // stops the timer first, which makes it fire a single time per pause.
            search.TextChanged += (_, _) => { ResetSelectionIfScopeChanged(); page = 0; searchDelay.Stop(); searchDelay.Start(); };
            searchDelay.Tick += (_, _) => { searchDelay.Stop(); ReloadRows(); };
            // Selection changes made while rows are being refreshed are ignored, so the reader is
            // not reloaded for a transient selection.
            table.SelectionChanged += async (_, _) => { if (!refreshingRows) await ShowSelected(); };
            cardList.SelectionChanged += (_, _) =>
            {
                if (refreshingRows) return;
                // A card click drops any checked multi-selection. It then selects the table row
                // with the same Id, and that table selection is what drives ShowSelected.
                if (checkedMessages.Count > 0) ClearCheckedSelection();
                var selectedItems = cardList.SelectedItem is null ? Array.Empty<object>() : [cardList.SelectedItem];
                if (selectedItems.FirstOrDefault() is MailRow selectedCard) table.SelectedItem = rows.FirstOrDefault(r => r.Id == selectedCard.Id);
            };
            table.PointerPressed += (_, e) =>
            {
                // A right-click selects the row under the pointer before the context menu acts. A
                // checked set that does not contain that row is cleared first, while a row inside
                // the set keeps the set intact.
                if (e.GetCurrentPoint(table).Properties.IsRightButtonPressed
                    && (e.Source as Control)?.FindAncestorOfType<DataGridRow>()?.DataContext is MailRow row)
                {
                    if (checkedMessages.Count > 0 && !checkedMessages.Contains(row.Id)) ClearCheckedSelection();
                    table.SelectedItem = row;
                }
            };
            table.DoubleTapped += (_, _) => OpenMessageWindow();
            cardList.DoubleTapped += (_, _) => OpenMessageWindow();
            // Loading more mail advances the page and reloads. Every other query change in this
            // method resets page to 0.
            moreMail.Click += (_, _) => { page += 1; ReloadRows(); };
            workspaceHandlers = true;
        }
        folders.Classes.Add("folderlist");
        folders.ItemTemplate = new FuncDataTemplate<MailFolder>((f, _) => FolderRow(f), false);
        Grid.SetRow(folders, 2); rail.Children.Add(folders);
        var settingsButton = Ui.Flat(Localization.T("Email accounts…"), () => AccountsDialog());
        settingsButton.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Ui.Icon("settings", 14, Ui.Muted), Ui.Text(Localization.T("Email accounts…"), 10, Ui.Muted) } };
        settingsButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        settingsButton.Margin = new Thickness(4, 0);
        var railFooter = new StackPanel { Spacing = 0, Children = { AccountSyncButton(), settingsButton } };
        var footer = Ui.LineBorder(railFooter, Ui.Pale);
        Grid.SetRow(footer, 3); rail.Children.Add(footer);
        workspace.Children.Add(rail);
        var divider = new Border { Background = Ui.Line }; Grid.SetColumn(divider, 1); workspace.Children.Add(divider);
        var main = new Grid { RowDefinitions = new("37,37,23,*") };
        Grid.SetColumn(main, 2); workspace.Children.Add(main);
        var topbar = new Grid { ColumnDefinitions = new("*,Auto"), Background = Ui.Pale };
        search.MinHeight = 27;
        search.Height = 27;
        search.FontSize = 11;
        search.Padding = new Thickness(30, 4, 9, 4);
        search.Margin = new Thickness(12, 4, 8, 5);
        search.MaxWidth = 350;
        search.HorizontalAlignment = HorizontalAlignment.Left;
        search.Width = 350;
        var searchHost = new Grid();
        searchHost.Children.Add(search);
        var searchIcon = Ui.Icon("search", 13, Ui.Muted);
        searchIcon.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        searchIcon.Margin = new Thickness(23, 0, 0, 0);
        searchIcon.IsHitTestVisible = false;
        searchHost.Children.Add(searchIcon);
        topbar.Children.Add(searchHost);
        var connection = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 10, 0)
        };
        connection.Children.Add(MembershipBadge());
        var status = Ui.Text(settings.Offline ? Localization.T("●  Offline") : Localization.T("●  Online"), 10, Ui.Muted);
        status.VerticalAlignment = VerticalAlignment.Center;
        connection.Children.Add(status);
        // Toggling the theme saves it, reapplies appearance and rebuilds the whole workspace, so
        // the "night" classes set at the top are recomputed.
        var moon = Ui.Flat("", () => { settings.Theme = settings.Theme == "dark" ? "light" : "dark"; store.Settings = settings; ApplyAppearance(); ShowWorkspace(); });
        moon.Content = Ui.Icon("moon", 15, Ui.Muted);
        moon.Padding = new Thickness(5);
        ToolTip.SetTip(moon, Localization.T("Switch light / dark appearance"));
        connection.Children.Add(moon);
        Grid.SetColumn(connection, 1); topbar.Children.Add(connection);
        main.Children.Add(Ui.LineBorder(topbar, Ui.Pale));
        var filterBar = new Grid { ColumnDefinitions = new("*,Auto") };
        var filterStack = new StackPanel { Orientation = Orientation.Horizontal };
        (string Name, string Id)[] filters = [("All", "all"), ("Unread", "unread"), ("Flagged", "flagged"), ("Attachments", "attachments"), ("Images", "images"), ("Videos", "videos"), ("Documents", "documents")];
        // Each filter button is stored in filterButtons under its id. UpdateFilterStyles and the
        // resize handler below look the buttons up there by id.
        foreach (var (name, value) in filters)
        {
            var b = Ui.Flat(Localization.T(name), () => { mailQuery = mailQuery with { Filter = value }; page = 0; UpdateFilterStyles(); ReloadRows(); });
            b.Classes.Add("filter");
            b.Height = 37;
            b.CornerRadius = new CornerRadius(0);
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(Ui.Text(Localization.T(name), 11));
            // Only "all" and "unread" carry count badges, holding the shared allCount and
            // unreadCount controls.
            if (value is "all" or "unread")
                content.Children.Add(new Border { Background = Brush.Parse(value == "all" ? "#FBEAE3" : "#F1F3EE"), CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 1), Child = value == "all" ? allCount : unreadCount });
            b.Content = content;
            filterButtons[value] = b;
            filterStack.Children.Add(b);
        }
        var moreFilters = Ui.Flat(Localization.T("More"), () => { });
        var moreMenu = new ContextMenu();
        // The "More" menu repeats the images, videos and documents filters for narrow windows,
        // where the resize handler hides those three buttons.
        foreach (var (name, value) in filters.Where(filter => filter.Id is "images" or "videos" or "documents"))
        {
            var item = new MenuItem { Header = Localization.T(name) };
            item.Click += (_, _) => { mailQuery = mailQuery with { Filter = value }; page = 0; UpdateFilterStyles(); ReloadRows(); };
            moreMenu.Items.Add(item);
        }
        moreFilters.Click += (_, _) => moreMenu.Open(moreFilters);
        moreFilters.FontSize = 11;
        filterStack.Children.Add(moreFilters);
        filterBar.Children.Add(new ScrollViewer { Content = filterStack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        var sort = new ComboBox
        {
            ItemsSource = new[] { Localization.T("Newest first"), Localization.T("Oldest first"), Localization.T("Sender"), Localization.T("Subject") },
            SelectedIndex = settings.Sort == "oldest" ? 1 : settings.Sort == "sender" ? 2 : settings.Sort == "subject" ? 3 : 0,
            Width = 117,
            FontSize = 11,
            MinHeight = 28,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(2, 3, 8, 3)
        };
        sort.SelectionChanged += (_, _) => { settings.Sort = sort.SelectedIndex == 1 ? "oldest" : sort.SelectedIndex == 2 ? "sender" : sort.SelectedIndex == 3 ? "subject" : "newest"; store.Settings = settings; ReloadRows(); };
        Grid.SetColumn(sort, 1); filterBar.Children.Add(sort);
        var filterHost = Ui.LineBorder(filterBar);
        Grid.SetRow(filterHost, 1);
        main.Children.Add(filterHost);
        UpdateFilterStyles();
        var folderActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0) };
        emptyTrashFolderButton = Ui.Flat(Localization.T("Empty Trash…"), () => EmptySelectedFolder());
        // Sets the empty-folder button from the folder selected when the workspace is rebuilt.
        // Later folder changes update it through the selection handler.
        UpdateEmptyFolderButton(folders.SelectedItem as MailFolder);
        folderActions.Children.Add(emptyTrashFolderButton);
        folderActions.Children.Add(Ui.Text(Localization.T("Preview size"), 9, Ui.Muted));
        var size = new Slider { Minimum = 20, Maximum = 80, Value = settings.PreviewPercent, Width = 72, Height = 20 };
        // The value is saved only when the drag releases pointer capture, not on every tick. The
        // workspace is then rebuilt so the grid proportions pick up the new percentage.
        size.PointerCaptureLost += (_, _) => { settings.PreviewPercent = size.Value; store.Settings = settings; ShowWorkspace(); };
        folderActions.Children.Add(size);
        var columnsButton = Ui.Flat(Localization.T("Columns…"), () => ColumnsDialog());
        columnsButton.FontSize = 10; columnsButton.MinHeight = 20; columnsButton.Padding = new Thickness(8, 0);
        folderActions.Children.Add(columnsButton);
        var controls = Ui.LineBorder(folderActions, Ui.Pale);
        Grid.SetRow(controls, 2);
        main.Children.Add(controls);
        var contentGrid = new Grid();
        // Both surfaces keep a reference to the same content grid.
        inboxSurface = contentGrid;
        mailSurface = new Border { Child = contentGrid };
        Grid.SetRow(mailSurface, 3); main.Children.Add(mailSurface);
        var messages = new Grid { RowDefinitions = new("*,26") };
        table.ItemsSource = rows;
        ConfigureColumns();
        table.SelectionMode = DataGridSelectionMode.Extended;
        table.ContextMenu = MessageContext();
        cardList.ContextMenu = MessageContext();
        cardList.ItemsSource = rows;
        // A null row yields only the text column. Otherwise a receipt badge goes on top when
        // ReceiptKind is positive, and attachment indicators take the third column when
        // HasAttachments is set.
        cardList.ItemTemplate = new FuncDataTemplate<MailRow>((r, _) =>
        {
            var copy = Ui.Column(Ui.Text(r?.Subject ?? "", 14), Ui.Text(r?.SenderName ?? "", 12, Ui.Muted), Ui.Text((UnifiedInboxSelected && r is not null ? MailboxLabel(r.AccountId) + " · " : "") + r?.Received, 10, Ui.Muted));
            copy.Margin = new(5);
            if (r is null) return copy;
            if (r.ReceiptKind > 0) copy.Children.Insert(0, ReceiptBadge(r.ReceiptKind));
            var panel = new Grid { ColumnDefinitions = new("36,*,Auto"), ColumnSpacing = 5 };
            panel.Children.Add(BuddyButton(CorrespondentAddress(r), CorrespondentName(r), 28));
            Grid.SetColumn(copy, 1);
            panel.Children.Add(copy);
            if (r.HasAttachments)
            {
                var indicators = AttachmentIndicators(r);
                Grid.SetColumn(indicators, 2);
                panel.Children.Add(indicators);
            }
            return panel;
        }, false);
        // Only one list is shown, depending on the layout setting. Both lists are bound to the
        // same rows collection, so they stay in step.
        messages.Children.Add(settings.Layout == "modern" ? cardList : table);
        moreMail.FontSize = 11;
        moreMail.MinHeight = 26;
        moreMail.Padding = new Thickness(8, 2);
        Grid.SetRow(moreMail, 1);
        messages.Children.Add(moreMail);
        var detailPane = ReaderPane();
        // The stored percentage is clamped to 20 through 80 before use. For example, 35 becomes
        // 0.35, so the list takes 0.65 of the space and the preview takes 0.35, with 3 pixels
        // between them for the splitter.
        var previewFraction = Math.Clamp(settings.PreviewPercent, 20, 80) / 100;
        // "right" gives side-by-side columns and "hidden" gives no reading pane. Any other value
        // stacks the preview below the list.
        if (settings.ReadingPane == "right")
        {
            contentGrid.ColumnDefinitions = new()
            {
                new ColumnDefinition(new GridLength(1 - previewFraction, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(3)),
                new ColumnDefinition(new GridLength(previewFraction, GridUnitType.Star))
            };
            contentGrid.Children.Add(messages);
            var split = new GridSplitter { Width = 3, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Ui.Line, ResizeDirection = GridResizeDirection.Columns };
            // After a drag, the preview's share is recomputed without the 3-pixel splitter. For
            // example, a 300-pixel preview in a 1003-pixel grid gives 100·300/1000 = 30. Math.Max
            // guards against dividing by zero before layout.
            split.DragCompleted += (_, _) => { settings.PreviewPercent = 100 * contentGrid.ColumnDefinitions[2].ActualWidth / Math.Max(1, contentGrid.Bounds.Width - 3); store.Settings = settings; };
            Grid.SetColumn(split, 1); contentGrid.Children.Add(split);
            Grid.SetColumn(detailPane, 2); contentGrid.Children.Add(detailPane);
        }
        else if (settings.ReadingPane == "hidden")
        {
            contentGrid.Children.Add(messages);
        }
        else
        {
            contentGrid.RowDefinitions = new()
            {
                new RowDefinition(new GridLength(1 - previewFraction, GridUnitType.Star)),
                new RowDefinition(new GridLength(3)),
                new RowDefinition(new GridLength(previewFraction, GridUnitType.Star))
            };
            contentGrid.Children.Add(messages);
            var split = new GridSplitter { Height = 3, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Ui.Line, ResizeDirection = GridResizeDirection.Rows };
            // Same calculation as the column layout, using heights. The result is not clamped
            // here, only when it is read back on the next rebuild.
            split.DragCompleted += (_, _) => { settings.PreviewPercent = 100 * contentGrid.RowDefinitions[2].ActualHeight / Math.Max(1, contentGrid.Bounds.Height - 3); store.Settings = settings; };
            Grid.SetRow(split, 1); contentGrid.Children.Add(split);
            Grid.SetRow(detailPane, 2); contentGrid.Children.Add(detailPane);
        }
        workspace.SizeChanged += (_, _) =>
        {
            // At widths of 1120 and above, the three media filters show as buttons. Below that,
            // they are reached through "More".
            foreach (var key in new[] { "images", "videos", "documents" }) filterButtons[key].IsVisible = workspace.Bounds.Width >= 1120;
            moreFilters.IsVisible = workspace.Bounds.Width < 1120;
            FitMessageColumns(workspace.Bounds.Width);
            status.IsVisible = workspace.Bounds.Width >= 1000;
            moon.IsVisible = workspace.Bounds.Width >= 900;
            // The search box gets the width left after the 218-pixel rail, space reserved for the
            // visible status items, and 30 pixels of margin, clamped to 100 through 350. At 600
            // pixels wide, with status and moon hidden, that gives 600−218−185−30 = 167.
            search.Width = Math.Clamp(workspace.Bounds.Width - 218 - (status.IsVisible ? 285 : moon.IsVisible ? 220 : 185) - 30, 100, 350);
            connection.IsVisible = true;
        };
        // The finished tree replaces the body only after all controls are placed. The folder list
        // is then refreshed into the new layout.
        body.Child = workspace;
        RefreshFolders();
    }
}
