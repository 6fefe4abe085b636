/*
 * Lets the user give each correspondent a buddy icon, shows attachments in the list and in message
 * view, gates network access on installation checks, and offers a friend-invitation dialog. A
 * buddy badge button opens the modal picker, and the user's choice is written into the stored
 * contacts before the card list is rebuilt. Attachment cards send image parts to the image viewer
 * and all other kinds to the general previewer. PrepareInstallationAccess loads the embedded
 * policy and points the engine's network policy at InstallationProblem. StartInstallationChecks
 * then runs CheckInstallation every minute, which stops syncing while a problem exists and resumes
 * once it clears.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Path = System.IO.Path;
using Loc = Torterix.Core.Localization;
namespace Torterix.Desktop;
public sealed partial class MainWindow:Window
{
 /// <summary>
 /// Outgoing rows name the recipient and incoming rows name the sender.
 /// </summary>
 string CorrespondentAddress(MailRow row)=>OutgoingRow(row)?row.To:row.From;
 string CorrespondentName(MailRow row) { if (InternetAddressList.TryParse(CorrespondentAddress(row),out var list) && list.Mailboxes.FirstOrDefault() is { } box) return string.IsNullOrEmpty(box.Name)?box.Address:box.Name; return row.SenderName; }
 Contact BuddyPerson(string address)=>BuddyIcons.ForAddress(buddyPeople,address);
 Button BuddyButton(string address,string name,double size=24)
 {
  var id=BuddyIcons.Resolve(buddyPeople,address); var button=Ui.Flat("",()=>ChooseBuddy(address,name)); button.Content=new BuddyBadge(id,name,size);
  // The tooltip is prefixed with "Brand · " only when the resolved icon id matches a service
  // brand; otherwise the prefix is empty.
  button.Padding=new Thickness(2); button.MinHeight=size+4; ToolTip.SetTip(button,Loc.Format("{0}Choose buddy icon for {1}",ServiceBrands.Find(id) is {} brand?$"{brand.Name} · ":"",name));
  Avalonia.Automation.AutomationProperties.SetName(button,Loc.Format("Buddy icon: {0}",name)); return button;
 }
 async Task<string?> BuddyPicker(Window owner,string current,string address="")
 {
  // chosen tracks the tile highlighted inside the dialog. result stays null unless a confirming
  // button sets it, so Cancel or closing the window returns null.
  var dialog=Dialog(Loc.T("Choose a buddy icon"),640,590,false); var chosen=current; string? result=null! ; var wrap=new WrapPanel{Orientation=Orientation.Horizontal};
  var preview=new Border{Width=72,Height=72,Child=new BuddyBadge(BuddyIcons.Resolve(current,address),"Your person",64)}; var caption=Ui.Text(Describe(current),18);
  // The list starts with "All icons", followed by each icon group once, in order of first
  // appearance.
  var categories=new ComboBox(); categories.ItemTemplate=Ui.LocalizedChoice; categories.ItemsSource=new[]{"All icons"}.Concat(BuddyIcons.All.Select(icon=>icon.Group).Distinct()).ToArray(); categories.SelectedIndex=0;
  var header=new Grid{ColumnDefinitions=new ColumnDefinitions("88,*"),Margin=new Thickness(6)}; header.Children.Add(preview); Grid.SetColumn(caption,1); caption.VerticalAlignment=VerticalAlignment.Center; header.Children.Add(caption);
  void Refresh()
  {
   // Badge contents that implement IDisposable are disposed before the tiles are cleared, because
   // every refresh builds a fresh set.
   wrap.Children.OfType<Button>().Select(b=>b.Content).OfType<IDisposable>().ToList().ForEach(d=>d.Dispose()); wrap.Children.Clear();
   // Any item that starts with "All" counts as no filter.
   if(categories.SelectedItem is string group && !group.StartsWith("All",StringComparison.Ordinal))
   {
    var category=BuddyIcons.Categories.FirstOrDefault(value=>value.Group==group); if(category is not null)
    {
     wrap.Children.Add(Ui.Text(category.Description,12,Ui.Muted)); wrap.Children.Add(new VectorIcon{Asset=BuddyIcons.AssetFor(address,category.Id),Width=82,Height=52,Margin=new Thickness(5)});
    }
   }
   // The current choice is always added first, so it stays visible under a filter whose group
   // lacks it. If it belongs to the shown group, it also appears again in the list.
   wrap.Children.Add(BadgeChoice(chosen,address)); foreach(var icon in BuddyIcons.All.Where(i=>categories.SelectedItem is not string g || g.StartsWith("All",StringComparison.Ordinal) || i.Group==g)) wrap.Children.Add(BadgeChoice(icon.Id,address));
  }
  Button BadgeChoice(string id,string address)
  {
   var button=new Button{Content=new BuddyBadge(id,"Buddy icon",56),Width=70,Height=70,Margin=new Thickness(6),BorderBrush=id==chosen?Ui.Blue:Ui.Line,BorderThickness=new Thickness(id==chosen?3:1),Background=id==chosen?Ui.Highlight:Ui.Surface}; ToolTip.SetTip(button,Describe(id));
   // A click records the id and swaps the preview badge, disposing the old one. It then rebuilds
   // every tile so the blue highlight moves to the new choice.
   button.Click+=(_,_)=>{chosen=id;(preview.Child as IDisposable)?.Dispose();preview.Child=new BuddyBadge(chosen,"Your person",64);caption.Text=Describe(chosen);Refresh();}; return button;
  }
  // The grid is filled once, and the handler is attached afterward so each later category change
  // rebuilds it.
  Refresh(); categories.SelectionChanged+=(_,_)=>Refresh();
  // Automatic and Use initials return fixed ids, whatever tile is highlighted.
  var automatic=Ui.Button(Loc.T("Automatic"),()=>{result=BuddyIcons.AutomaticId;dialog.Close();}, false);
  var initials=Ui.Button(Loc.T("Use initials"),()=>{result=BuddyIcons.FallbackId;dialog.Close();}, false);
  var cancel=Ui.Button(Loc.T("Cancel"),dialog.Close, false); var use=Ui.Button(Loc.T("Use buddy icon"),()=>{result=BuddyIcons.Valid(chosen);dialog.Close();});
  var buttons=new WrapPanel{Orientation=Orientation.Horizontal}; buttons.Children.Add(automatic); buttons.Children.Add(initials); buttons.Children.Add(cancel); buttons.Children.Add(use);
  var root=new Grid{RowDefinitions=new RowDefinitions("92,45,*,48"),RowSpacing=8}; root.Children.Add(header);
  Grid.SetRow(categories,1); root.Children.Add(categories); var scroll=new ScrollViewer { Content = wrap }; Grid.SetRow(scroll,2); root.Children.Add(scroll); Grid.SetRow(buttons,3); root.Children.Add(buttons); dialog.Content=root;
  // Once the modal closes, the remaining tile badges and the preview are disposed before the
  // result is returned.
  await dialog.ShowDialog(owner); foreach(var disposable in wrap.Children.OfType<Button>().Select(b=>b.Content).OfType<IDisposable>()) disposable.Dispose();
  (preview.Child as IDisposable)?.Dispose(); return result;
 }
 async Task ChooseBuddy(string address,string name)
 {
  // Only the first mailbox of the address is used; an unparseable address returns without showing
  // the picker.
  if(!InternetAddressList.TryParse(address,out var list) || list.Mailboxes.FirstOrDefault() is not { } mailbox) return;
  // The cache is reloaded from the store first, so the picker opens on the icon currently saved.
  buddyPeople=store.Contacts;
  var current=BuddyPerson(mailbox.Address)?.BuddyIconId??"";
  // A null result from Cancel or a closed window leaves contacts unchanged.
  if(await BuddyPicker(this,current,mailbox.Address) is not {} chosen) return;
  var people=store.Contacts;
  // Every contact with this email, compared case-insensitively, is removed and exactly one is
  // re-added. That keeps the first match's id and name and collapses duplicates; an unknown
  // address gets a new "N"-format GUID and the passed display name.
  var existing=people.FirstOrDefault(p=>p.Email.Equals(mailbox.Address,StringComparison.OrdinalIgnoreCase)); people.RemoveAll(p=>p.Email.Equals(mailbox.Address,StringComparison.OrdinalIgnoreCase));
  people.Add((existing??new Contact(Guid.NewGuid().ToString("N"),name,mailbox.Address)) with { BuddyIconId=BuddyIcons.Valid(chosen) });
  // Setting ItemsSource to null and back forces the cards to rebuild with the new icons; the
  // selected message is then shown again.
  store.Contacts=people; buddyPeople=people; ConfigureColumns(); cardList.ItemsSource=null; cardList.ItemsSource=rows; await ShowSelected();
 }
 Control AttachmentIndicators(MailRow row)
 {
  // AttachmentKinds is a comma list; when it is empty, a single generic "file" glyph is shown.
  var kinds=row.AttachmentKinds.Split(',',StringSplitOptions.RemoveEmptyEntries); if(kinds.Length==0) kinds=["file"];
  var icons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=1,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};
  // At most two glyphs are shown, with "+" for more. For "pdf,image,zip" that is two glyphs and a
  // "+", while the tooltip still lists all three labels.
  foreach(var kind in kinds.Take(2)) icons.Children.Add(new AttachmentGlyph(kind,19));
  if(kinds.Length>2) icons.Children.Add(Ui.Text("+",10));
  ToolTip.SetTip(icons,string.Join(" · ",kinds.Select(k=>Loc.T(AttachmentTypes.Label(k)))));
  return icons;
 }
 Control AttachmentCard(MimeEntity entity,string name,Window owner,IReadOnlyList<MimePart>? pictures=null)
 {
  var kind=AttachmentTypes.Kind(entity);
  var grid=new Grid{ColumnDefinitions=new ColumnDefinitions("42,*,Auto"),ColumnSpacing=10};
  grid.Children.Add(new AttachmentGlyph(kind,32){VerticalAlignment=VerticalAlignment.Center});
  var nameText=Ui.Text(name,13); nameText.TextWrapping=TextWrapping.Wrap;
  var text=Ui.Column(nameText,Ui.Text(Loc.T(AttachmentTypes.Label(kind)),11,Ui.Muted)); text.Spacing=3; Grid.SetColumn(text,1); grid.Children.Add(text);
  var actions=new WrapPanel{Orientation=Orientation.Horizontal};
  // An image-kind entity that is not a MimePart matches neither preview branch and gets only the
  // save button.
  if(kind=="image" && entity is MimePart photo)
  {
   var preview=new Action(()=>PreviewImageAttachment(photo,owner,pictures));
   var previewButton=Ui.Button(Loc.T("Preview image"),preview); Avalonia.Automation.AutomationProperties.SetName(previewButton,Loc.Format("Preview image: {0}",name)); actions.Children.Add(previewButton);
   // The plain name text is moved inside a flat button, so clicking the file name also opens the
   // preview.
   text.Children.Remove(nameText); var openButton=Ui.Flat(name,preview); openButton.Content=nameText; Avalonia.Automation.AutomationProperties.SetName(openButton,Loc.Format("Open image: {0}",name)); text.Children.Insert(0,openButton);
  }
  if(kind!="image")
  {
   var preview=new Action(()=>PreviewAttachment(entity,owner));
   var previewButton=Ui.Button(Loc.T("Preview attachment"),preview); Avalonia.Automation.AutomationProperties.SetName(previewButton,Loc.Format("Preview attachment: {0}",name)); actions.Children.Add(previewButton);
   text.Children.Remove(nameText); var openButton=Ui.Flat(name,preview); openButton.Content=nameText; Avalonia.Automation.AutomationProperties.SetName(openButton,Loc.Format("Open attachment: {0}",name)); text.Children.Insert(0,openButton);
  }
  var save=Ui.Button(Loc.T("Save attachment"),()=>SaveAttachment(entity,name,owner),false); Avalonia.Automation.AutomationProperties.SetName(save,Loc.Format("Save attachment: {0}",name)); actions.Children.Add(save);
  Grid.SetColumn(actions,2); grid.Children.Add(actions);
  return new Border {Child = grid,Padding=new Thickness(12),CornerRadius=new CornerRadius(7),BorderBrush=Ui.Line,BorderThickness=new Thickness(1),Background=Ui.Pale};
 }
 async Task PreviewImageAttachment(MimePart part,Window owner,IReadOnlyList<MimePart>? pictures)
 {
  // Without a picture list the viewer browses only this part. The external-open callback is passed
  // only when AttachmentExternalOpen allows this part.
  await new ImageAttachmentPreview(pictures??[part],part,SaveAttachment,
   AttachmentExternalOpen.Allowed(part)?window=>OpenAttachmentExternally(part,window):null)
  {Icon=Icon}.ShowDialog(owner);
 }

 /// <summary>
 /// A configuration error takes precedence, then a version problem; the trial problem counts only
 /// when the membership isn't paid. Null means network access is allowed.
 /// </summary>
 string? InstallationProblem=>installationConfigurationError ?? installationAccess?.VersionProblem ?? (membership?.Paid==true?null:installationAccess?.TrialProblem);

 void PrepareInstallationAccess()
 {
  // In QA mode no access object or network policy is set up.
  if (Program.IsQa) return;
  try
  {
   // A missing embedded policy resource throws here and lands in the catch.
   using var stream=typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.operations-client.json")
                    ?? throw new InvalidDataException(Loc.T("Missing installation policy configuration."));
   using var reader=new StreamReader(stream);
   installationAccess=new InstallationAccess(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "TORTERIX Installation"),AppVersion,Json.Read<OperationsClientOptions>(reader.ReadToEnd()));
   // The policy is a delegate, so the engine sees InstallationProblem as it stands at each call,
   // including later check results.
   PrepareMembership(); engine.NetworkAccessPolicy=()=>InstallationProblem;
  }
  catch
  {
   // Any failure here, including bad JSON or PrepareMembership, sets this message. Since it comes
   // first in InstallationProblem, the policy then always reports it.
   installationConfigurationError="Installation verification is not configured correctly. Contact TORTERIX support. Saved mail remains available.";
   engine.NetworkAccessPolicy=()=>InstallationProblem;
  }
 }

 void StartInstallationChecks()
 {
  if (Program.IsQa) return;
  StartMembershipMonitor();
  // Checks run once immediately and then each minute.
  installationTimer=new DispatcherTimer { Interval=TimeSpan.FromMinutes(1) };
  installationTimer.Tick+=(_,_)=>CheckInstallation();
  installationTimer.Start(); CheckInstallation();
 }

 async Task CheckInstallation(bool force=false)
 {
  // Ticks that arrive while a check is still running are dropped, as are all checks when access
  // isn't configured.
  if (installationChecking||installationAccess is not { Configured:true }) return;
  installationChecking=true;
  try
  {
   // The problem from before the check is kept so the code below can detect when a problem has
   // just cleared.
   var before=InstallationProblem; installationAccess.AppLanguage=settings.Language; await installationAccess.Check(settings.Offline,lifetime.Token,force);
   // Membership is refreshed only when not in offline mode.
   if(!settings.Offline) await RefreshMembership(false); string? after=InstallationProblem;
   // While a problem remains, every check cancels any running sync, stops listening and shows the
   // problem in the status.
   if(after is not null)
   {
    syncCancel?.Cancel(); await StopListening();
    UpdateStatus(new SyncProgress("Access check needed",after,0,0,0,0)); return;
   }
   // Listening resumes only on the change from problem to none; if both before and after are null,
   // nothing happens.
   if(before is not null)
   {
    watchPaused=false; StartListening(); status.Text=Loc.T("Installation verified. Your mail is ready.");
    if(accounts.Count>0 && settings.CheckOnStartup) CheckMail(null,false);
   }
  }
  // The app closed while this check was running. Stop quietly instead of starting another sync.
  catch(OperationCanceledException) { }
  finally{installationChecking=false;}
 }

    /// <summary>
    /// The invitation draft has an empty recipient, so the user must fill it in.
    /// </summary>
    internal static Draft FriendInvitation(string accountId) => new(Guid.NewGuid().ToString("N"), accountId, "",
        "A little more joy in your inbox",
        "Hi!\n\nI've been using TORTERIX and thought you might enjoy it too. It's an email app with animated delivery characters, creative stationery and a little personality.\n\nHave a look: https://torterix.example/download/\n\nTry it and tell me which character is your favourite!", []);

    internal async Task InviteFriend()
    {
        var dialog = Dialog(Loc.T("Invite a friend"), 570, 460);
        var note = Ui.Text("", 12, Ui.Blue); note.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var title = Ui.Text(Loc.T("Good mail is better with company."), 25); title.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var explanation = Ui.Text(Loc.T("Share TORTERIX with a friend. Write a personal invitation or copy the download link to share anywhere you like."), 14, Ui.Muted);
        explanation.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var link = Ui.Input("", InviteLink); link.IsReadOnly = true;
        var copy = Ui.Button(Loc.T("Copy invitation link"), async () =>
        {
            try
            {
                // Clipboard failures are shown in the note instead of propagating.
                var clipboard = dialog.Clipboard ?? throw new InvalidOperationException("Clipboard is unavailable.");
                await clipboard.SetTextAsync(InviteLink);
                note.Text = Loc.T("Link copied. Share it wherever you like.");
            }
            catch (Exception error) { note.Text = error.Message; }
        }, false);
        var write = Ui.Button(Loc.T("Write an invitation…"), () =>
        {
            if (Active is not { } account) return;
            // The invitation dialog closes before the composer opens with the prepared draft for
            // the active account.
            dialog.Close(); Compose(false, false, FriendInvitation(account.Id));
        });
        // Writing is enabled only when an active account exists and isn't local-only.
        write.IsEnabled = Active is { LocalOnly: false };
        dialog.Content = Ui.Column(title, explanation, link, copy, write,
            Ui.Text(Loc.T("You choose the recipient and review the message before sending. No invitations are sent automatically."), 12, Ui.Muted), note,
            Ui.Button(Loc.T("Close"), dialog.Close, false));
        await dialog.ShowDialog(this);
    }
}
