/*
 * Rebuilds the whole mail workspace from scratch each time it runs: an account sidebar, a folder
 * list, a search and filter bar, a toolbar, and a list area beside or above the reader pane.
 * Long-lived controls such as the account picker, folder list, search box, mail table, card list
 * and counters are detached from the old tree and placed into newly built grids. Their event
 * handlers are attached only once, behind the workspaceHandlers flag. Controls created here, such
 * as filters, sort, slider and splitters, get fresh handlers on each rebuild. Folder, filter,
 * search and paging changes update mailQuery and page and then call ReloadRows, while theme and
 * preview-size changes persist settings and call ShowWorkspace again.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using MimeKit;
using System.Net.Http;
using System.Diagnostics;
using Window = Avalonia.Controls.Window;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs again after the theme toggle and after a preview-slider release, so every step must
    /// tolerate controls that still sit in the previous workspace.
    /// </summary>
    internal void ShowWorkspace()
    {
        accountSyncFlyout?.Hide();
        ((Visual)((Panel)root).Children[0]).IsVisible=true;((Visual)((Panel)root).Children[1]).IsVisible=true;
        // The "night" class is set only when Theme is exactly "dark"; any other value removes it,
        // so a rebuild after toggling refreshes both controls.
        folders.Classes.Set("night",settings.Theme=="dark");table.Classes.Set("night",settings.Theme=="dark");
        root.RowDefinitions[0].Height=new(29);root.RowDefinitions[1].Height=new(94);
        // Prefers the persisted mailbox id; when that is empty it falls back to the picker's
        // current selection, which may be null.
        var activeId=settings.MailboxAccountId.Length>0?settings.MailboxAccountId:(accountPicker.SelectedItem as MailAccount)?.Id;
        // The old workspace is released before its children are reused below.
        body.Child=null;
        // A control can have only one parent, so each reused control is detached before it is
        // added to the new grids; skipping this would make the later Children.Add calls fail.
        foreach(var child in new Control[]{accountLabel,accountPicker,folders,search,table,reader,cardList,allCount,unreadCount,avatarName,moreMail})Detach(child);
        // The filter loop below refills this dictionary keyed by filter kind, and the SizeChanged
        // handler reads it, so stale buttons from the previous build must not remain.
        filterButtons.Clear();
        // Column widths are a 218-px sidebar, a 1-px divider and the rest for mail; the 218 is
        // subtracted again in the search-width formula near the end.
        var workspace=new Grid{ColumnDefinitions=new("218,1,*"),Background=Ui.Canvas};
        // Sidebar rows are the account header (72), the folder heading (30), the folder list
        // (fills) and the footer (68).
        var side=new Grid{RowDefinitions=new("72,30,*,68"),Background=Ui.Pale};

        // Account switch: keep the Modern avatar and account list, but make the selector address
        // the same Inbox object as the rest of the client. “All Accounts” becomes a synthetic,
        // unified mailbox so the app no longer carries a separate hidden default account.
        var account=new Grid{ColumnDefinitions=new("42,*,26"),Margin=new(9,10,7,8)};
        // avatarName becomes the border's Child, which is possible only because it was detached
        // above.
        account.Children.Add(new Border{Width=37,Height=41,Background=Brush.Parse("#DCE9F3"),BorderBrush=Brush.Parse("#BDCFDB"),BorderThickness=new(1),CornerRadius=new(4),Child=avatarName});
        avatarName.HorizontalAlignment=HorizontalAlignment.Center;avatarName.VerticalAlignment=VerticalAlignment.Center;
        var identity=new StackPanel{Spacing=1,VerticalAlignment=VerticalAlignment.Center,Margin=new(5,0,0,0)};
        accountLabel.FontSize=8;accountLabel.LetterSpacing=0.6;identity.Children.Add(accountLabel);identity.Children.Add(accountPicker);Grid.SetColumn(identity,1);account.Children.Add(identity);
        var add=Ui.Flat("+",AddAccount);add.FontSize=18;add.Padding=new(3);Grid.SetColumn(add,2);account.Children.Add(add);
        side.Children.Add(Ui.LineBorder(account,Ui.Pale));
        // The synthetic all-accounts entry is prepended only when more than one account is not
        // LocalOnly. For example, two remote accounts plus one local account give four entries,
        // while one remote plus one local give just those two.
        var accounts=this.accounts.Count(a=>!a.LocalOnly)>1
            ? new[]{allAccountsChoice}.Concat(this.accounts).ToList()
            : this.accounts.ToList();
        // The switching flag makes the folder SelectionChanged handler return early while the
        // picker's items and selection are replaced; finally clears it even if a step throws.
        switching=true;
        try
        {
            accountPicker.ItemsSource=accounts;
            // The fallback chain is the entry whose Id matches (possibly the all-accounts choice),
            // then the account marked Default, then the first account, and null when there are no
            // accounts.
            accountPicker.SelectedItem=accounts.FirstOrDefault(a=>a.Id==activeId)??
                this.accounts.FirstOrDefault(a=>a.Default)??this.accounts.FirstOrDefault();
            var current=accountPicker.SelectedItem as MailAccount;
            // The chosen Id is written back only when it differs, so the next rebuild starts from
            // the same mailbox.
            if(current!=null&&settings.MailboxAccountId!=current.Id){settings.MailboxAccountId=current.Id;store.Settings=settings;}
        }
        finally{switching=false;}
        UpdateAvatar();RefreshAccountPickerTemplate();

        // Folders use a clear list header and a permanent add action, not Modern's compact folder tools.
        var header=new Grid{ColumnDefinitions=new("*,Auto"),Margin=new(11,3,9,0)};
        header.Children.Add(Ui.Text(Localization.T("Folders"),10,Ui.Muted));
        var foldersNew=Ui.Flat("+",NewFolder);foldersNew.FontSize=17;foldersNew.MinHeight=22;foldersNew.Padding=new(6,0);ToolTip.SetTip(foldersNew,Localization.T("New mail folder"));Grid.SetColumn(foldersNew,1);header.Children.Add(foldersNew);
        Grid.SetRow(header,1);side.Children.Add(header);

        // Attach normal account, search, folder and mail-list events once.
        if(!workspaceHandlers)
        {
            accountPicker.SelectionChanged+=(_,_)=>MailboxChanged();
            ConnectMailDeleteKey(table);
            ConnectMailDeleteKey(cardList);
            cardList.SelectionMode=SelectionMode.Multiple;
            // Tunnel routing with handledEventsToo set to true clears deleteKeyHeld even when a
            // child handles the key-up; Deactivated covers a release that happens while the window
            // is inactive.
            AddHandler(InputElement.KeyUpEvent,(_,e)=>{if(e.Key==Key.Delete)deleteKeyHeld=false;},RoutingStrategies.Tunnel,true);
            Deactivated+=(_,_)=>deleteKeyHeld=false;
            folders.ContainerPrepared+=(_,e)=>
            {
                // Runs whenever the list prepares a container, so a recycled container gets the
                // menu for the folder it now shows.
                if(e.Container is ListBoxItem{DataContext:MailFolder folder}container)
                {
                    // Keep user-deletion in the same Folder column, like Thunderbird Daily's Trash menu.
                    container.ContextMenu=TrashFolderMenu(folder);
                }
            };
            folders.SelectionChanged+=(_,_)=>
            {
                // The checks run in order: a "unified" entry switches the picker to the
                // all-accounts choice, a "heading" does nothing, "outbox" and "local-drafts" open
                // a local folder, and any other folder resets page and the filter to "all", limits
                // the query to this folder and reloads.
                if(switching||folders.SelectedItem is not MailFolder f)return;
                if(f.Kind=="unified"){accountPicker.SelectedItem=allAccountsChoice;return;}
                if(f.Kind=="heading")return;
                if(f.Kind is "outbox" or "local-drafts"){OpenLocalFolder(f.Path);return;}
                selectedFolder=f.Path;UpdateEmptyFolderButton(f);page=0;mailQuery=mailQuery with{Filter="all",AllFolders=false};UpdateFilterStyles();ReloadRows();
            };
            // Each keystroke restarts searchDelay, and Tick stops it again, so ReloadRows runs
            // once after typing pauses for one timer interval.
            search.TextChanged+=(_,_)=>{page=0;searchDelay.Stop();searchDelay.Start();};
            searchDelay.Tick+=(_,_)=>{searchDelay.Stop();ReloadRows();};
            // Selection churn caused by a row reload is ignored while refreshingRows is set; other
            // changes load the selected message.
            table.SelectionChanged+=async(_,_)=>{if(!refreshingRows)await ShowSelected();};
            // The card list selects the matching row of the table.
            cardList.SelectionChanged+=(_,_)=>{var row=cardList.SelectedItem as MailRow;if(row!=null)table.SelectedItem=rows.FirstOrDefault(r=>r.Id==row.Id);};
            // Delegate right-clicks from data cells to the owning row, so the context menu is never
            // trapped in a visual child that does not contain a selected MailRow.
            table.PointerPressed+=(_,e)=>
            {
                // A right-click anywhere inside a data cell selects that cell's row first, so the
                // context menu acts on the row under the pointer.
                if(e.GetCurrentPoint(table).Properties.IsRightButtonPressed&&e.Source is Control control&&control.FindAncestorOfType<DataGridRow>()?.DataContext is MailRow row)
                    table.SelectedItem=row;
            };
            table.DoubleTapped+=(_,_)=>OpenMessageWindow();
            cardList.DoubleTapped+=(_,_)=>OpenMessageWindow();
            // Only this button advances page; folder, filter, search and sort paths reset it to 0
            // or simply reload.
            moreMail.Click+=(_,_)=>{page++;ReloadRows();};
            workspaceHandlers=true;
        }

        folders.Classes.Add("folderlist");
        folders.ItemTemplate=new FuncDataTemplate<MailFolder>((f,_)=>FolderRow(f));
        Grid.SetRow(folders,2);side.Children.Add(folders);

        var settingsButton=Ui.Flat(Localization.T("Email accounts…"),AccountsDialog);
        var settingsCue=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        settingsCue.Children.Add(Ui.Icon("settings",14,Ui.Muted));
        settingsCue.Children.Add(Ui.Text(Localization.T("Email accounts…"),10,Ui.Muted));
        settingsButton.Content=settingsCue;
        settingsButton.HorizontalContentAlignment=HorizontalAlignment.Left;
        settingsButton.Margin=new(4,0);
        var footer=new StackPanel{Spacing=0};
        footer.Children.Add(AccountSyncButton());
        footer.Children.Add(settingsButton);
        var footerStrip=Ui.LineBorder(footer,Ui.Pale);
        Grid.SetRow(footerStrip,3);side.Children.Add(footerStrip);
        workspace.Children.Add(side);
        var divider=new Border{Background=Ui.Line};Grid.SetColumn(divider,1);workspace.Children.Add(divider);

        // The mail workspace has four rows: search bar, list action bar, toolbar and the
        // split-view mail area.
        var work=new Grid{RowDefinitions=new("37,37,23,*")};Grid.SetColumn(work,2);workspace.Children.Add(work);
        var search2=new Grid{ColumnDefinitions=new("*,Auto"),Background=Ui.Pale};
        // The 30-px left padding leaves room for the magnifier overlaid at a 23-px margin below.
        search.MinHeight=27;search.Height=27;search.FontSize=11;search.Padding=new(30,4,9,4);
        // Modern keeps the mailbox find box prominent but restrained; do not let it expand across
        // the whole toolbar and hide the list actions or presence/theme controls.
        search.Margin=new(12,4,8,5);search.MaxWidth=350;search.HorizontalAlignment=HorizontalAlignment.Left;search.Width=350;
        // Keep search as a persistent Modern field with a leading magnifier. Do not rely solely on
        // the watermark, whose placement varies between Avalonia themes.
        var searchWrap=new Grid();
        searchWrap.Children.Add(search);
        var searchIcon=Ui.Icon("search",13,Ui.Muted);
        searchIcon.HorizontalAlignment=HorizontalAlignment.Left;
        searchIcon.Margin=new(23,0,0,0);
        // The icon ignores hit testing so clicks on it reach the text box underneath.
        searchIcon.IsHitTestVisible=false;
        searchWrap.Children.Add(searchIcon);
        search2.Children.Add(searchWrap);
        var presenceArea=new StackPanel{Orientation=Orientation.Horizontal,Spacing=9,VerticalAlignment=VerticalAlignment.Center,Margin=new(5,0,10,0)};
        presenceArea.Children.Add(MembershipBadge());
        // Reflects settings.Offline only at build time; a change shows after the next rebuild.
        var sync = Ui.Text(settings.Offline ? Localization.T("●  Offline") : Localization.T("●  Online"), 10, Ui.Muted);
        sync.VerticalAlignment = VerticalAlignment.Center;
        presenceArea.Children.Add(sync);
        // Any theme other than "dark" becomes "dark". The handler then saves the setting, applies
        // appearance and rebuilds so the night classes above follow the new theme.
        var theme=Ui.Flat("",()=>{settings.Theme=settings.Theme=="dark"?"light":"dark";store.Settings=settings;ApplyAppearance();ShowWorkspace();});
        theme.Content=Ui.Icon("moon",15,Ui.Muted);theme.Padding=new(5);ToolTip.SetTip(theme,Localization.T("Switch light / dark appearance"));presenceArea.Children.Add(theme);
        Grid.SetColumn(presenceArea,1);search2.Children.Add(presenceArea);
        work.Children.Add(Ui.LineBorder(search2,Ui.Pale));
        // Thunderbird's mail-list action bar: shared filters / sort.
        var listActions=new Grid{ColumnDefinitions=new("*,Auto")};
        var filterStrip=new StackPanel{Orientation=Orientation.Horizontal};
        (string Name,string Kind)[] filters={("All","all"),("Unread","unread"),("Flagged","flagged"),
            ("Attachments","attachments"),("Images","images"),("Videos","videos"),("Documents","documents")};
        foreach(var (name,value) in filters)
        {
            // Each lambda captures its own value, because the foreach variable is fresh on each
            // iteration.
            var button=Ui.Flat(Localization.T(name),()=>{mailQuery=mailQuery with{Filter=value};page=0;UpdateFilterStyles();ReloadRows();});
            button.Classes.Add("filter");button.Height=37;button.CornerRadius=new(0);
            var buttonContent=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6,VerticalAlignment=VerticalAlignment.Center};
            buttonContent.Children.Add(Ui.Text(Localization.T(name),11));
            // Only "all" and "unread" get count badges, holding the reused allCount and
            // unreadCount controls.
            if(value=="all"||value=="unread")buttonContent.Children.Add(new Border{Background=Brush.Parse(value=="all"?"#FBEAE3":"#F1F3EE"),CornerRadius=new(3),Padding=new(4,1),Child=value=="all"?allCount:unreadCount});
            button.Content=buttonContent;
            filterButtons[value]=button;
            filterStrip.Children.Add(button);
        }
        // The empty action does nothing on its own; the menu opens through the Click handler added
        // below.
        var moreFilters=Ui.Flat(Localization.T("More"),()=>{});
        var moreMenu=new ContextMenu();
        foreach(var(name,value)in new[]{("Images","images"),("Videos","videos"),("Documents","documents")})
        {
            var item=new MenuItem{Header=Localization.T(name)};
            item.Click+=(_,_)=>{mailQuery=mailQuery with{Filter=value};page=0;UpdateFilterStyles();ReloadRows();};
            moreMenu.Items.Add(item);
        }
        moreFilters.Click+=(_,_)=>moreMenu.Open(moreFilters);
        moreFilters.FontSize=11;filterStrip.Children.Add(moreFilters);
        listActions.Children.Add(new ScrollViewer{Content=filterStrip,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled});
        // Maps "oldest" to 1, "sender" to 2 and "subject" to 3; any other stored value shows index
        // 0, Newest first.
        var sort=new ComboBox{ItemsSource=new[]{Localization.T("Newest first"),Localization.T("Oldest first"),Localization.T("Sender"),Localization.T("Subject")},SelectedIndex=settings.Sort=="oldest"?1:settings.Sort=="sender"?2:settings.Sort=="subject"?3:0,Width=117,FontSize=11,MinHeight=28,Background=Brushes.Transparent,BorderThickness=new(0),Margin=new(2,3,8,3)};
        // Attached after SelectedIndex is set in the initializer, so the initial selection does
        // not save or reload. Index 0, or -1 with no selection, stores "newest".
        sort.SelectionChanged+=(_,_)=>{settings.Sort=sort.SelectedIndex==1?"oldest":sort.SelectedIndex==2?"sender":sort.SelectedIndex==3?"subject":"newest";store.Settings=settings;ReloadRows();};
        Grid.SetColumn(sort,1);listActions.Children.Add(sort);
        var sortStrip=Ui.LineBorder(listActions,null);Grid.SetRow(sortStrip,1);work.Children.Add(sortStrip);
        // Runs after filterButtons is filled so the current filter can be highlighted.
        UpdateFilterStyles();

        // Toolbar: the Empty Trash button follows the selected folder; the slider persists the
        // Reader / List proportion.
        var toolbarActions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,0,8,0)};
        emptyTrashFolderButton=Ui.Flat(Localization.T("Empty Trash…"),EmptySelectedFolder);
        // Starts from the folder currently selected; the folder handler updates it on later
        // selections.
        UpdateEmptyFolderButton(folders.SelectedItem as MailFolder);
        toolbarActions.Children.Add(emptyTrashFolderButton);
        toolbarActions.Children.Add(Ui.Text(Localization.T("Preview size"),9,Ui.Muted));
        // Its 20–80 range matches the clamp applied when the split proportions are computed.
        var size=new Slider{Minimum=20,Maximum=80,Value=settings.PreviewPercent,Width=72,Height=20};
        // Saves and rebuilds only when the pointer releases the thumb, not on each value change;
        // the rebuild replaces this slider.
        size.PointerCaptureLost+=(_,_)=>{settings.PreviewPercent=size.Value;store.Settings=settings;ShowWorkspace();};
        toolbarActions.Children.Add(size);
        var columnsCommand=Ui.Flat(Localization.T("Columns…"),ColumnsDialog);
        columnsCommand.FontSize=10;columnsCommand.MinHeight=20;columnsCommand.Padding=new(8,0);
        toolbarActions.Children.Add(columnsCommand);
        var toolbarStrip=Ui.LineBorder(toolbarActions,Ui.Pale);Grid.SetRow(toolbarStrip,2);work.Children.Add(toolbarStrip);

        var contentGrid=new Grid();
        // These fields are repointed at the newly built grid and border on every rebuild.
        inboxSurface=contentGrid;mailSurface=new Border{Child=contentGrid};Grid.SetRow(mailSurface,3);work.Children.Add(mailSurface);

        // The list fills row 0 and the 26-px row holds the load-more button.
        var rightMail=new Grid{RowDefinitions=new("*,26")};
        table.ItemsSource=rows;
        ConfigureColumns();
        table.SelectionMode=DataGridSelectionMode.Extended;
        table.ContextMenu=MessageContext();
        cardList.ContextMenu=MessageContext();
        // Table and card list share the same rows collection, but only one of them is placed in
        // the layout.
        cardList.ItemsSource=rows;
        cardList.ItemTemplate=new FuncDataTemplate<MailRow>((r,_)=>
        {
            // When the unified inbox is selected, the third line is prefixed with the row's
            // mailbox label; a null row yields only this text block.
            var text=Ui.Column(Ui.Text(r?.Subject??"",14),Ui.Text(r?.SenderName??"",12,Ui.Muted),Ui.Text((UnifiedInboxSelected&&r!=null?MailboxLabel(r.AccountId)+" · ":"")+r?.Received,10,Ui.Muted));text.Margin=new(5);
            if(r==null)return text;
            // The 36-px column fits the 28-px correspondent button plus spacing.
            Grid cardRow=new(){ColumnDefinitions=new("36,*,Auto"),ColumnSpacing=5};cardRow.Children.Add(BuddyButton(CorrespondentAddress(r),CorrespondentName(r),28));
            Grid.SetColumn(text,1);cardRow.Children.Add(text);
            if(r.HasAttachments){var attachmentMark=AttachmentIndicators(r);Grid.SetColumn(attachmentMark,2);cardRow.Children.Add(attachmentMark);}
            return cardRow;
        });
        // Modern's list fills its full split view; no extra framed mail card is introduced here.
        rightMail.Children.Add(settings.Layout=="modern"?cardList:table);
        moreMail.FontSize=11;moreMail.MinHeight=26;moreMail.Padding=new(8,2);Grid.SetRow(moreMail,1);rightMail.Children.Add(moreMail);
        var readerPane=ReaderPane();
        // Example: PreviewPercent 35 gives 0.35, so the list gets 0.65* and the reader 0.35*; a
        // stored 95 is clamped to 0.8.
        double readerPortion=Math.Clamp(settings.PreviewPercent,20,80)/100;
        // "right" splits into columns, "hidden" shows only the list and never adds the reader
        // pane, and any other value stacks the reader below.
        if(settings.ReadingPane=="right")
        {
            contentGrid.ColumnDefinitions=new(){new(new GridLength(1-readerPortion,GridUnitType.Star)),new(new GridLength(3)),new(new GridLength(readerPortion,GridUnitType.Star))};
            contentGrid.Children.Add(rightMail);
            var rightSplitter=new GridSplitter{Width=3,HorizontalAlignment=HorizontalAlignment.Stretch,Background=Ui.Line,ResizeDirection=GridResizeDirection.Columns};
            // The percentage is the reader column's share of the width minus the 3-px splitter,
            // with Math.Max guarding a zero width. For example, width 1003 and reader 300 give 30;
            // no clamp is applied until the next build.
            rightSplitter.DragCompleted+=(_,_)=>{settings.PreviewPercent=100*contentGrid.ColumnDefinitions[2].ActualWidth/Math.Max(1,contentGrid.Bounds.Width-3);store.Settings=settings;};
            Grid.SetColumn(rightSplitter,1);contentGrid.Children.Add(rightSplitter);Grid.SetColumn(readerPane,2);contentGrid.Children.Add(readerPane);
        }else if(settings.ReadingPane=="hidden")contentGrid.Children.Add(rightMail);
        else
        {
            contentGrid.RowDefinitions=new(){new(new GridLength(1-readerPortion,GridUnitType.Star)),new(new GridLength(3)),new(new GridLength(readerPortion,GridUnitType.Star))};
            contentGrid.Children.Add(rightMail);
            var bottomSplitter=new GridSplitter{Height=3,HorizontalAlignment=HorizontalAlignment.Stretch,Background=Ui.Line,ResizeDirection=GridResizeDirection.Rows};
            // Same computation as the column case, using row heights: height 603 and reader 240
            // give 40.
            bottomSplitter.DragCompleted+=(_,_)=>{settings.PreviewPercent=100*contentGrid.RowDefinitions[2].ActualHeight/Math.Max(1,contentGrid.Bounds.Height-3);store.Settings=settings;};
            Grid.SetRow(bottomSplitter,1);contentGrid.Children.Add(bottomSplitter);Grid.SetRow(readerPane,2);contentGrid.Children.Add(readerPane);
        }
        // A new handler is attached to each new workspace, with breakpoints at 1120, 1000 and 900
        // px.
        workspace.SizeChanged+=(_,_)=>{
            // Reduce chrome before space gives out: hide the extra filters, the presence text and
            // the theme button, and narrow the search box.
            foreach(var f in new[]{"images","videos","documents"})filterButtons[f].IsVisible=workspace.Bounds.Width>=1120;
            moreFilters.IsVisible=workspace.Bounds.Width<1120;
            FitMessageColumns(workspace.Bounds.Width);
            sync.IsVisible=workspace.Bounds.Width>=1000;theme.IsVisible=workspace.Bounds.Width>=900;
            // The reserve is 285 px when the presence text shows, 220 when only the theme button
            // shows, and 185 otherwise. For example, width 600 gives 600-218-185-30 = 167, and
            // width 500 gives 67, which is clamped up to 100.
            search.Width=Math.Clamp(workspace.Bounds.Width-218-(sync.IsVisible?285:theme.IsVisible?220:185)-30,100,350);
            presenceArea.IsVisible=true;
        };
        // The new workspace is attached last; folders are refreshed only after the tree and the
        // folder template exist.
        body.Child=workspace;RefreshFolders();
    }
}
