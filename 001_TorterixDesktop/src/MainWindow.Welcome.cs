/*
 * Builds the first-run welcome page, sizes and centres the window on its screen, and builds the
 * main menu bar. ShowWelcome hides the command bar, then builds a brand header, a story column
 * with three numbered steps and a portrait, and a panel with buttons that start account setup,
 * backup restore and, without subscription features, sign-in. The page goes into body inside a
 * vertical-only ScrollViewer, and its two bitmaps are disposed once it leaves the visual tree.
 * FitWorkingArea clamps the window to the screen's working area and centres it. BuildMenu also
 * stores the drafts entry in the savedDraftsMenu field.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Linq;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window
{
	/// <summary>
	/// Each call builds a new control tree and replaces body.Child. The page it replaced is
	/// therefore detached, which runs that page's bitmap cleanup handler.
	/// </summary>
	void ShowWelcome()
	{
		// The welcome page owns the full application canvas, so the command bar rows are hidden.
		root.RowDefinitions[0].Height=new GridLength(0);
		root.RowDefinitions[1].Height=new GridLength(0);
		// The first two children are hidden as well as their rows collapsed, so nothing from the
		// command bar shows or takes input behind the welcome page.
		root.Children[0].IsVisible=false;
		root.Children[1].IsVisible=false;

		// ink is used for headings and the current-step badge, quiet for secondary text.
		var ink=Brush.Parse("#294D3E");var quiet=Brush.Parse("#6D806B");
		// Row 0 is a fixed 86-unit brand bar and row 1 takes the remaining height for the content
		// grid.
		var page=new Grid{RowDefinitions=new RowDefinitions("86,*"), Background=Brush.Parse("#F5F7F0"), Margin=new Thickness(0)};
		// Columns: 48 for the logo, the remaining width for the wordmark, and Auto so the language
		// button keeps its natural width at the right.
		var brand=new Grid{ColumnDefinitions=new ColumnDefinitions("48,*,Auto"), Margin=new Thickness(38,20,38,18)};
		// The logo bitmap is disposed together with the portrait when the page leaves the visual
		// tree.
		var icon=new Bitmap(Path.Combine(AppContext.BaseDirectory,"assets","logo.png"));
		brand.Children.Add(new Image{Source=icon,Width=39,Height=39,HorizontalAlignment=HorizontalAlignment.Left});
		var word=new StackPanel{Spacing=1};word.Children.Add(Ui.Text(Localization.T("torterix"),29,ink));
		var tagline=Ui.Text(Localization.T("A LITTLE MORE PERSONAL."),7,quiet);tagline.LetterSpacing=1.1;word.Children.Add(tagline);
		Grid.SetColumn(word,1);brand.Children.Add(word);
		// Localization.Language must match the Code of one entry in Localization.Languages,
		// because First throws when nothing matches.
		var language=Ui.Flat("🌐  "+Localization.Languages.First(l=>l.Code==Localization.Language).NativeName,()=>LanguageDialog());
		language.LetterSpacing=1;language.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(language,2);
		// brand gets no row set, so it lands in row 0.
		brand.Children.Add(language);page.Children.Add(Ui.LineBorder(brand,Brushes.Transparent));

		// The story column is fixed at 300 units. The connect panel takes the remaining width, 40
		// units further right.
		var content=new Grid{ColumnDefinitions=new ColumnDefinitions("300,*"),ColumnSpacing=40,Margin=new Thickness(38,35,38,30)};
		var story=new StackPanel{Spacing=23};
		// The same HasSubscriptionFeatures flag also picks the intro text and the step-2 detail,
		// and decides whether the sign-in link appears.
		var kicker=Ui.Text(Localization.T(HasSubscriptionFeatures?"YOUR MAIL. A LITTLE MORE YOU.":"TORTERIX FREE"),9,quiet);kicker.FontWeight=FontWeight.SemiBold;kicker.LetterSpacing=1;story.Children.Add(kicker);
		var headline=Ui.Text(Localization.T("Every great hello\nstarts here."),34,ink);headline.FontWeight=FontWeight.SemiBold;headline.LineHeight=40;story.Children.Add(headline);
		var intro=Ui.Text(Localization.T(HasSubscriptionFeatures?"First, bring your email home.\nThen meet your new delivery crew.":"Send and receive mail with one account, Butler Bob and Pip. Upgrade whenever you want more."),14,quiet);intro.LineHeight=24;intro.TextWrapping=TextWrapping.Wrap;story.Children.Add(intro);
		var steps=new StackPanel{Spacing=17};
		// Captions and details are passed through Localization.T inside the loop. The tokens are
		// shown as given.
		foreach(var item in new(string Token,string Caption,string Detail)[]{("1","Your email account","Keep the address you already love."),("2","Your animal notifier",HasSubscriptionFeatures?"Choose who brings the good news.":"Butler Bob"),("3","Your happy inbox","Your mail, saved on your computer.")})
		{
			var line=new Grid{ColumnDefinitions=new ColumnDefinitions("42,*")};
			// Only step "1" is drawn filled, with white text on an ink badge, marking it as the
			// current step. Steps "2" and "3" get a transparent badge with quiet text, and all
			// three keep the same outline.
			var token=Ui.Text(item.Token,12,item.Token=="1"?Brushes.White:quiet);token.HorizontalAlignment=HorizontalAlignment.Center;token.VerticalAlignment=VerticalAlignment.Center;
			var badge=new Border{Width=32,Height=32,CornerRadius=new CornerRadius(16),Background=item.Token=="1"?ink:Brushes.Transparent,BorderBrush=Brush.Parse("#CDDAC3"),BorderThickness=new Thickness(1),Child=token};
			line.Children.Add(badge);
			var words=new StackPanel{Spacing=5};var caption=Ui.Text(Localization.T(item.Caption),12,ink);caption.FontWeight=FontWeight.SemiBold;words.Children.Add(caption);words.Children.Add(Ui.Text(Localization.T(item.Detail),10,quiet));
			Grid.SetColumn(words,1);line.Children.Add(words);steps.Children.Add(line);
		}
		story.Children.Add(steps);
		// MediaPath resolves the portrait from a path relative to the media location. The bitmap
		// is disposed in the detach handler below.
		var butler=new Bitmap(MediaPath("assets/notifiers/incredimail-retro/butler-bob/portrait.png"));
		story.Children.Add(new Image{Source=butler,Width=154,Height=160,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left});
		content.Children.Add(story);

		var frame=new StackPanel{Margin=new Thickness(29),Spacing=22};
		var connectTitle=Ui.Text(Localization.T("STEP 1 OF 3 · CONNECT YOUR EMAIL"),9,quiet);connectTitle.LetterSpacing=1;frame.Children.Add(connectTitle);
		var connectHeading=Ui.Text(Localization.T("Your address. We’ll do the rest."),27,ink);
		connectHeading.FontWeight=FontWeight.SemiBold;
		connectHeading.TextWrapping=TextWrapping.Wrap;
		frame.Children.Add(connectHeading);
		frame.Children.Add(new Border{Height=1,Background=Brush.Parse("#E0E6D8")});
		var connectDetail=Ui.Text(Localization.T("Connect the email address you already use. TORTERIX finds your provider’s secure settings and brings your messages onto this computer."),14,quiet);
		connectDetail.TextWrapping=TextWrapping.Wrap;
		connectDetail.LineHeight=24;
		frame.Children.Add(connectDetail);
		// The primary action stretches across the whole panel width at 44 units high and starts
		// AddAccount.
		var connect=Ui.Button(Localization.T("Connect your email"),()=>AddAccount(),true);connect.HorizontalAlignment=HorizontalAlignment.Stretch;connect.Height=44;connect.FontSize=14;frame.Children.Add(connect);
		frame.Children.Add(Ui.Button(Localization.T("Restore a complete TORTERIX backup"),()=>BackupDialog(),false));
		// Users who already have subscription features get no sign-in link.
		if(!HasSubscriptionFeatures) frame.Children.Add(Ui.Flat(Localization.T("Already have a licence? Sign in"),()=>MembershipDialog()));
		var privacy=Ui.Text(Localization.T("Your mail. Your computer.\nDownloaded emails, attachments and settings stay in your local TORTERIX mail file."),12,quiet);
		privacy.TextWrapping=TextWrapping.Wrap;privacy.LineHeight=21;
		frame.Children.Add(new Border{Background=Brush.Parse("#F5F8F2"),Padding=new Thickness(16),CornerRadius=new CornerRadius(8),Child=privacy});
		var panel=new Border{CornerRadius=new CornerRadius(15),BorderBrush=Brush.Parse("#DAE2D2"),BorderThickness=new Thickness(1),Background=Brushes.White,VerticalAlignment=VerticalAlignment.Top,Child=frame};
		// With horizontal scrolling disabled, the ScrollViewer limits the page to the viewport
		// width, so wrapped text reflows instead of scrolling sideways and only vertical scrolling
		// remains.
		Grid.SetColumn(panel,1);content.Children.Add(panel);Grid.SetRow(content,1);page.Children.Add(content);body.Child=new ScrollViewer{Content=page,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
		// Both bitmaps are created on every ShowWelcome call, so releasing them on detach keeps
		// repeated visits from accumulating undisposed images.
		page.DetachedFromVisualTree+=delegate { butler.Dispose(); icon.Dispose(); };
	}
	void FitWorkingArea()
	{
		// Maximised, minimised and full-screen windows are left alone; only a normal window is
		// resized and moved.
		if(WindowState!=WindowState.Normal)return;
		// Falls back to the primary screen when the window's screen is unknown, and gives up if
		// there is no screen at all.
		var screen=Screens.ScreenFromWindow(this)??Screens.Primary;if(screen is null)return;
		var area=screen.WorkingArea;var scale=screen.Scaling;
		// Keep default macOS/desktop startup comfortably inside fractional desktop insets.
		var availableWidth=Math.Max(320,(area.Width-32)/scale);var availableHeight=Math.Max(240,(area.Height-64)/scale);
		// The minimum size of 760×560 is lowered on small screens so it never exceeds the
		// available space. In the 1.5 example above, it stays at 760×560.
		MinWidth=Math.Min(760,availableWidth);MinHeight=Math.Min(560,availableHeight);
		Width=Math.Min(Width,availableWidth);Height=Math.Min(Height,availableHeight);
		// Position is in physical pixels, so Width and Height are scaled back up. The extra 16 and
		// 40 pixels shift the window 8 left and 20 up. With area 1920×1080, a 1000×640 window and
		// scale 1.5, X=(1920-1500-16)/2=202 and Y=(1080-960-40)/2=40. Max(0) keeps the window from
		// starting before the area's origin.
		Position=new PixelPoint(area.X+Math.Max(0,(int)((area.Width-Width*scale-16)/2)),area.Y+Math.Max(0,(int)((area.Height-Height*scale-40)/2)));
	}
	/// <summary>
	/// Gives other code in the assembly a way to call the private FitWorkingArea.
	/// </summary>
	internal void QaFitWorkingArea() => FitWorkingArea();
	/// <summary>
	/// Every caption goes through Localization.T, and the underscore in each top-level header marks
	/// its access key. Shortcuts such as "Ctrl+N" are only caption text here; no key gesture is
	/// bound in this method.
	/// </summary>
	Menu BuildMenu()
	{
		// Each entry runs its action from a Click handler. Submenus are built through Menu, not
		// through this helper.
		MenuItem Item(string caption,Action action){var m=new MenuItem{Header=caption};m.Click+=delegate{action();};return m;}
		// The drafts entry is kept in the savedDraftsMenu field, so the same MenuItem placed in
		// the File menu stays reachable through that field.
		savedDraftsMenu=Item(Localization.T("Saved drafts…"),()=>DraftsDialog());
		// The two Message list layouts write settings.Layout, assign the settings back to
		// store.Settings and rebuild through ShowWorkspace. Clearing search resets mailQuery to an
		// empty "all"/"newest" query, empties the search box, then reloads the rows. "Local mail
		// file…" shows store.Count in N0 format, so 12345 reads as 12,345 in English cultures.
		// "Mac help…" passes OpenPlatformHelp directly as the action.
		var bar=new Menu{Background=Ui.Canvas,FontSize=12};bar.ItemsSource=new MenuItem[]{Menu(Localization.T("_File"),Item(Localization.T("New message    Ctrl+N"),()=>Compose()),savedDraftsMenu,Item(Localization.T("Open / import .eml…"),()=>ImportMessages()),Item(Localization.T("Save message as…"),()=>ExportMessage()),Item(Localization.T("Save HTML…"),()=>ExportSelectedAs("html")),Item(Localization.T("Save JSON…"),()=>ExportSelectedAs("json")),Item(Localization.T("Print message…"),()=>PrintSelected()),new Separator(),Item(Localization.T("New folder…"),()=>NewFolder()),Item(Localization.T("Empty Trash…"),()=>EmptyTrashFromMenu()),Item(Localization.T("Backup & restore…"),()=>BackupDialog()),Item(Localization.T("Local mail file…"),()=>Info(Localization.T("Local mail file"),Localization.F($"{store.Count:N0} complete messages\n\n{store.FilePath}"))),Item(Localization.T("Work offline / online"),()=>ToggleOffline()),Item(Localization.T("Set as default mail app…"),()=>WindowsDesktop.Open("ms-settings:defaultapps?registeredAppUser=TORTERIX Native")),new Separator(),Item(Localization.T("Exit TORTERIX"),()=>CloseSafely())),Menu(Localization.T("_Edit"),Item(Localization.T("Select all messages"),()=>SelectAllMatchingMessages()),Item(Localization.T("Find downloaded mail    Ctrl+K"),()=>search.Focus()),Item(Localization.T("Add sender to contacts"),()=>AddSender()),Item(Localization.T("Blocked senders…"),()=>RulesAndBlocked())),Menu(Localization.T("_View"),Menu(Localization.T("Reading pane"),Item(Localization.T("Below messages"),()=>View("bottom")),Item(Localization.T("Beside messages"),()=>View("right")),Item(Localization.T("Hidden"),()=>View("hidden"))),Menu(Localization.T("Message list"),Item(Localization.T("Classic table"),()=>{settings.Layout="classic";store.Settings=settings;ShowWorkspace();}),Item(Localization.T("Conversation cards"),()=>{settings.Layout="modern";store.Settings=settings;ShowWorkspace();})),Item(Localization.T("Choose columns…"),()=>ColumnsDialog()),Item(Localization.T("Advanced search…"),()=>AdvancedSearch()),Item(Localization.T("Clear search & filters"),()=>{mailQuery=new MailQuery("", "all", "newest", null, null, null, null, false);search.Text=string.Empty;ReloadRows();}),Item(Localization.T("Skins & appearance…"),()=>AppearanceDialog())),Menu(Localization.T("_Tools"),Item(Localization.T("Email accounts…"),()=>AccountsDialog()),Item(Localization.T("Contacts / address book…"),()=>ContactsDialog()),Item(Localization.T("Message rules & blocked senders…"),()=>RulesAndBlocked()),Item(Localization.T("Sender cleanup…"),()=>SenderCleanupDialog()),Item(Localization.T("AI Spam Guardian…"),()=>AiSpamDialog()),Item(Localization.T("Verification code courier…"),()=>VerificationCourierDialog()),Item(Localization.T("Outbox & pending actions…"),()=>OutboxDialog()),new Separator(),Menu(Localization.T("Notifiers & sounds"),Item(Localization.T("Choose notifier…"),()=>ChooseNotifier()),Item(Localization.T("Animate notifier"),()=>ShowNotifier(1,true)),Item(Localization.T("Notification sounds…"),()=>SoundLibrary()),Item(Localization.T("Character gallery…"),()=>CartoonGallery())),Menu(Localization.T("Stationery & signatures"),Item(Localization.T("Stationery & greeting cards…"),()=>CreativeGallery()),Item(Localization.T("My stationery…"),()=>StationeryDialog(this,item=>Compose(customStationery:item))),Item(Localization.T("Signatures…"),()=>SignaturesDialog()),Item(Localization.T("Send effects…"),()=>Options("Send effects")),Item(Localization.T("Corporate Design Pack…"),()=>CorporateSettings())),Menu(Localization.T("Character packs"),Item(Localization.T("After Dark pack…"),()=>AfterDarkSettings()),Item(Localization.T("Superheroes pack…"),()=>AfterDarkSettings(heroes:true)),Item(Localization.T("Hollywood Scandals pack…"),()=>AfterDarkSettings(scandal:true))),new Separator(),Item(Localization.T("Language…"),()=>LanguageDialog()),Item(Localization.T("Windows startup & tray…"),()=>Options("Windows & tray")),Item(Localization.T("Options…"),()=>Options()),Item(Localization.T("Check for updates…"),()=>UpdateDialog())),Menu(Localization.T("_Message"),Item(Localization.T("Reply    Ctrl+R"),()=>Compose(reply:true)),Item(Localization.T("Reply all    Ctrl+Shift+R"),()=>Compose(reply:true,replyAll:true)),Item(Localization.T("Forward    Ctrl+F"),()=>Compose(forward:true)),Item(Localization.T("Mark as read"),()=>ReadSelected(true)),Item(Localization.T("Mark as unread"),()=>ReadSelected(false)),Item(Localization.T("Flag / unflag"),()=>FlagSelected()),Item(Localization.T("Move to folder…"),()=>PickDestination(false)),Item(Localization.T("Copy to folder…"),()=>PickDestination(true)),Item(Localization.T("Always move mail from this sender…"),()=>CreateSenderFolderRule()),Item(Localization.T("Archive"),()=>SpecialMove("archive")),Item(Localization.T("Delete / move to host Trash"),()=>DeleteSelected()),Item(Localization.T("Clean up this sender…"),()=>SenderCleanupDialog()),Item(Localization.T("Restore to Inbox"),()=>SpecialMove("inbox")),Item(Localization.T("Permanently delete…"),()=>PermanentDeleteSelected()),Item(Localization.T("Properties…"),()=>MessageProperties())),Menu(Localization.T("_Help"),Item(Localization.T("Mac help…"),OpenPlatformHelp),Item(Localization.T("Invite a friend…"),()=>InviteFriend()),Item(Localization.T("Membership & licence…"),()=>MembershipDialog()),Item(Localization.T("Diagnostics & logs…"),()=>DiagnosticsDialog()),Item(Localization.T("Check for updates…"),()=>UpdateDialog()),Item(Localization.T("TORTERIX website"),()=>WindowsDesktop.Open("https://torterix.example/")),Item(Localization.T("ADL Messenger"),()=>WindowsDesktop.Open("https://messenger.example/")),Item(Localization.T("About TORTERIX"),()=>AboutDialog()))};return bar;
	}
}
