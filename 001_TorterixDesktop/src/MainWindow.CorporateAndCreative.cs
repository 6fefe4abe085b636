/*
 * Builds the corporate design commission dialog and the creative gallery dialog, and holds helpers
 * for subscription gating, window fitting and QA runs. The corporate dialog creates its controls
 * and hands them to a CorporateDialogState, whose methods serve the buttons; a 25-second timer and
 * dialog activation both call that state to refresh. A cancellation source linked to the window
 * lifetime stops the button animation and is disposed once the modal dialog returns. The gallery
 * builds one shelf per kind and adds each to the shared stationeryShelves list so
 * RefreshStationeryShelves can reach it; closing the gallery removes and disposes those shelves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {

	/// <summary>
	/// Only one corporate dialog is built at a time. corporateDialog is set right after creation,
	/// so a second call made while this one is awaiting just activates the existing window.
	/// </summary>
	internal async Task CorporateSettings() {
		if (corporateDialog is { } open) {
			open.Activate();
			return;
		}
		var dialog = Dialog(Localization.T("Corporate Design Pack"), 950, 780, false);
		corporateDialog = dialog;
		dialog.MinWidth = 650;
		dialog.Background = Ui.Canvas;
		// Linked to the window lifetime, so shutting the app down also ends the Animate loop. The
		// finally block disposes it once the modal dialog returns or the UI build throws.
		var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		// The dialog's service steps (sign-in, verification, checkout, order refresh, delivered
		// stationery) and its polling stand in CorporateDialogState (MainWindow.CorporateDialogState.cs and MainWindow.CorporateDialogActions.cs),
		// which holds the controls built below.
		var state = new CorporateDialogState { main = this, dialog = dialog, cancel = cancel, chooseOrders = true };
		try {
			var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
			// The current profileGeneration is captured when the dialog opens and handed to the
			// state with the controls.
			var generation = profileGeneration;
			var status = CorporateText("", 12, Ui.Coral);
			status.TextWrapping = TextWrapping.Wrap;
			var orders = new StackPanel { Spacing = 12 };
			var controls = new StackPanel { Spacing = 13 };
			var signIn = new StackPanel { Spacing = 8 };
			// Restores the last saved brief stored under "corporate:brief". When nothing is
			// stored, all three fields start empty.
			var brief = store.GetState<CorporateBrief>("corporate:brief") ?? new CorporateBrief("", "", "");
			var business = Ui.Input(Localization.T("Your business name"), brief.Business);
			business.MaxLength = 160;
			business.Name = "CorporateBusiness";
			var website = Ui.Input("https://yourbusiness.com", brief.Website);
			website.MaxLength = 300;
			website.Name = "CorporateWebsite";
			var design = Ui.Input(Localization.T("Your colours, your style and the occasions for your five e-cards…"), brief.Brief);
			design.AcceptsReturn = true;
			design.TextWrapping = TextWrapping.Wrap;
			design.MinHeight = 95;
			design.MaxLength = 4000;
			design.Name = "CorporateBrief";
			// Copies each control's Name into its automation name so UI automation can locate the
			// three brief fields.
			foreach (var box in new[] { business, website, design }) {
				AutomationProperties.SetName(box, box.Name);
			}
			var email = Ui.Input(Localization.T("Your TORTERIX account email"));
			var code = Ui.Input(Localization.T("Six-digit sign-in code"));
			code.MaxLength = 6;
			string? challenge = null;
			var busy = false;
			object? offer = null;
			TextBlock ready = CorporateText(Localization.T("Sign in to submit your brief and see your corporate orders."), 12, Ui.Muted);
			ready.TextWrapping = TextWrapping.Wrap;
			Bitmap? example = null;
			Button? purchase = null;
			var tabs = new TabControl();
			var chooseOrders = true;
			// These fields must be filled before the dialog is shown, because the buttons below
			// call state methods that read them.
			state.timer = timer; state.generation = generation; state.status = status; state.orders = orders; state.controls = controls; state.signIn = signIn;
			state.business = business; state.website = website; state.brief = design; state.email = email; state.code = code; state.ready = ready; state.tabs = tabs;
			signIn.Children.Add(CorporateText(Localization.T("Your TORTERIX account"), 16));
			signIn.Children.Add(email);
			signIn.Children.Add(Ui.Button(Localization.T("Email me a sign-in code"), state.StartSignIn, false));
			signIn.Children.Add(code);
			signIn.Children.Add(Ui.Button(Localization.T("Verify account"), state.VerifyCode, false));
			var headerColumns = new Grid {
				ColumnDefinitions = new ColumnDefinitions("*,210"),
				ColumnSpacing = 25
			};
			var copy = Ui.Column(
				CorporateText(Localization.T("BLUEHARBOR STUDIO / CUSTOM BUSINESS DESIGN"), 9, Ui.Blue),
				CorporateText(Localization.T("Your brand. Beautifully sent."), 30),
				CorporateText(Localization.T("Three letterheads. Five complete e-cards. Ten matching stickers. Designed around your business."), 15),
				CorporateText(Localization.T("US$249 · one time"), 25, Ui.Coral),
				CorporateText(Localization.T("A custom design commission, with no annual pack renewal. Your TORTERIX app licence is separate."), 12, Ui.Muted)
			);
			headerColumns.Children.Add(copy);
			try {
				// state.example is assigned only after the bitmap loads. If the file is missing or
				// unreadable, it stays null and the header keeps just the text column.
				example = new Bitmap(MediaPath("assets/corporate/adl-letterhead-example.webp"));
				state.example = example;
				var image = new Image { Source = example, Width = 180, Height = 245, Stretch = Stretch.Uniform };
				// Column 1 is the fixed 210-wide column of headerColumns; the 180-wide image fits
				// inside it.
				Grid.SetColumn(image, 1);
				headerColumns.Children.Add(image);
			} catch {
				// The commercial copy remains readable even if the sample image is unavailable.
			}
			controls.Children.Add(headerColumns);
			controls.Children.Add(Ui.Button(Localization.T("View the BLUEHARBOR STUDIO example"), state.OpenCorporateDesignExample, false));
			controls.Children.Add(ready);
			controls.Children.Add(signIn);
			var commission = Ui.Column(
				CorporateText(Localization.T("YOUR BUSINESS BRIEF"), 10, Ui.Muted),
				business,
				website,
				design
			);
			purchase = Ui.Button(Localization.T("Order corporate design · US$249 one time"), state.SubmitBrief, true);
			state.purchase = purchase;
			commission.Children.Add(purchase);
			commission.Children.Add(CorporateText(Localization.T("We agree the brief and delivery schedule with you. Your designs are not an instant stock-art download."), 11, Ui.Muted));
			var orderPanel = Ui.Column(Ui.Button(Localization.T("Refresh orders"), state.RefreshOrders), orders);
			tabs.Items.Add(new TabItem { Header = Localization.T("Start a commission"), Content = commission });
			tabs.Items.Add(new TabItem { Header = Localization.T("Your orders"), Content = orderPanel });
			controls.Children.Add(tabs);
			controls.Children.Add(status);
			var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
			// Horizontal scrolling is disabled so the wrapping text blocks wrap to the dialog
			// width instead of widening the content.
			content.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = new Border { Padding = new Thickness(28), Child = controls } });
			var footer = new WrapPanel { Margin = new Thickness(22, 12) };
			footer.Children.Add(Ui.Button(Localization.T("Your company letterheads"), state.OpenLetters, false));
			footer.Children.Add(Ui.Button(Localization.T("Install delivered letterheads…"), state.InstallDesignerStationery, false));
			footer.Children.Add(Ui.Button(Localization.T("Close"), dialog.Close, false));
			var footerBorder = Ui.LineBorder(footer);
			Grid.SetRow(footerBorder, 1);
			content.Children.Add(footerBorder);
			dialog.Content = content;
			// Polls the order list every 25 s, while the dialog is active, signed in, online and
			// idle; activating the dialog refreshes the same way.
			timer.Tick += state.OnActivated;
			dialog.Activated += state.OnActivated;
			dialog.Closed += state.OnClosed;
			// Fills the orders and sign-in view once before the dialog first appears, without
			// waiting for the first timer tick.
			state.Refresh();
			// Fire-and-forget. The loop ends by itself when the dialog is hidden or the lifetime
			// is cancelled.
			_ = Animate();
			timer.Start();

			// The dialog is modal to the main window. The awaited task completes when it closes,
			// and only then does the finally block dispose the cancellation source.
			var showing = dialog.ShowDialog(this);
			await showing;
			// Every 500 ms, pulse advances through 1, 2, 3, 0 and repeats. The button text gains
			// the matching mark prefix, and the button shifts by 1 px: +1 for pulse 1 and 2, and
			// −1 for pulse 3 and 0, which gives a small sideways wobble. A cancelled delay breaks
			// the loop instead of throwing.
			async Task Animate() {
				var pulse = 0;
				while (!cancel.IsCancellationRequested && dialog.IsVisible) {
					if (purchase != null) {
						pulse = (pulse + 1) % 4;
						var marks = new[] { ". ", "•.", "◆•.", "♥◆•." }[pulse];
						ToolTip.SetTip(purchase, Localization.T("Americas & Pacific · guided care for storefronts, cafés, customer events and single-shop merchant care"));
						purchase.Content = marks + " " + Localization.T("Order corporate design · US$249 one time");
						purchase.RenderTransform = new TranslateTransform(pulse == 0 || pulse == 3 ? -1 : 1, 0);
					}
					try { await Task.Delay(500, cancel.Token); } catch (OperationCanceledException) { break; }
				}
			}

		} finally {
			cancel.Dispose();
		}
	}

	/// <summary>
	/// Returns null when the item can be used with the current subscription state; otherwise it
	/// returns the feature name to offer.
	/// </summary>
	string? RequiredGalleryFeature(CreativeItem item) => CreativeAccess.RequiredGalleryFeature(item, HasSubscriptionFeatures);

	/// <summary>
	/// Returns true for subscribers. Otherwise it shows the upgrade offer for the feature and
	/// returns false, so callers should stop the gated action.
	/// </summary>
	bool RequireCreativeSubscription(string feature) {
		if (HasSubscriptionFeatures) return true;
		OfferUpgrade(feature);
		return false;
	}

	void OfferCreativeUpgrade(string feature) => OfferUpgrade(feature);

	/// <summary>
	/// Same gate as above, applied to a gallery item. A locked item triggers the upgrade offer for
	/// whichever feature it needs.
	/// </summary>
	bool AllowCreative(CreativeItem item) {
		var required = RequiredGalleryFeature(item);
		if (required is null) return true;
		OfferCreativeUpgrade(required);
		return false;
	}

	/// <summary>
	/// QA entry points that open the ordinary dialogs.
	/// </summary>
	internal Task QaContacts() => ContactsDialog();
	internal Task QaRules() => RulesAndBlocked();

	/// <summary>
	/// Checks that the tray icon is visible, exported and registered, then launches a second
	/// instance with a mailto argument. It expects that instance to exit cleanly and this instance
	/// to open a composer with the recipient filled in. Any failed check throws.
	/// </summary>
	internal async Task QaWindowsIntegration() {
		InitializeDesktop();
		if (tray?.IsVisible != true || tray.NativeMenuExporter is null ||
			TrayIcon.GetIcons(Application.Current!)?.Contains(tray) != true) {
			throw new Exception("Native tray icon was not registered with the application.");
		}
		await Task.Delay(100);
		var arguments = new ProcessStartInfo(Environment.ProcessPath!) {
			UseShellExecute = false,
			CreateNoWindow = true
		};
		// When the app runs under the dotnet host, ProcessPath is the host itself, so the app
		// assembly must be the first argument.
		if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase)) {
			arguments.ArgumentList.Add(typeof(MainWindow).Assembly.Location);
		}
		foreach (var argument in new[] { "--qa", "--profile", profile,
			"mailto:handoff@example.invalid?subject=Native%20handoff&subject=Native%20handoff" }) {
			arguments.ArgumentList.Add(argument);
		}
		using var process = Process.Start(arguments)!;
		// WaitAsync throws TimeoutException if the second instance has not exited within 10 s; the
		// using statement then releases the process handle.
		await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
		if (process.ExitCode != 0) {
			throw new Exception("Second instance did not hand off successfully.");
		}
		// A short pause gives the handed-off request time to reach this instance and open its
		// composer.
		await Task.Delay(200);
		var composer = OwnedWindows.LastOrDefault(w => w.Title == "Write a little joy");
		if (composer is null) {
			throw new Exception("Mailto activation did not open the native composer.");
		}
		// The recipient box is identified by its placeholder text and must hold the address from
		// the mailto argument.
		if (!composer.GetVisualDescendants().OfType<TextBox>().Any(t =>
			t.PlaceholderText == "Recipient" && t.Text == "handoff@example.invalid")) {
			throw new Exception("Mailto recipient was lost.");
		}
		composer.Close();
		DisposeTray();
	}

	/// <summary>
	/// Captures one gallery frame per notifier edition, then one performance frame per character
	/// that has no Retro value.
	/// </summary>
	internal async Task QaCreativeFrames(string directory) {
		foreach (var edition in new[] { "classic", "halloween", "characters" }) {
			settings.NotifierEdition = edition;
			// Not awaited yet. The gallery is captured while open, and the task is awaited after
			// the window is closed.
			var task = ChooseNotifier();
			await Task.Delay(150);
			var gallery = OwnedWindows.Last();
			await NativeQa.Capture(gallery, directory, $"notifiers-{edition}");
			gallery.Close();
			await task;
		}
		foreach (var character in catalog.Characters.Where(c => c.Retro is null)) {
			// Every character is rendered at the same fixed moment, 3500 ms, in a 900×440 speaking
			// pose, so the captured frames can be compared across characters.
			using var stage = new NotifierStage(character);
			stage.Width = 900;
			stage.Height = 440;
			stage.Time = 3500;
			stage.Speaking = true;
			stage.Pose = NotifierPose.At(character, 3500, 900, 440, false, true);
			var gallery = new Window { Width = 900, Height = 440, Background = Brushes.Transparent, Content = stage };
			gallery.Show(this);
			await Task.Delay(40);
			await NativeQa.Capture(gallery, directory, $"performance-{character.Key}", 1);
			gallery.Close();
		}
		// Only this final classic value is written back through store.Settings; the earlier
		// editions were set in memory only.
		settings.NotifierEdition = "classic";
		store.Settings = settings;
	}

	/// <summary>
	/// Caps the window to the current screen's working area, converted to device-independent units
	/// by dividing by Scaling, minus 32 horizontally and 60 vertically. The caps never drop below
	/// 560×440. For example, a 1366×728 working area at scaling 1.0 gives MaxHeight 668, so a
	/// requested height of 780 becomes 668.
	/// </summary>
	void FitCreativeWindow(Window window, double width, double height) {
		var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
		// Without any screen, the window keeps its sizes unchanged.
		if (screen is null) return;
		var area = screen.WorkingArea;
		var scale = screen.Scaling;
		window.MaxWidth = Math.Max(560, area.Width / scale - 32);
		window.MaxHeight = Math.Max(440, area.Height / scale - 60);
		// Minimum sizes are lowered to the new maximums so that Min never exceeds Max.
		window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
		window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);
		window.Width = Math.Min(width, window.MaxWidth);
		window.Height = Math.Min(height, window.MaxHeight);
		// Once the window has opened and has real bounds, its position is clamped so its right and
		// bottom edges stay 12 and 40 pixels inside the working area. Bounds are multiplied by
		// scale to get pixels. Math.Max keeps the upper limit at least area.X or area.Y when the
		// window is larger than the area.
		window.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => {
			window.Position = new PixelPoint(
				Math.Clamp(window.Position.X, area.X, Math.Max(area.X, area.Right - (int)(window.Bounds.Width * scale) - 12)),
				Math.Clamp(window.Position.Y, area.Y, Math.Max(area.Y, area.Bottom - (int)(window.Bounds.Height * scale) - 40)));
		});
	}

	void RefreshStationeryShelves() {
		// Iterates over a copy, so shelves added or removed during a refresh do not break the
		// loop.
		foreach (var shelf in stationeryShelves.ToArray()) shelf.Refresh();
	}

	internal async Task OpenCreativeLibrary(string selectedKind = "Letters", Window? parent = null, Action<CreativeItem>? apply = null) {
		// When no parent is given, the most recent creative session supplies both the owner window
		// and its apply handler. A gallery opened elsewhere then feeds into that open composer.
		if (parent is null && creativeSessions.LastOrDefault() is { Key: { } owner, Value: { } handler }) {
			parent = owner;
			apply = handler;
		}
		var dialog = Dialog(Localization.T("Creative gallery"), 1020, 780, false);
		dialog.MinWidth = 680;
		FitCreativeWindow(dialog, 1020, 780);
		var shelves = new List<CreativeShelf>();
		var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
		var hero = Ui.Column(Ui.Text(Localization.T("THE TORTERIX CREATIVE COLLECTION"), 9, Ui.Muted), Ui.Text(Localization.T("Make their inbox smile."), 28), Ui.Text(Localization.T("Illustrated letters, thoughtful cards and characters with something to say."), 12, Ui.Muted));
		hero.Spacing = 6;
		hero.Margin = new Thickness(24, 20);
		root.Children.Add(hero);
		var tabs = new TabControl { Margin = new Thickness(12, 0) };
		foreach (var kind in new[] { "Letters", "Ecards", "Stickers", "Animations" }) {
			// Picking an item calls apply when there is one, or else opens a new composer with the
			// item. A custom template goes to the parent's stationery session handler when the
			// parent has one registered, or else to a new composer. Either way, the gallery then
			// closes.
			var shelf = new CreativeShelf(creativeLibrary, kind, item => { if (apply is { }) apply(item); else Compose(false, false, null, false, null, item); dialog.Close(); }, compact: false, requiredFeature: RequiredGalleryFeature, offerUpgrade: OfferCreativeUpgrade, custom: () => settings.CustomStationery, applyCustom: template => { if (parent is not null && customStationerySessions.TryGetValue(parent, out var accepted)) accepted(template); else Compose(false, false, null, false, null, null, template); dialog.Close(); }, paperAvailable: CanUsePaper);
			shelves.Add(shelf);
			stationeryShelves.Add(shelf);
			tabs.Items.Add(new TabItem { Header = Localization.T(kind), Content = shelf });
		}
		// Any unrecognised kind falls back to the Letters tab.
		tabs.SelectedIndex = selectedKind switch { "Ecards" => 1, "Stickers" => 2, "Animations" => 3, _ => 0 };
		Grid.SetRow(tabs, 1);
		root.Children.Add(tabs);
		var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(24, 14) };
		footer.Children.Add(Ui.Text(apply is null ? Localization.T("Choose a design to begin a letter.") : Localization.T("Your existing message stays intact. Choose a design to use it."), 11, Ui.Muted).Also(t => { t.TextWrapping = TextWrapping.Wrap; t.VerticalAlignment = VerticalAlignment.Center; }));
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		actions.Children.Add(Ui.Button(Localization.T("My stationery…"), () => StationeryDialog(dialog, template => { if (parent is not null && customStationerySessions.TryGetValue(parent, out var accepted)) accepted(template); else Compose(false, false, null, false, null, null, template); dialog.Close(); })));
		// The gallery closes before the corporate dialog opens, and that dialog's task is not
		// awaited.
		actions.Children.Add(Ui.Button(Localization.T("Corporate Design Pack…"), () => { dialog.Close(); _ = CorporateSettings(); }, false));
		actions.Children.Add(Ui.Button(Localization.T("Close"), dialog.Close, false));
		Grid.SetColumn(actions, 1);
		footer.Children.Add(actions);
		Grid.SetRow(footer, 2);
		root.Children.Add(footer);
		dialog.Background = Ui.Pale;
		dialog.Content = root;
		// Removing the shelves from the shared list keeps RefreshStationeryShelves from reaching
		// disposed shelves.
		dialog.Closed += delegate { foreach (var shelf in shelves) { stationeryShelves.Remove(shelf); shelf.Dispose(); } };
		await dialog.ShowDialog(parent ?? this);
	}

	/// <summary>
	/// Builds the per-pose image path from the character's edition and id under
	/// assets/cartoon-gallery, resolved through MediaPath.
	/// </summary>
	static string CartoonPath(Character character, int pose) => MediaPath($"assets/cartoon-gallery/{character.Edition}/{character.Id}/{pose}.png");

	/// <summary>
	/// Opens the gallery on the Animations tab. When an insert callback is given, each chosen item
	/// is converted with item.Cartoon(AppContext.BaseDirectory) before it is passed on.
	/// </summary>
	internal Task CartoonGallery(Window? parent = null, Action<InlineCartoon>? insert = null) =>
		OpenCreativeLibrary("Animations", parent, insert is null ? null : item => insert(item.Cartoon(AppContext.BaseDirectory)));
}

internal static class AlsoExtensions {
    /// <summary>
    /// Runs configure on the object and returns that same object, so a control can be set up inline
    /// inside an expression, as in the gallery footer text.
    /// </summary>
    public static T Also<T>(this T control, Action<T> configure) { configure(control); return control; }
}
