/*
 * Builds and shows a modal window for creating, editing and assigning email signatures, then
 * awaits it until it closes. One method assembles the whole layout: a list of saved signatures, a
 * name box, a format picker, a rich editor and a plain text box, an image width tool, a preview
 * pane, and account and auto-use options. Its closures share local flags, chiefly `loading` and
 * `busy`, which mute change handlers while values are set from code. Edits made in the rich
 * editor, the text box, the account picker or the format picker all lead to `Preview`. The first
 * saved signature is loaded before the window is shown.
 */
namespace Torterix.Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;

public sealed partial class MainWindow : Window
{
 readonly string profile;
 readonly MailStore store;
 List<MailAccount> accounts;
 UserSettings settings;

 async Task SignaturesDialog(Window? owner = null, string? accountId = null, Action<EmailSignature>? insert = null)
 {
  // Settings are migrated first and assigned to the store at once, so the store and this dialog
  // read the same signature settings from the start.
  var imageWidth = 180; Signatures.Migrate(settings); store.Settings = settings;
  // The window opens at 1060×820 and can shrink to no less than 820×600.
  var dialog = Dialog(Localization.T("Your signatures"), 1060, 820); dialog.MinWidth = 820; dialog.MinHeight = 600; FitCreativeWindow(dialog, 1060, 820);
  dialog.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
  // These locals act as shared state for every closure below: `loading` and `busy` suppress
  // handlers, and `closed` is set both by Done and by the Closed event.
  var ink = Brush.Parse("#294D3E"); var muted = Brush.Parse("#748472"); EmailSignature? selected = null; var loading = false; var busy = false; var closed = false; var previousMode = 0;
  // There are three rows: an 86-pixel header, the flexible editing area and a 58-pixel footer.
  var root = new Grid { RowDefinitions = new RowDefinitions("86,*,58"), Background = Brushes.White };
  var header = new Grid { ColumnDefinitions = new ColumnDefinitions("58,*"), Margin = new Thickness(24, 18) };
  header.Children.Add(new Border { Child = Ui.Icon("edit", 26, ink), Width=46,Height=46,CornerRadius=new CornerRadius(13),Background=Brush.Parse("#FBE9DF")});
  var intro = Ui.Column(Ui.Text(Localization.T("A sign-off that feels like you."),24,ink),Ui.Text(Localization.T("Your words, your colours, your little finishing touch."),12,muted)); intro.Spacing=3; Grid.SetColumn(intro,1); header.Children.Add(intro); root.Children.Add(header);
  var list = new ListBox { BorderThickness=new Thickness(0), Background=Brushes.Transparent };
  var left = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin=new Thickness(0,0,16,0) };
  left.Children.Add(list);
  var name = Ui.Input(Localization.T("Signature name"));
  var mode = new ComboBox { Name = "SignatureFormat", ItemsSource = new[] { Localization.T("Rich text"), Localization.T("HTML source"), Localization.T("Written text") }, SelectedIndex = 0, Width=160,
   HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left};
  // The plain text box starts hidden while the rich editor is shown, which matches format index 0
  // ("Rich text").
  var text = Ui.Input(Localization.T("Write your signature here…")); text.AcceptsReturn=true; text.TextWrapping=Avalonia.Media.TextWrapping.Wrap; text.MinHeight=210;
  text.MaxHeight=280; text.IsVisible=false; text.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
  var rich = new SignatureRichEditor(profile) { Height=230, MinHeight=160 }; Border editorBorder = new Border { Child=rich, BorderBrush=Ui.Line, BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(7), Background=Brushes.White,
   ClipToBounds=true };
  // Only accounts that are not local-only are offered for auto-use.
  var account = new ComboBox { ItemsSource = accounts.Where(a => !a.LocalOnly).ToList(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
  // The requested account is preferred; if no id matches, the first non-local account is selected,
  // or nothing when there is none.
  account.SelectedItem = accounts.FirstOrDefault(a=>a.Id==accountId)??accounts.FirstOrDefault(a=>!a.LocalOnly);
  var autoNew=new CheckBox{Content=Localization.T("New messages"),Margin=new Thickness(0,0,16,0)}; var autoReplies=new CheckBox{Content=Localization.T("Replies & forwards")};
  var error = Ui.Text("",12,Ui.Coral); error.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
  Border preview = new Border { Padding=new Thickness(12), MinHeight=56, MaxHeight=145, Background=Brushes.White, BorderBrush=Ui.Line, BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(7) }; WebView? previewView = null;
  var toolbar=new WrapPanel{Orientation=Avalonia.Layout.Orientation.Horizontal};
  // The width spinner keeps values between 16 and 640 pixels, moves in steps of 10 and shows whole
  // numbers only.
  var imageTools=new WrapPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,IsVisible=false}; var width=new NumericUpDown{Minimum=16,Maximum=640,Increment=10,Value=imageWidth,Width=130,FormatString="0",MinHeight=30,Margin=new Thickness(8,0)};
  // Each tick of the 350 ms timer runs `Preview`.
  var imageHint=Ui.Text(Localization.T("Click an image to resize it, or drag its blue corner."),11,muted); var debounce=new Avalonia.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)}; debounce.Tick += Preview;
  // This helper adds a small button to the formatting toolbar that runs the given editor action
  // when clicked.
  void Tool(string label, Action action) { var b = Ui.Small(label); b.Click += (_, _) => action(); toolbar.Children.Add(b); }
  Tool("B", rich.Bold); Tool("I", rich.Italic); Tool("U", rich.Underline);
  var fonts = new ComboBox { ItemsSource = new List<string>{ "Segoe UI", "Arial", "Georgia", "Times New Roman", "Verdana", "Courier New" }, SelectedIndex = 0, Width=132, MinHeight=30, Margin=new Thickness(0,0,4,4) };
  // Font, size and colour changes reach the editor only in Rich text mode and only when the change
  // did not come from code setting values.
  fonts.SelectionChanged += (_,_)=>{ if(!loading&&mode.SelectedIndex==0&&fonts.SelectedItem is string font) rich.SetFont(font); };
  toolbar.Children.Add(fonts);
  var sizes = new ComboBox { ItemsSource = new List<int>{ 10,12,14,16,18,20,24,28,32,40 }, SelectedItem=14, Width=65, MinHeight=30, Margin=new Thickness(0,0,4,4) };
  sizes.SelectionChanged += (_,_)=>{ if(!loading&&mode.SelectedIndex==0&&sizes.SelectedItem is int size) rich.SetSize(size); };
  toolbar.Children.Add(sizes);
  // The colour names and `palette` line up by index, so the third entry, "Coral", applies
  // `palette[2]`.
  var colours = new ComboBox { ItemsSource = new List<string>{ "Ink", "Slate", "Coral", "Forest", "Blue", "Purple" }, SelectedIndex=0, Width=88, MinHeight=30, Margin=new Thickness(0,0,4,4) }; var palette = new[] { "#294D3E", "#536675", "#D4573C", "#3E7050", "#137CB8", "#7F4C91" };
  colours.SelectionChanged += (_,_)=>{ if(!loading&&mode.SelectedIndex==0&&colours.SelectedIndex>=0) rich.SetColor(palette[colours.SelectedIndex]); };
  toolbar.Children.Add(colours); Tool(Localization.T("Paste"),rich.PasteText); Tool(Localization.T("Undo"),rich.Undo); Tool(Localization.T("Redo"),rich.Redo); Tool(Localization.T("Link…"),rich.AddLink); Tool(Localization.T("Insert image…"),rich.Image);
  imageTools.Children.Add(Ui.Text(Localization.T("IMAGE WIDTH"),10,muted)); imageTools.Children.Add(width); imageTools.Children.Add(Ui.Text(Localization.T(" px  ·  proportions stay locked"),11,muted));
  imageTools.Children.Add(Ui.Button(Localization.T("Remove image"),rich.RemoveImage,false));
  // Resizing happens only when an image is selected (`SelectedWidth > 0`); an empty spinner falls
  // back to 180.
  width.ValueChanged += (_,_)=>{ if(!loading&&rich.SelectedWidth>0) rich.ResizeSelected((int)(width.Value??180)); };
  // The callback is marshalled to the UI thread, and `loading` is set so that writing the spinner
  // does not trigger a resize. A reported width under 16 shows as 180; for example, 12 becomes 180
  // and 200 stays 200. The image tools stay hidden in HTML source mode (index 1).
  rich.ImageSelected += size=>Dispatcher.UIThread.Post(()=>{ var w=(int)size; loading=true; width.Value=w<16?180:w; imageTools.IsVisible=mode.SelectedIndex!=1; loading=false; });
  // A problem message containing "writable Torterix cache" shuts down the desktop application; any
  // other message is shown as info on the UI thread.
  rich.Changed += ()=>Preview(); rich.Problem += message=>{ if(message.Contains("writable Torterix cache")&&Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop){desktop.Shutdown();return;} Dispatcher.UIThread.Post(()=>Ui.Info(this,message)); };

  var buttonRow = new WrapPanel(); buttonRow.Children.Add(Ui.Button(Localization.T("New signature"),()=>Load(null),true));
  buttonRow.Children.Add(Ui.Button(Localization.T("Delete"),DeleteSelected,false)); Grid.SetRow(buttonRow,1); left.Children.Add(buttonRow);
  // While `busy` is set, a change of list selection does not reload the editor.
  list.SelectionChanged += (_,_)=>{ if(!busy && list.SelectedItem is EmailSignature s) Load(s); };
  // The format picker goes through `HandleModeChanged` rather than straight to `Preview`.
  account.SelectionChanged += (_,_)=>Preview(); text.TextChanged += (_,_)=>Preview(); mode.SelectionChanged += HandleModeChanged;
  var importButton = Ui.Button(Localization.T("Import HTML…"),ImportFile,false);
  var right = new StackPanel { Spacing=9 };
  right.Children.Add(Ui.Text(Localization.T("SIGNATURE NAME"),10,muted)); right.Children.Add(name);
  var modeRow=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto")}; modeRow.Children.Add(mode);
  Grid.SetColumn(importButton,1); modeRow.Children.Add(importButton); right.Children.Add(modeRow);
  right.Children.Add(toolbar); right.Children.Add(editorBorder); right.Children.Add(text);
  right.Children.Add(imageHint); right.Children.Add(imageTools); right.Children.Add(Ui.Text(Localization.T("EMAIL PREVIEW"),10,muted)); right.Children.Add(preview);
  right.Children.Add(Ui.Text(Localization.T("AUTOMATICALLY USE THIS SIGNATURE FOR"),10,muted));
  right.Children.Add(account);
  var rules=new WrapPanel{Orientation=Avalonia.Layout.Orientation.Horizontal}; rules.Children.Add(autoNew); rules.Children.Add(autoReplies); right.Children.Add(rules);
  right.Children.Add(Ui.Text(Localization.T("Leave both off to insert it yourself from the Signature button."),11,muted));
  right.Children.Add(error);
  // The signature list gets a fixed 210-pixel column, and the scrollable editor gets the rest.
  var middle=new Grid{ColumnDefinitions=new ColumnDefinitions("210,*"),Margin=new Thickness(24,6,24,0)}; middle.Children.Add(left);
  var scroll=new ScrollViewer{Content=right,Padding=new Thickness(0,0,8,8)}; Grid.SetColumn(scroll,1); middle.Children.Add(scroll); Grid.SetRow(middle,1); root.Children.Add(middle);
  var footer=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),Margin=new Thickness(24,10)};
  footer.Children.Add(Ui.Text(Localization.T("Saved on this PC, including your images.\nIncluded in your encrypted backup."),11,muted));
  // Done does nothing while `busy` is set. Otherwise it saves the current signature, passing
  // `true` only when an insert callback exists, writes the settings to the store and closes the
  // window.
  var rightButtons=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=8}; rightButtons.Children.Add(Ui.Button(Localization.T("Done"),()=>{if(busy)return;SaveCurrent(insert!=null);store.Settings=settings;store.Save();closed=true;dialog.Close();},false));
  rightButtons.Children.Add(Ui.Button(Localization.T("Save signature"),()=>Save(false),true));
  // "Save & insert" appears only when the caller passed an insert callback.
  if(insert!=null) rightButtons.Children.Add(Ui.Button(Localization.T("Save & insert"),()=>Save(true),true));
  Grid.SetColumn(rightButtons,1); footer.Children.Add(rightButtons); Grid.SetRow(footer,2); root.Children.Add(footer);
  // Stopping the timer here means no more debounced `Preview` ticks fire after the window has
  // closed.
  dialog.Closed += (_,_)=>{closed=true;debounce.Stop();};
  // `FirstOrDefault` passes null when there are no saved signatures. The window is modal to
  // `owner`, or to this main window when no owner is given.
  Load(settings.Signatures.FirstOrDefault()); Preview(); dialog.Content=root; await dialog.ShowDialog(owner??this);
 }
}
