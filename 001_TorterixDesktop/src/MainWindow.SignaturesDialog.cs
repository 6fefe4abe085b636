/*
 * Builds the modal signature editor: it lays out the controls in code, hands each of them to a
 * SignatureEditor instance, and subscribes that instance's handlers to their events. The window is
 * a three-row grid with a header, a two-column editing area (signature list on the left, fields on
 * the right in a scroll viewer) and a footer of action buttons. After the layout is built, the
 * signature store is refreshed and the first saved signature is selected. The method awaits the
 * modal dialog, so it returns only after the window closes. The optional insert callback adds a
 * "Save & insert" button, and accountId is passed to the editor.
 */
using Avalonia;
using MimeKit.Utils;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using AngleSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async Task SignaturesDialog(Window? owner = null, string? accountId = null, Action<EmailSignature>? insert = null)
    {
        // Migration runs before anything here reads settings.Signatures, and the settings object
        // is then assigned to the store.
        Signatures.Migrate(settings); store.Settings=settings;
        // The size is set to 1060 by 820, and the minimums of 820 by 600 stop the two-column
        // editor from being squeezed.
        var dialog=Dialog(Localization.T("Your signatures"),1060,820,false); dialog.MinWidth=820; dialog.MinHeight=600; FitCreativeWindow(dialog,1060,820);
        // The dialog is forced to the light theme whatever the app theme is, and the ink and muted
        // brushes are reused for all header and caption text and are also given to the editor.
        dialog.RequestedThemeVariant=ThemeVariant.Light; var ink=Brush.Parse("#294D3E"); var muted=Brush.Parse("#748472");
        // The editor's state and handlers live in SignatureEditor.
        var editor=new SignatureEditor{owner=this,accountId=accountId,insert=insert,dialog=dialog,ink=ink,muted=muted,palette=new[]{"#294D3E","#536675","#D4573C","#3E7050","#137CB8","#7F4C91"}};
        var root=new Grid{RowDefinitions=new RowDefinitions("86,*,58")}; root.Background=Brushes.White;
        var top=new Grid{ColumnDefinitions=new ColumnDefinitions("58,*"),Margin=new Thickness(24,18)}; top.Children.Add(new Border{Child=Ui.Icon("edit",26,ink),Width=46,Height=46,CornerRadius=new CornerRadius(13),Background=Brush.Parse("#FBE9DF")});
        var headerText=Ui.Column(Ui.Text(Localization.T("A sign-off that feels like you."),24,ink),Ui.Text(Localization.T("Your words, your colours, your little finishing touch."),12,muted)); headerText.Spacing=3; Grid.SetColumn(headerText,1); top.Children.Add(headerText); root.Children.Add(top);
        editor.list=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent};
        var leftPanel=new Grid{RowDefinitions=new RowDefinitions("*,Auto"),Margin=new Thickness(0,0,16,0)}; leftPanel.Children.Add(editor.list);
        // SelectedIndex 0 starts in rich text mode, which is why the plain text box below starts
        // hidden while the rich editor is shown.
        editor.name=Ui.Input(Localization.T("Signature name"),""); editor.mode=new ComboBox{Name="SignatureFormat",ItemsSource=new[]{Localization.T("Rich text"),Localization.T("HTML source"),Localization.T("Written text")},SelectedIndex=0,Width=160,HorizontalAlignment=HorizontalAlignment.Left};
        // The plain text box grows from 210 to 280 px, and a vertical scroll bar appears only once
        // the text overflows that height.
        editor.text=Ui.Input(Localization.T("Write your signature here…"),"",false); editor.text.AcceptsReturn=true; editor.text.TextWrapping=TextWrapping.Wrap; editor.text.MinHeight=210; editor.text.MaxHeight=280; editor.text.IsVisible=false; editor.text.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // ClipToBounds keeps the rich editor's content inside the border's rounded 7 px corners.
        editor.rich=new SignatureRichEditor(profile){Height=230,MinHeight=160}; editor.editorBorder=new Border{Child=editor.rich,BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Background=Brushes.White,ClipToBounds=true};
        // Local-only accounts are left out, so a signature can only be set to apply automatically
        // to real mailboxes.
        editor.account=new ComboBox{ItemsSource=accounts.Where(a=>!a.LocalOnly).ToList(),HorizontalAlignment=HorizontalAlignment.Stretch};
        // Preselects the requested mailbox, else the active one, else the first non-local one.
        editor.account.SelectedItem=accounts.FirstOrDefault(editor.DefaultApplies)??accounts.FirstOrDefault(a=>!a.LocalOnly);
        editor.autoNew=new CheckBox{Content=Localization.T("New messages"),Margin=new Thickness(0,0,16,0)}; editor.autoReplies=new CheckBox{Content=Localization.T("Replies & forwards")};
        editor.error=Ui.Text("",12,Ui.Coral); editor.error.TextWrapping=TextWrapping.Wrap;
        editor.preview=new Border{Padding=new Thickness(12),MinHeight=56,MaxHeight=145,Background=Brushes.White,BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7)};
        editor.toolbar=new WrapPanel{Orientation=Orientation.Horizontal};
        editor.imageTools=new WrapPanel{Orientation=Orientation.Horizontal,IsVisible=false};
        // Image width is limited to 16–640 px in steps of 10, starting at 180. FormatString "0"
        // shows whole pixels only.
        editor.width=new NumericUpDown{Minimum=16,Maximum=640,Increment=10,Value=180,Width=130,FormatString="0",MinHeight=30,Margin=new Thickness(8,0)};
        editor.imageHint=Ui.Text(Localization.T("Click an image to resize it, or drag its blue corner."),11,muted);
        // Each change restarts the timer, so the preview runs once, 350 ms after the last change.
        editor.debounce=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)}; editor.debounce.Tick+=editor.Debounce;
        // Bold, italic and underline call the rich editor's own methods directly, not
        // SignatureEditor handlers.
        editor.LinkButton("B",editor.rich.Bold); editor.LinkButton("I",editor.rich.Italic); editor.LinkButton("U",editor.rich.Underline);
        editor.fonts=new ComboBox{ItemsSource=new List<string>{"Segoe UI","Arial","Georgia","Times New Roman","Verdana","Courier New"},SelectedIndex=0,Width=132,MinHeight=30,Margin=new Thickness(0,0,4,4)};
        editor.fonts.SelectionChanged+=editor.FontChanged; editor.toolbar.Children.Add(editor.fonts);
        // SelectedItem 14 matches the boxed int in the list by value, so 14 px is the starting
        // size.
        editor.sizes=new ComboBox{ItemsSource=new List<int>{10,12,14,16,18,20,24,28,32,40},SelectedItem=14,Width=65,MinHeight=30,Margin=new Thickness(0,0,4,4)};
        editor.sizes.SelectionChanged+=editor.SizeChanged; editor.toolbar.Children.Add(editor.sizes);
        // Palette entries match the colour names by index.
        editor.colours=new ComboBox{ItemsSource=new List<string>{"Ink","Slate","Coral","Forest","Blue","Purple"},SelectedIndex=0,Width=88,MinHeight=30,Margin=new Thickness(0,0,4,4)};
        editor.colours.SelectionChanged+=editor.ColourChanged; editor.toolbar.Children.Add(editor.colours);
        // Undo and Redo go straight to the rich editor, while Paste, Link and Insert image go
        // through SignatureEditor.
        editor.LinkButton(Localization.T("Paste"),editor.Paste); editor.LinkButton(Localization.T("Undo"),editor.rich.Undo); editor.LinkButton(Localization.T("Redo"),editor.rich.Redo); editor.LinkButton(Localization.T("Link…"),editor.AddLink); editor.LinkButton(Localization.T("Insert image…"),editor.AddImage);
        // These image controls sit in imageTools, which starts hidden.
        editor.imageTools.Children.Add(Ui.Text(Localization.T("IMAGE WIDTH"),10,muted)); editor.imageTools.Children.Add(editor.width); editor.imageTools.Children.Add(Ui.Text(Localization.T(" px  ·  proportions stay locked"),11,muted)); editor.imageTools.Children.Add(Ui.Button(Localization.T("Remove image"),editor.RemoveImage,false));
        editor.width.ValueChanged+=editor.ResizeImage;
        editor.rich.ImageSelected+=editor.ImageWasSelected;
        // Problem messages are queued onto the UI thread with Post, so RichError touches controls
        // only on that thread and runs after the raising code returns.
        editor.rich.Problem+=message=>Dispatcher.UIThread.Post(()=>editor.RichError(message)); editor.rich.Changed+=editor.Changed;
        var leftButtons=new WrapPanel(); leftButtons.Children.Add(Ui.Button(Localization.T("New signature"),editor.New,true)); leftButtons.Children.Add(Ui.Button(Localization.T("Delete"),editor.Delete,false));
        Grid.SetRow(leftButtons,1); leftPanel.Children.Add(leftButtons);
        // Changing the target account goes through the same Changed handler as rich editor edits,
        // so it counts as an edit.
        editor.list.SelectionChanged+=editor.Choose; editor.account.SelectionChanged+=editor.Changed; editor.name.TextChanged+=editor.TextChanged; editor.text.TextChanged+=editor.TextChanged;
        editor.mode.SelectionChanged+=editor.ModeChanged;
        var importButton=Ui.Button(Localization.T("Import HTML…"),editor.Import,false);
        var fields=new StackPanel{Spacing=9}; fields.Children.Add(Ui.Text(Localization.T("SIGNATURE NAME"),10,muted));
        fields.Children.Add(editor.name);
        var modeRow=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto")}; modeRow.Children.Add(editor.mode); Grid.SetColumn(importButton,1); modeRow.Children.Add(importButton);
        fields.Children.Add(modeRow); fields.Children.Add(editor.toolbar); fields.Children.Add(editor.editorBorder); fields.Children.Add(editor.text); fields.Children.Add(editor.imageHint); fields.Children.Add(editor.imageTools); fields.Children.Add(Ui.Text(Localization.T("EMAIL PREVIEW"),10,muted)); fields.Children.Add(editor.preview);
        fields.Children.Add(Ui.Text(Localization.T("AUTOMATICALLY USE THIS SIGNATURE FOR"),10,muted));
        fields.Children.Add(editor.account);
        var modes=new WrapPanel{Orientation=Orientation.Horizontal}; modes.Children.Add(editor.autoNew); modes.Children.Add(editor.autoReplies); fields.Children.Add(modes);
        fields.Children.Add(Ui.Text(Localization.T("Leave both off to insert it yourself from the Signature button."),11,muted));
        fields.Children.Add(editor.error);

        // The left column is a fixed 210 px for the signature list and its buttons, and the fields
        // take the remaining width.
        var three=new Grid{ColumnDefinitions=new ColumnDefinitions("210,*"),Margin=new Thickness(24,6,24,0)};
        three.Children.Add(leftPanel);
        // Only the right side scrolls, so the list and its New and Delete buttons stay in place
        // while the fields scroll.
        var rightScroll=new ScrollViewer{Content=fields,Padding=new Thickness(0,0,8,8)}; Grid.SetColumn(rightScroll,1);
        three.Children.Add(rightScroll); Grid.SetRow(three,1); root.Children.Add(three);
        var footer=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),Margin=new Thickness(24,10)};
        footer.Children.Add(Ui.Text(Localization.T("Saved on this PC, including your images.\nIncluded in your encrypted backup."),11,muted));
        // "Done" is wired to editor.Cancel, not to a save handler.
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8}; buttons.Children.Add(Ui.Button(Localization.T("Done"),editor.Cancel,false));
        // "Save & insert" exists only when the caller passed an insert callback, so UseClicked can
        // only be reached in that case.
        buttons.Children.Add(Ui.Button(Localization.T("Save signature"),editor.SaveClicked,true)); if(insert!=null)buttons.Children.Add(Ui.Button(Localization.T("Save & insert"),editor.UseClicked,true)); Grid.SetColumn(buttons,1); footer.Children.Add(buttons); Grid.SetRow(footer,2); root.Children.Add(footer);
        // Disposed runs when the window closes, whichever button or window control closed it.
        dialog.Closed+=editor.Disposed;
        // All handlers are wired before these calls, so any events they raise reach the editor.
        // When there are no signatures, FirstOrDefault gives null and Select receives null.
        editor.Refresh(); editor.Select(settings.Signatures.FirstOrDefault());
        // Content is attached last, once the whole tree is built. The dialog is owned by the given
        // window, or by this main window when none is given.
        dialog.Content=root; await dialog.ShowDialog(owner??this);
    }
}
