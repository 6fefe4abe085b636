/*
 * Builds the account and licence dialog as a single instance; a second call only activates the
 * open one. The layout has a header, a scrolling body with a `pass` border above an `actions`
 * panel, and a footer. Requesting or verifying a code hides `actions` and places a code field in
 * `pass`. Purchase, refresh, referral and billing buttons hand their work to helper methods with
 * two callbacks that flip `busy`. While the dialog is open, membershipChanged points at RenderList
 * and the membership monitor is started; the Closed handler clears both references.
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

// Another MembershipDialog: it signs in, buys and applies referrals through an API the core's
// MembershipClient does not have (SendSignInCodeAsync, ApiPartnerAttribution, Paddle management,
// CompactField, ErrorSink, UserMessageException). MainWindow.MembershipDialog.cs builds the dialog on its compiled
// state class MembershipDialogHandler (MainWindow.MailScopes.cs / MainWindow.MembershipDialogHandler.cs), which works on the core client.
public sealed partial class MainWindow:Window
{
 private async Task MembershipDialogOlder(Window? from=null){
  // The dialog reference is stored before the content is built, so a re-entrant call only
  // activates this window.
  if(membershipDialog!=null){membershipDialog.Activate();return;}var dialog=Dialog(Localization.T("Your TORTERIX — account & licence"),680,700);
  membershipDialog=dialog;var client=membership;var pass=new Border();var feedback=Ui.Text("",12,Ui.Blue);feedback.TextWrapping=TextWrapping.Wrap;var actions=new StackPanel{Spacing=16};
  // `challenge` records the email the sign-in code went to; `busy` and `purchasing` are captured
  // by the handlers below.
  var sign=new StackPanel{Spacing=10};var email=Ui.Input(Localization.T("Your account email"));var code=Ui.Input(Localization.T("Six-digit sign-in code"));var transfer=new CheckBox{Content=Localization.T("Move my membership from another computer if needed"),FontSize=11};string? challenge=null;bool busy=false,purchasing=false;
  var partnerCode=Ui.Input(Localization.T("App code or partner referral code"));partnerCode.MaxLength=64;var partnerStatus=Ui.Text("",12,Ui.Blue);partnerStatus.TextWrapping=TextWrapping.Wrap;
  var partnerHelp=Ui.Text(Localization.T("A partner introduced you to TORTERIX? Enter their code or get an app code from your referral link. Verify your account to apply it."),12,Ui.Muted);partnerHelp.TextWrapping=TextWrapping.Wrap;var partner=new StackPanel{Spacing=8};partner.Children.Add(partnerHelp);partner.Children.Add(partnerCode);
  var partnerExpander=new Expander{Header=Localization.T("Partner referral (optional)"),HorizontalAlignment=HorizontalAlignment.Left,HorizontalContentAlignment=HorizontalAlignment.Left,Content=partner};
  // Each callback inverts `busy`, so a start call followed by an end call returns it to its
  // earlier value.
  partner.Children.Add(Ui.Button(Localization.T("Apply referral code"),async()=>await ApplyPartnerReferralAsync(client,dialog,partnerCode,partnerStatus,pass,()=>{busy=!busy;},()=>{busy=!busy;},lifetime.Token),false));
  partner.Children.Add(Ui.Flat(Localization.T("Get my code from the referral website"),()=>WindowsDesktop.Open("https://licensing.vendor.example/partners/connect")));
  partner.Children.Add(partnerStatus);partner.Children.Add(PartnerAccountLinks(client,lifetime.Token));
  // With no billing offer loaded, the VIP offer counts as introductory.
  var accountHelp=Ui.Text("",12,Ui.Muted);accountHelp.TextWrapping=TextWrapping.Wrap;string purchaseTier="standard";var vipIntroductory=client?.LastBillingOffer?.Vip?.Introductory??true;
  Button? requestCode=null,verifyAccount=null,activate=null,existingLicence=null,vipActivate=null;TextBlock? vipAmount=null,vipTerms=null,vipYear=null,vipRegular=null;TextBlock accountLabel=Ui.Text("",13);accountLabel.TextWrapping=TextWrapping.Wrap;
  var accountCard=new Border{Padding=new Thickness(15),BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Child=Ui.Column(Ui.Text(Localization.T("YOUR ACCOUNT"),9,Ui.Muted),accountLabel)};
  // The sign-in section starts expanded only when the membership mode is "expired" or "setup".
  var accountExpander=new Expander{Header=Localization.T("Already have a licence? Sign in"),HorizontalAlignment=HorizontalAlignment.Left,HorizontalContentAlignment=HorizontalAlignment.Left,Content=sign,IsExpanded=MembershipView.Mode is "expired" or "setup"};
  var offer=new StackPanel{Spacing=9};var billing=new StackPanel{Orientation=Orientation.Horizontal,Spacing=9};
  // Sends the code with the partner code as attribution, then clears that field. On success it
  // hides `actions`, shows the code field in `pass` and focuses the TextBox at index 1 of the
  // panel CompactField returns. A UserMessageException is shown as is. Cancellation is silent and
  // leaves the button disabled. Other errors are recorded under "membership.requestCode".
  requestCode=Ui.Button(Localization.T("Email me a sign-in code"),async()=>{busy=true;requestCode.IsEnabled=false;feedback.Text=Localization.T("Checking your account…");pass.Child=null;try{await client!.SendSignInCodeAsync(email.Text??"",new ApiPartnerAttribution(partnerCode.Text));partnerCode.Text="";challenge=email.Text;actions.IsVisible=false;feedback.Text=string.Format(Localization.T("If that email can sign in, a six-digit code has been sent to {0}."),challenge??"");pass.Child=CompactField(Localization.T("Account code"),code);((TextBox)((StackPanel)pass.Child).Children[1]).Focus();}catch(UserMessageException error){feedback.Text=error.Message;requestCode.IsEnabled=true;}catch(OperationCanceledException){}catch(Exception error){ErrorSink.Record("membership.requestCode",error);feedback.Text=string.Format(Localization.T("Could not send the code: {0}"),error.Message);requestCode.IsEnabled=true;}busy=false;},false);
  // Like the request handler, but it asks the client for an account verification code, clears the
  // email box and shows a fixed message on general failure.
  verifyAccount=Ui.Button(Localization.T("Verify account"),async()=>{busy=true;verifyAccount.IsEnabled=false;feedback.Text=Localization.T("Checking your account…");pass.Child=null;try{await client!.SendAccountVerificationCodeAsync();challenge=email.Text;actions.IsVisible=false;email.Text="";feedback.Text=Localization.T("A special TORTERIX account checking code has been sent to your inbox.");pass.Child=CompactField(Localization.T("Account checking code"),code);((TextBox)((StackPanel)pass.Child).Children[1]).Focus();}catch(UserMessageException error){feedback.Text=error.Message;verifyAccount.IsEnabled=true;}catch(OperationCanceledException){}catch(Exception error){ErrorSink.Record("membership.accountCode",error);feedback.Text=Localization.T("The account checking email could not be sent right now. Please try again later.");verifyAccount.IsEnabled=true;}busy=false;},false);
  existingLicence=Ui.Flat(Localization.T("Already have a licence? Sign in"),()=>{accountExpander.IsExpanded=true;((TextBox)sign.Children[0]).Focus();});
  sign.Children.Add(accountHelp);sign.Children.Add(email);sign.Children.Add(requestCode);sign.Children.Add(code);sign.Children.Add(transfer);sign.Children.Add(verifyAccount);sign.Children.Add(existingLicence);
  // The two purchase buttons differ only in the tier string passed: "standard" here, "vip" below.
  activate=Ui.Button(Localization.T("Activate annual membership · US$45/year"),async()=>{await StartMembershipPurchaseAsync(client,dialog,partnerCode,pass,"standard",()=>{busy=!busy;},()=>{busy=!busy;},lifetime.Token);},true);
  vipActivate=Ui.Button(Localization.T("Choose Premium VIP · US$65 first year"),async()=>{await StartMembershipPurchaseAsync(client,dialog,partnerCode,pass,"vip",()=>{busy=!busy;},()=>{busy=!busy;},lifetime.Token);},true);
  var offerTitle=Ui.Text(Localization.T("Your whole crew. One membership."),22);offerTitle.TextWrapping=TextWrapping.Wrap;var price=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};
  // The struck-through regular price sits beside the first-year amount in the same horizontal row.
  vipRegular=Ui.Text("US$99",16,Ui.Muted);vipRegular.TextDecorations=TextDecorations.Strikethrough;vipRegular.VerticalAlignment=VerticalAlignment.Center;price.Children.Add(vipRegular);
  vipAmount=Ui.Text("US$65",30,Ui.Coral);price.Children.Add(vipAmount);vipYear=Ui.Text(Localization.T("FIRST YEAR"),9,Ui.Muted);vipYear.VerticalAlignment=VerticalAlignment.Center;price.Children.Add(vipYear);
  var offerBody=Ui.Text(Localization.T("TORTERIX + After Dark + Superheroes + Hollywood Scandals. All character packs included. Corporate custom stationery is separate."),12,Ui.Muted);offerBody.TextWrapping=TextWrapping.Wrap;
  vipTerms=Ui.Text(Localization.T("US$65 first year, then US$99/year automatically until canceled. Manage renewal anytime."),11,Ui.Muted);vipTerms.TextWrapping=TextWrapping.Wrap;
  // The offer card background is chosen by whether settings.Theme is "dark".
  offer.Children.Add(new Border{Background=Brush.Parse(settings.Theme=="dark"?"#213746":"#FFF4EE"),BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(20),Child=Ui.Column(Ui.Text(Localization.T("PREMIUM VIP · SIGNUP OFFER"),10,Ui.Coral),offerTitle,price,offerBody,vipActivate,vipTerms)});
  offer.Children.Add(Ui.Text(Localization.T("A happy inbox. All year."),17));
  var standardTerms=Ui.Text(Localization.T("Standard adds more mailboxes, stationery, notifiers, Gallery characters, AI Spam Guardian and encrypted backup. US$45 per year. Optional character packs are separate."),12,Ui.Muted);standardTerms.TextWrapping=TextWrapping.Wrap;offer.Children.Add(standardTerms);offer.Children.Add(activate);
  // The dialog closes after the verification helper returns, whatever its outcome.
  var refresh=Ui.Button(Localization.T("Refresh licence"),async()=>{await VerifyAndOpenWorkspaceAsync(client,dialog,pass,()=>{busy=!busy;},()=>{busy=!busy;},lifetime.Token);dialog.Close();},false);
  // A paid or trial member keeps `purchaseTier`, which starts as "standard". Otherwise the tier is
  // "vip" while the offer is introductory and "standard" when it is not.
  var manageSubscription=Ui.Button(Localization.T("Manage membership"),async()=>{purchaseTier=MembershipView.PaidOrTrial?purchaseTier:vipIntroductory?"vip":"standard";await ManagePaddleSubscriptionAsync(client,dialog,purchaseTier,pass,()=>{busy=!busy;},()=>{busy=!busy;},lifetime.Token);},false);ToolTip.SetTip(manageSubscription,Localization.T("Manage billing, renewal or cancellation securely."));
  actions.Children.Add(accountCard);actions.Children.Add(accountExpander);actions.Children.Add(partnerExpander);actions.Children.Add(offer);billing.Children.Add(manageSubscription);var finalRow=new StackPanel{Orientation=Orientation.Horizontal,Spacing=9};finalRow.Children.Add(refresh);finalRow.Children.Add(billing);actions.Children.Add(finalRow);actions.Children.Add(feedback);actions.Children.Add(Ui.Flat(Localization.T("Preview activation celebration"),()=>Celebrate(dialog,Localization.T("TORTERIX is ready"),Localization.T("Everything is ready for your inbox."),true)));
  // Rows Auto,*,Auto give header, scrolling body and footer. Horizontal scrolling is disabled so
  // wrapped text fits the width.
  var frame=new Grid{RowDefinitions=new RowDefinitions("Auto,*,Auto")};var header=new Grid{ColumnDefinitions=new ColumnDefinitions("Auto,*,Auto"),ColumnSpacing=10,Margin=new Thickness(24,18)};header.Children.Add(Ui.Icon("paw",24,Ui.Coral));var title=Ui.Text(Localization.T("Your TORTERIX"),17);title.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(title,1);header.Children.Add(title);var sub=Ui.Text(Localization.T("ACCOUNT & LICENCE"),8,Ui.Muted);sub.LetterSpacing=1;sub.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(sub,2);header.Children.Add(sub);frame.Children.Add(Ui.LineBorder(header));var body=Ui.Column(pass,actions);body.Spacing=20;body.Margin=new Thickness(24,20);var bodyScroll=new ScrollViewer{Content=body,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};Grid.SetRow(bodyScroll,1);frame.Children.Add(bodyScroll);var footer=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),ColumnSpacing=14,Margin=new Thickness(24,14)};
  var licenceLine=Ui.Text(Localization.T("Your downloaded mail stays yours — readable and exportable."),11,Ui.Muted);licenceLine.TextWrapping=TextWrapping.Wrap;var licenceLinks=Ui.Column(licenceLine,Ui.Flat(Localization.T("Pricing & pack examples"),()=>WindowsDesktop.Open("https://vendor.example/pricing/")));licenceLinks.Spacing=3;footer.Children.Add(licenceLinks);var ok=Ui.Button(Localization.T("Close"),()=>dialog.Close(),false);ok.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(ok,1);footer.Children.Add(ok);
  var footerBorder=new Border{Background=Ui.Pale,BorderBrush=Ui.Line,BorderThickness=new Thickness(0,1,0,0),Child=footer};Grid.SetRow(footerBorder,2);frame.Children.Add(footerBorder);dialog.Content=frame;
  // The change callback and monitor are registered before the modal is shown, and RenderMembership
  // fills the view first. Awaiting ShowDialog keeps this method pending until the dialog closes.
  membershipChanged=RenderList;StartMembershipMonitor();dialog.Closed+=(_,_)=>{membershipChanged=null;membershipDialog=null;};RenderMembership();await dialog.ShowDialog(from??this);
 }
}
