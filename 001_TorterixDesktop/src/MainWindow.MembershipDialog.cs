/*
 * Builds the modal account and licence dialog, runs a fixture-only check of the Tools menu layout,
 * and swaps the buttons on the message preview toolbar. The dialog method creates the controls,
 * hands them to a MembershipDialogHandler, and routes every button click to one of the handler's
 * entry points. While the dialog is open, the handler's Render is the membership-change hook. The
 * menu check replaces the settings and accounts with offline fixtures and compares each language's
 * Tools menu against expected labels. It then opens four dialogs through the real menu and writes
 * a JSON report before exiting.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace Torterix.Desktop;

public sealed partial class MainWindow:Window
{
 /// <summary>
 /// Allows one dialog at a time: a second call while one is open only brings that dialog forward.
 /// The owner defaults to this window when from is null.
 /// </summary>
 private async Task MembershipDialog(Window? from=null){
  // membershipDialog is set on the next line, before the first await, so a repeated call made
  // while the dialog is showing takes this early return.
  if(membershipDialog!=null){membershipDialog.Activate();return;}var dialog=Dialog(Localization.T("Your TORTERIX — account & licence"),680,700);
  membershipDialog=dialog;
  // The dialog's state and actions live in MembershipDialogHandler; every button runs through its
  // busy guard, which redraws the dialog afterwards.
  var h=new MembershipDialogHandler{Host=this,dialog=dialog,client=membership,pass=new Border(),actions=new StackPanel{Spacing=16},purchaseTier="standard"};
  h.feedback=Ui.Text("",12,Ui.Blue);h.feedback.TextWrapping=TextWrapping.Wrap;
  var sign=new StackPanel{Spacing=10};h.email=Ui.Input(Localization.T("Your account email"));h.code=Ui.Input(Localization.T("Six-digit sign-in code"));h.transfer=new CheckBox{Content=Localization.T("Move my membership from another computer if needed"),FontSize=11};
  // Partner codes are limited to 64 characters at the text box.
  h.partnerCode=Ui.Input(Localization.T("App code or partner referral code"));h.partnerCode.MaxLength=64;h.partnerStatus=Ui.Text("",12,Ui.Blue);h.partnerStatus.TextWrapping=TextWrapping.Wrap;
  var partnerHelp=Ui.Text(Localization.T("A partner introduced you to TORTERIX? Enter their code or get an app code from your referral link. Verify your account to apply it."),12,Ui.Muted);partnerHelp.TextWrapping=TextWrapping.Wrap;var partner=new StackPanel{Spacing=8};partner.Children.Add(partnerHelp);partner.Children.Add(h.partnerCode);
  var partnerExpander=new Expander{Header=Localization.T("Partner referral (optional)"),HorizontalAlignment=HorizontalAlignment.Left,HorizontalContentAlignment=HorizontalAlignment.Left,Content=partner};
  partner.Children.Add(Ui.Button(Localization.T("Apply referral code"),h.ApplyPartnerCodeOnce,false));
  partner.Children.Add(Ui.Flat(Localization.T("Get my code from the referral website"),()=>WindowsDesktop.Open("https://licensing.vendor.example/partners/connect")));
  // The partner links get the window's lifetime token, not a token tied to this dialog.
  partner.Children.Add(h.partnerStatus);partner.Children.Add(PartnerAccountLinks(h.client,lifetime.Token));
  // When no billing offer has been loaded yet, the introductory VIP price is assumed.
  h.accountHelp=Ui.Text("",12,Ui.Muted);h.accountHelp.TextWrapping=TextWrapping.Wrap;h.vipIntroductory=h.client?.LastBillingOffer?.Vip?.Introductory??true;
  h.accountLabel=Ui.Text("",13);h.accountLabel.TextWrapping=TextWrapping.Wrap;
  h.accountCard=new Border{Padding=new Thickness(15),BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Child=Ui.Column(Ui.Text(Localization.T("YOUR ACCOUNT"),9,Ui.Muted),h.accountLabel)};
  // The sign-in section opens already expanded only when the membership mode is "expired" or
  // "setup"; in every other mode it starts collapsed.
  h.accountExpander=new Expander{Header=Localization.T("Already have a licence? Sign in"),HorizontalAlignment=HorizontalAlignment.Left,HorizontalContentAlignment=HorizontalAlignment.Left,Content=sign,IsExpanded=MembershipView.Mode is "expired" or "setup"};
  h.offer=new StackPanel{Spacing=9};h.billing=new StackPanel{Orientation=Orientation.Horizontal,Spacing=9};
  h.requestCode=Ui.Button(Localization.T("Email me a sign-in code"),h.RequestCodeClicked);
  h.verifyAccount=Ui.Button(Localization.T("Verify account"),h.VerifyClicked);
  h.existingLicence=Ui.Flat(Localization.T("Already have a licence? Sign in"),h.ExistingLicenceClicked);
  // Controls are stacked in the order the sign-in flow uses them: email, request a code, enter the
  // code, optional transfer, then verify.
  sign.Children.Add(h.accountHelp);sign.Children.Add(h.email);sign.Children.Add(h.requestCode);sign.Children.Add(h.code);sign.Children.Add(h.transfer);sign.Children.Add(h.verifyAccount);sign.Children.Add(h.existingLicence);
  h.activate=Ui.Button(Localization.T("Activate annual membership · US$45/year"),h.StandardClicked,true);
  h.vipActivate=Ui.Button(Localization.T("Choose Premium VIP · US$65 first year"),h.VipClicked,true);
  var offerTitle=Ui.Text(Localization.T("Your whole crew. One membership."),22);offerTitle.TextWrapping=TextWrapping.Wrap;var price=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};
  // The struck-through regular price and the amount beside it are stored on the handler so it can
  // change them after the dialog is built.
  var vipRegular=Ui.Text("US$99",16,Ui.Muted);vipRegular.TextDecorations=TextDecorations.Strikethrough;vipRegular.VerticalAlignment=VerticalAlignment.Center;price.Children.Add(vipRegular);h.vipRegular=vipRegular;
  h.vipAmount=Ui.Text("US$65",30,Ui.Coral);price.Children.Add(h.vipAmount);h.vipYear=Ui.Text(Localization.T("FIRST YEAR"),9,Ui.Muted);h.vipYear.VerticalAlignment=VerticalAlignment.Center;price.Children.Add(h.vipYear);
  var offerBody=Ui.Text(Localization.T("TORTERIX + After Dark + Superheroes + Hollywood Scandals. All character packs included. Corporate custom stationery is separate."),12,Ui.Muted);offerBody.TextWrapping=TextWrapping.Wrap;
  h.vipTerms=Ui.Text(Localization.T("US$65 first year, then US$99/year automatically until canceled. Manage renewal anytime."),11,Ui.Muted);h.vipTerms.TextWrapping=TextWrapping.Wrap;
  // The offer card's background depends on the theme. Only the exact value "dark" selects the
  // darker colour; any other theme gets the light one.
  h.offer.Children.Add(new Border{Background=Brush.Parse(settings.Theme=="dark"?"#213746":"#FFF4EE"),BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(20),Child=Ui.Column(Ui.Text(Localization.T("PREMIUM VIP · SIGNUP OFFER"),10,Ui.Coral),offerTitle,price,offerBody,h.vipActivate,h.vipTerms)});
  h.offer.Children.Add(Ui.Text(Localization.T("A happy inbox. All year."),17));
  var standardTerms=Ui.Text(Localization.T("Standard adds more mailboxes, stationery, notifiers, Gallery characters, AI Spam Guardian and encrypted backup. US$45 per year. Optional character packs are separate."),12,Ui.Muted);standardTerms.TextWrapping=TextWrapping.Wrap;h.offer.Children.Add(standardTerms);h.offer.Children.Add(h.activate);
  var refresh=Ui.Button(Localization.T("Refresh licence"),h.RefreshClicked,false);
  var manageSubscription=Ui.Button(Localization.T("Manage membership"),h.ManageClicked,false);ToolTip.SetTip(manageSubscription,Localization.T("Manage billing, renewal or cancellation securely."));
  // Top-to-bottom order of the actions panel: account card, sign-in, partner referral, offers, a
  // row with refresh and billing, the feedback line, then the celebration preview link.
  h.actions.Children.Add(h.accountCard);h.actions.Children.Add(h.accountExpander);h.actions.Children.Add(partnerExpander);h.actions.Children.Add(h.offer);h.billing.Children.Add(manageSubscription);var finalRow=new StackPanel{Orientation=Orientation.Horizontal,Spacing=9};finalRow.Children.Add(refresh);finalRow.Children.Add(h.billing);h.actions.Children.Add(finalRow);h.actions.Children.Add(h.feedback);h.actions.Children.Add(Ui.Flat(Localization.T("Preview activation celebration"),h.CelebrationClicked));
  // Three-row frame: a fixed header, a body that scrolls and takes the remaining height, and a
  // fixed footer. Horizontal scrolling is disabled, so wrapped text is limited to the dialog
  // width.
  var frame=new Grid{RowDefinitions=new RowDefinitions("Auto,*,Auto")};var header=new Grid{ColumnDefinitions=new ColumnDefinitions("Auto,*,Auto"),ColumnSpacing=10,Margin=new Thickness(24,18)};header.Children.Add(Ui.Icon("paw",24,Ui.Coral));var title=Ui.Text(Localization.T("Your TORTERIX"),17);title.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(title,1);header.Children.Add(title);var sub=Ui.Text(Localization.T("ACCOUNT & LICENCE"),8,Ui.Muted);sub.LetterSpacing=1;sub.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(sub,2);header.Children.Add(sub);frame.Children.Add(Ui.LineBorder(header));var body=Ui.Column(h.pass,h.actions);body.Spacing=20;body.Margin=new Thickness(24,20);var bodyScroll=new ScrollViewer{Content=body,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};Grid.SetRow(bodyScroll,1);frame.Children.Add(bodyScroll);var footer=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),ColumnSpacing=14,Margin=new Thickness(24,14)};
  var licenceLine=Ui.Text(Localization.T("Your downloaded mail stays yours — readable and exportable."),11,Ui.Muted);licenceLine.TextWrapping=TextWrapping.Wrap;var licenceLinks=Ui.Column(licenceLine,Ui.Flat(Localization.T("Pricing & pack examples"),()=>WindowsDesktop.Open("https://vendor.example/pricing/")));licenceLinks.Spacing=3;footer.Children.Add(licenceLinks);var ok=Ui.Button(Localization.T("Close"),h.CloseClicked,false);ok.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(ok,1);footer.Children.Add(ok);
  // Only the footer's top edge gets a border line, which separates it from the scrolling body.
  var footerBorder=new Border{Background=Ui.Pale,BorderBrush=Ui.Line,BorderThickness=new Thickness(0,1,0,0),Child=footer};Grid.SetRow(footerBorder,2);frame.Children.Add(footerBorder);dialog.Content=frame;
  // The redraw is the membership-change hook only while this dialog is open. Closing the dialog
  // clears the hook and the single-instance field, so the next call builds a fresh dialog.
  membershipChanged=h.Render;StartMembershipMonitor();dialog.Closed+=h.Closed;h.Render();await dialog.ShowDialog(from??this);
 }

 /// <summary>
 /// The entry points the membership dialog's controls use; each action runs under the handler's
 /// busy guard.
 /// </summary>
 private sealed partial class MembershipDialogHandler
 {
  /// <summary>
  /// Each async entry point passes a method group to RunBusyActionAsync and awaits it.
  /// </summary>
  internal async void RequestCodeClicked()=>await RunBusyActionAsync(SendMembershipCode);
  internal async void VerifyClicked()=>await RunBusyActionAsync(VerifyMembershipAccount);
  /// <summary>
  /// Runs directly, outside RunBusyActionAsync, as do the celebration and close entry points.
  /// </summary>
  internal void ExistingLicenceClicked()=>ReadyMembershipAccount();
  internal async void StandardClicked()=>await RunBusyActionAsync(StartStandardPurchase);
  internal async void VipClicked()=>await RunBusyActionAsync(StartVipPurchase);
  internal async void RefreshClicked()=>await RunBusyActionAsync(RefreshMembershipAfterPurchase);
  internal async void ManageClicked()=>await RunBusyActionAsync(ManageMembershipBilling);
  internal void CelebrationClicked()=>ClaimRewarded();
  internal void CloseClicked()=>CloseMembership();
  /// <summary>
  /// This is the method placed in membershipChanged while the dialog is open.
  /// </summary>
  internal void Render()=>AccountMenu();
  /// <summary>
  /// Has the EventHandler signature, so it can be attached straight to the dialog's Closed event.
  /// </summary>
  internal void Closed(object? sender,EventArgs e)=>ClearMemberDialog(sender,e);
 }

 /// <summary>
 /// Replaces the live settings with an offline, silent profile and installs a network policy that
 /// counts every attempt and refuses it. It then saves a single fixture account with one Inbox
 /// folder to the vault and store before showing the workspace. Check throws on the first failed
 /// label, so the first mismatch ends the run in the catch block.
 /// </summary>
 private async Task RunMenuOrganizationQa(){var checks=new List<string>();var networkAttempts=0;try{settings=new UserSettings{Offline=true,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,Sound=false,SetupComplete=true};store.Settings=settings;engine.NetworkAccessPolicy=()=>{networkAttempts++;return"Network access is disabled during the fixture-only menu-organisation check.";};var account=new MailAccount{Id="menu-fixture",Name="Menu fixture",Email="menu@example.invalid",Provider="imap",Default=true};accounts=[account];vault.Save(accounts);store.SaveFolders(account.Id,[new MailFolder(account.Id,"INBOX","Inbox","inbox",0)]);ShowWorkspace();Width=1000;Height=700;Title="TORTERIX — MENU REVIEW · fictional data";await Task.Delay(250);void Check(bool pass,string label){if(!pass)throw new InvalidOperationException(label);checks.Add(label);}
  // Each null marks where the menu is expected to show a separator.
  string?[] expectedTopLevel=["Email accounts…","Contacts / address book…","Message rules & blocked senders…","Sender cleanup…","AI Spam Guardian…","Verification code courier…","Outbox & pending actions…",null,"Notifiers & sounds","Stationery & signatures","Character packs",null,"Language…","Windows startup & tray…","Options…","Check for updates…"];
  var expectedGroups=new Dictionary<string,string[]>{["Notifiers & sounds"]=["Choose notifier…","Animate notifier","Notification sounds…","Character gallery…"],["Stationery & signatures"]=["Stationery & greeting cards…","My stationery…","Signatures…","Send effects…","Corporate Design Pack…"],["Character packs"]=["After Dark pack…","Superheroes pack…","Hollywood Scandals pack…"]};
  // Switches to every available language in turn. For each one, all five primary names must have a
  // non-blank entry in that language's catalog.
  string[] primaryNames=["Notifiers & sounds","Stationery & signatures","Character packs","Hollywood Scandals pack…","Corporate Design Pack…"];string original=Localization.Language;foreach(var catalog in Localization.Languages){Localization.SetLanguage(catalog.Code);var translations=Localization.ReadCatalog(catalog.Code);Check(primaryNames.All(key=>translations.TryGetValue(key,out var value)&&!string.IsNullOrWhiteSpace(value)),catalog.Code+": all new menu labels have translations");
   // The Tools menu is rebuilt with BuildMenu for each language and found by its localised
   // "_Tools" header. Null entries in the expected list become "---" before the comparison.
   var toolsMenu=BuildMenu().Items.OfType<MenuItem>().Single(m=>Equals(m.Header,Localization.T("_Tools")));var expectedTop=expectedTopLevel.Select(x=>x is null?"---":Localization.T(x)).ToArray();Check(labels(toolsMenu).SequenceEqual(expectedTop),catalog.Code+": main Tools menu order and separators");
   foreach(var group in expectedGroups)Check(labels(child(toolsMenu,group.Key)).SequenceEqual(group.Value.Select(Localization.T)),catalog.Code+": "+group.Key+" commands are preserved and grouped");
   // A submenu counts as the number of its child items and a plain command counts as one. Worked
   // example: 11 plain commands, plus 4 + 5 + 3 grouped commands, gives 23. Separators are not
   // MenuItems, so they are not counted.
   int reachable(MenuItem item)=>item.Items.OfType<MenuItem>().Any()?item.Items.OfType<MenuItem>().Count():1;Check(toolsMenu.Items.OfType<MenuItem>().Sum(reachable)==23,catalog.Code+": all 23 original commands remain reachable");}
  // Restores the user's language, so the dialog titles below are matched in that language.
  Localization.SetLanguage(original);
  // The window's own menu is taken from the root grid rather than from BuildMenu, so the clicks
  // below go through the menu the user actually sees.
  var root=(Grid)this.root.Children[0];var menu=root.Children.OfType<Menu>().Single();var rootTools=menu.Items.OfType<MenuItem>().Single(m=>Equals(m.Header,Localization.T("_Tools")));
  // child uses Single, so a missing or repeated header throws, and that exception is recorded as a
  // failed report.
  static string[] labels(MenuItem menu)=>menu.Items.OfType<object?>().Select(item=>item is null?"---":((MenuItem)item).Header?.ToString()??"").ToArray();static MenuItem child(MenuItem menu,string header)=>menu.Items.OfType<MenuItem>().Single(m=>Equals(m.Header,Localization.T(header)));
  // The parent submenu is opened and given time to realise before the click is raised. The test
  // then waits for a modal window whose title matches the localised title exactly.
  // Polls about five seconds for a window the finder returns and the match accepts.
  async Task<T> WaitUntil<T>(Func<T?> find,Func<T,bool> match) where T:class{for(int i=0;i<200;i++){if(find() is {} found&&match(found))return found;await Task.Delay(25);}throw new TimeoutException("The expected dialog did not open.");}
  // Passes only if the newest owned window, within the polling window, has exactly the localised
  // title and is visible. Each dialog is closed and given a short pause before the next step.
  async Task Exercise(MenuItem parent,string header,string title){var m=child(parent,header);m.IsSubMenuOpen=true;await Task.Delay(150);m.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));var dialog=await WaitUntil(()=>OwnedWindows.LastOrDefault(),w=>string.Equals(w.Title,Localization.T(title),StringComparison.Ordinal));Check(dialog.IsVisible,title);dialog.Close();await Task.Delay(30);}
  // Exercises one top-level command and one command from each of the three groups, in this order.
  await Exercise(rootTools,"Language…","Language");await Exercise(child(rootTools,"Notifiers & sounds"),"Notification sounds…","Notification sounds");await Exercise(child(rootTools,"Stationery & signatures"),"Signatures…","Your signatures");await Exercise(child(rootTools,"Character packs"),"After Dark pack…","After Dark — cosplay collection");
  // The network count is checked only after the dialogs have run. The window is then shrunk to
  // 760×560 and the open Tools menu is captured as "menu-small" before the passing report is
  // written.
  Check(networkAttempts==0,"Menu checks made no external mail connection");Width=760;Height=560;await Task.Delay(150);rootTools.IsSubMenuOpen=true;await Task.Delay(250);await NativeQa.Capture(this,profile,"menu-small",1);rootTools.IsSubMenuOpen=false;File.WriteAllText(Path.Combine(profile,"menu-organization-report.json"),Json.Write(new{all=true,checks,freshSetup=false,networkAttempts,realEmailSent=false}));
  // After a pass the process exits with code 0 unless the "--qa-menu-review" argument is present.
  // Any exception overwrites the report with all=false and the error text, then exits with code 1.
  if(!Program.Args.Contains("--qa-menu-review"))Environment.Exit(0);}catch(Exception error){File.WriteAllText(Path.Combine(profile,"menu-organization-report.json"),Json.Write(new{all=false,checks,error=error.ToString(),freshSetup=false,networkAttempts,realEmailSent=false}));Environment.Exit(1);}}

 /// <summary>
 /// Removes the previous preview buttons from the toolbar, stores the new list (null becomes an
 /// empty array), and adds the new buttons. The stored list is replaced even when there is no
 /// toolbar, in which case only the list changes.
 /// </summary>
 private void SetPreviewMessageTools(IReadOnlyList<Button>? next=null){if(previewToolbar!=null)foreach(var button in previewTools)previewToolbar.Children.Remove(button);previewTools=next??Array.Empty<Button>();if(previewToolbar!=null)foreach(var button in previewTools)previewToolbar.Children.Add(button);}
}
