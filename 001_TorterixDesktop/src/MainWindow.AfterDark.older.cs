/*
 * Shows a borderless, topmost celebration window after a licence activation, and manages three
 * pack clients and their settings dialog. PrepareAfterDark builds the afterDark, superheroes and
 * hollywood clients from one embedded options file. StartAfterDark then polls CheckAfterDark, and
 * StopAfterDark cancels and disposes the clients. The settings dialog binds one of the three
 * clients and steps through account sign-in, subscription and activation, with results shown in a
 * shared message line. The fields activationWindow and afterDarkDialog hold the open window or
 * dialog, so each opens at most once at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// When a celebration window is already open it is brought forward and returned, and the new
    /// notice is ignored. preview changes only the headline text, which then says no licence was
    /// changed.
    /// </summary>
    internal Window ShowActivationCelebration(ActivationNotice notice, bool preview = false)
    {
        if (activationWindow is not null) { activationWindow.Activate(); return activationWindow; }
    displayedActivation = notice; displayedActivationPreview = preview;
    var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
    double scale = screen?.Scaling ?? 1;
    // Working-area pixels are divided by Scaling to get device-independent units, then capped. For
    // example, 2560x1440 at scale 2 gives 1280x720, so the window is 1120x720. With no screen the
    // fallback area is 1280x900.
    double width = Math.Min(1120, (screen?.WorkingArea.Width ?? 1280) / scale), height = Math.Min(780, (screen?.WorkingArea.Height ?? 900) / scale);
        var window = new Window { Title= Localization.T("A happy upgrade — TORTERIX"), Width= width, Height= height, CanResize= false, WindowDecorations= WindowDecorations.None, Background= Brushes.Transparent, TransparencyLevelHint= [WindowTransparencyLevel.Transparent], Topmost= true, ShowInTaskbar= false };
        activationWindow = window;
        // Position is in physical pixels, so width and height are multiplied back by scale before
        // centring. With the example above, (2560 - 1120*2) / 2 = 160 pixels from the left edge.
        if (screen is not null) window.Position = new(screen.WorkingArea.X + (int)((screen.WorkingArea.Width - width * scale) / 2), screen.WorkingArea.Y + (int)((screen.WorkingArea.Height - height * scale) / 2));
        // Animation is reduced when the user turned animations off in settings or Windows asks for
        // reduced motion.
        stage = new CelebrationStage { Reduced = !settings.Animations || WindowsDesktop.ReducedMotion }; var root = new Grid();
        root.Children.Add(stage);
        var gold = Brush.Parse("#F7D57E"); cream = Brush.Parse("#FFF7E6"); var soft= Brush.Parse("#B7C5D8");
        var panel = new StackPanel { Margin= new Thickness(34,26), Spacing= 14 };
        panel.Children.Add(Text("✦",56,gold));
        var brand = Text("TORTERIX",10,gold); brand.LetterSpacing = 3; panel.Children.Add(brand);
        var headline = Text(Localization.T(preview ? "PREVIEW · NO LICENCE CHANGED" : notice.Extended ? "A LITTLE MORE TIME. A LOT MORE JOY." : "YOUR UPGRADE HAS ARRIVED"),10,gold); headline.LetterSpacing = 2; panel.Children.Add(headline);
        var title = Text(Localization.T(notice.Extended ? "The good times continue!" : "You're in. Let's celebrate!"),31,null); title.FontWeight = FontWeight.SemiBold; panel.Children.Add(title);
        var product = Text(Localization.T(ActivationJournal.Name(notice.Product)),27,gold); product.FontWeight = FontWeight.Bold; panel.Children.Add(product);
        panel.Children.Add(Text(Localization.T(notice.Product == "vip" ? "Your app. Every character pack. One very happy inbox." : notice.Product == "standard" ? "Your membership is ready. Make every hello your own." : "Your new collection is ready to make an entrance."),13,soft));
        // Until is Unix milliseconds, and 0 means no expiry. Any other value is shown as a long
        // local date in the localisation culture.
        string until= notice.Until==0 ? Localization.T("No expiry set") : DateTimeOffset.FromUnixTimeMilliseconds(notice.Until).ToLocalTime().ToString("D",Localization.Culture);
        var expiry = Text(until,23,Brush.Parse("#91EDD6")); expiry.FontWeight = FontWeight.SemiBold;
        AutomationProperties.SetName(expiry, Localization.T("Activation expiry")+": "+until);
        var info = new StackPanel { Spacing = 5, Children = { Text(Localization.T(notice.Until==0 ? "ONGOING ACCESS" : "ACTIVE UNTIL"),10,soft), expiry } };
        // The time-and-offset line is added only for a real expiry, so ongoing access shows just
        // the label and text.
        if (notice.Until>0) info.Children.Add(Text(DateTimeOffset.FromUnixTimeMilliseconds(notice.Until).ToLocalTime().ToString("HH:mm zzz"),11,soft));
        panel.Children.Add(new Border{ Background= Brush.Parse("#182D40"), BorderBrush= Brush.Parse("#355769"), BorderThickness= new(1), CornerRadius= new(15), Padding= new(15), Margin= new(0,2), Child= info });
        panel.Children.Add(Text(Localization.T(notice.Product == "vip" ? "After Dark · Superheroes · Hollywood Scandals\nCorporate custom stationery is separate." : notice.Product == "standard" ? "Your saved mail and settings are right where you left them." : "Choose this collection in Tools whenever you're ready."),11,soft));
        var ready=Ui.Button(Localization.T("Let's go!"),CloseActivationCelebration,true);
        ready.HorizontalAlignment = HorizontalAlignment.Stretch; ready.HorizontalContentAlignment = HorizontalAlignment.Center; ready.Background=gold; ready.Foreground=Brush.Parse("#172331"); ready.FontWeight=FontWeight.Bold; ready.MinHeight=45;
        panel.Children.Add(ready);
        // Resets the shared playback fields for this window before the Celebrate again and Mute
        // buttons are wired to them, so a new celebration does not reuse the previous one's audio
        // or mute choice.
        audio=null; mutedHere=false; playGeneration=0; watch=Stopwatch.StartNew(); played=false;
        var play = Ui.Flat(Localization.T("Celebrate again"),PlayCelebration); play.Foreground=soft;
        var mute = Ui.Flat(Localization.T("Mute"),MuteCelebrationHere); mute.Foreground=soft;
        panel.Children.Add(new StackPanel { Orientation= Orientation.Horizontal, Spacing= 18, HorizontalAlignment= HorizontalAlignment.Center, Children= { play,mute } });
        var card = new Border { Width = Math.Min(590, width - 40), MaxHeight = height - 30, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new(28),
            Background = new LinearGradientBrush { StartPoint = new(0,0,RelativeUnit.Relative), EndPoint = new(1,1,RelativeUnit.Relative), GradientStops = { new(Color.Parse("#182B43"),0), new(Color.Parse("#111D30"),.65), new(Color.Parse("#263548"),1) } },
            BorderBrush = Brush.Parse("#B59B66"), BorderThickness = new(1.5), BoxShadow = new BoxShadows(new BoxShadow { Blur=34, OffsetY=13, Color=Color.FromArgb(70,0,0,0) }), Child= new ScrollViewer { Content=panel, HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };
        root.Children.Add(card);
        window.Content = root;
        // Escape and Enter both close the window, the same as pressing Let's go!.
        window.KeyDown += (_,e) => { if (e.Key is Key.Escape or Key.Enter) CloseActivationCelebration(); };
        // A 33 ms tick gives roughly 30 animation frames a second. On close the timer stops, audio
        // is released, and activationWindow and displayedActivation are cleared, so the next call
        // builds a fresh window.
        timer = new DispatcherTimer { Interval= TimeSpan.FromMilliseconds(33) }; timer.Tick += (_,_) => stage?.Frame(); window.Closed += (_,_) => { timer.Stop(); CloseAudio(); activationWindow=null; displayedActivation=null; };
        window.Show(); timer.Start();
    return window;
    }

    /// <summary>
    /// Does nothing in QA runs. Otherwise the previous token source is disposed and replaced with
    /// one linked to lifetime, so shutting down the window also cancels pack work.
    /// </summary>
    private void PrepareAfterDark()
    {
        if (Program.IsQa) return;
        afterDarkCancel.Dispose(); afterDarkCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            // If reading the resource or parsing it throws, only afterDark is set back to null.
            // Clients already assigned before the exception are left as they are.
            using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json")!; using var reader = new StreamReader(stream);
            var options = Json.Read<AfterDarkOptions>(reader.ReadToEnd());
            // All three clients share the profile and the parsed options. The record `with` copies
            // change only Pack, so afterDark keeps whatever pack the file names.
            afterDark = new(profile, options); superheroes = new(profile, options with { Pack = "superheroes-1" });
            hollywood = new(profile, options with { Pack = "hollywood-scandals-1" });
        }
        catch { afterDark = null; }
    }
    /// <summary>
    /// Runs one check at once, then one every 25 seconds. The returned tasks are discarded, so the
    /// timer does not wait for a check to finish.
    /// </summary>
    private void StartAfterDark()
    {
        afterDarkTimer = new() { Interval = TimeSpan.FromSeconds(25) };
        afterDarkTimer.Tick += (_,_) => _ = CheckAfterDark();
        afterDarkTimer.Start(); _ = CheckAfterDark();
    }
    /// <summary>
    /// Turns off all three pack settings and assigns the settings object back to the store. It then
    /// closes any open notice and clears the grant on each client that exists.
    /// </summary>
    private void DisableAfterDark()
    {
        settings.AfterDarkEnabled = false; settings.SuperheroesEnabled = false; settings.HollywoodEnabled = false;
        store.Settings = settings;
        afterDarkNotice?.Close(); afterDark?.ClearGrant(); superheroes?.ClearGrant(); hollywood?.ClearGrant();
    }
    /// <summary>
    /// The timer is stopped and the token cancelled before the clients are disposed. The fields are
    /// then nulled so later code with `?.` skips the disposed clients.
    /// </summary>
    private void StopAfterDark()
    {
        afterDarkTimer?.Stop(); packPreviewWindow?.Close(); afterDarkCancel.Cancel(); afterDarkNotice?.Close(); afterDark?.Dispose(); superheroes?.Dispose(); hollywood?.Dispose();
        afterDark = superheroes = hollywood = null;
    }
    /// <summary>
    /// Opens one pack dialog at a time. The scandal flag takes priority over heroes, and with
    /// neither flag the After Dark client and label are used.
    /// </summary>
    private async Task AfterDarkSettings(bool heroes = false, bool scandal = false)
    {
        if (afterDarkDialog is not null) { afterDarkDialog.Activate(); return; }
        var client = scandal ? hollywood : heroes ? superheroes : afterDark;
        string label = scandal ? "Hollywood Scandals" : heroes ? "Superheroes" : "After Dark";
        int generation= profileGeneration;
        var thumbnails = new List<AfterDarkSprite>(); var publicThumbnails = new List<Bitmap>();
        var dialog = Dialog(scandal ? "Hollywood Scandals — comedy collection" : heroes ? Localization.T("Superheroes — original hero collection") : Localization.T("After Dark — cosplay collection"),820,750 ,true);
        afterDarkDialog = dialog;
        var body = new StackPanel { Spacing = 14 };
        var message = Ui.Text("", 12, Ui.Coral); message.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var enabled = new CheckBox { Content= Localization.Format("Use {0} for new-mail notifications on this computer", label), IsChecked= scandal ? settings.HollywoodEnabled : heroes ? settings.SuperheroesEnabled : settings.AfterDarkEnabled };
        AutomationProperties.SetName(enabled, Localization.T("Enable After Dark"));
        var consent = new CheckBox { Content = Localization.T("I want to activate this private collection on this computer.") };
        AutomationProperties.SetName(consent, Localization.T("After Dark activation consent"));
        var ready = Ui.Text("", 13); ready.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var cardGrid = new WrapPanel();
        var accountPanel = new StackPanel { Spacing = 12 }; var controls = new StackPanel { Spacing = 12 }; var billingPanel = new StackPanel { Spacing = 12 };
        bool busy = false; Button? activate = null; TextBlock? price = null;
        // The heroes pack shows 4.49 per year. Every other pack, including Hollywood Scandals,
        // shows 9.95.
        price = Ui.Text(label + " · USD " + (heroes ? "4.49" : "9.95") + "/year", 15);
        var email = Ui.Input(Localization.T("Your TORTERIX account email")); var code = Ui.Input(Localization.T("Six-digit sign-in code"));
        var transfer = new CheckBox { Content = Localization.T("Transfer this licence from another computer if needed") };
        // challenge and offer are shared by the button handlers below. challenge is set by Send
        // sign-in code and must be set before Verify does anything.
        string? challenge = null; JsonNode? offer = null;
        // Stores the challenge token returned by the client and shows the server's message, or an
        // empty string when there is none.
        var sendCode = Ui.Button(Localization.T("Send sign-in code"), () => _ = Guard(async () =>
        {
            if (client is null) return;
            var result = await client.CreateMembershipChallenge(email.Text ?? "");
            challenge = result["challenge"]?.ToString();
            message.Text = result["message"]?.ToString() ?? "";
        }));
        var verify = Ui.Button(Localization.T("Verify account sign-in"), () => _ = Guard(async () =>
        {
            // Without a client or an earlier challenge the handler returns silently, so the code
            // is sent only after Send sign-in code has succeeded.
            if (client is null || challenge is null) return;
            await client.AuthenticateMembership(email.Text ?? "", code.Text ?? "", challenge);
            message.Text = Localization.T("Account signed in.");
            await Render(true);
        }));
        var subscribe = Ui.Button(Localization.T("Subscribe to this pack…"), () => _ = Guard(async () =>
        {
            if (client is null) return;
            await LoadOffer();
            if (offer is null) { message.Text = Localization.T("No matching offer was returned."); return; }
            // Missing offer or plan ids become empty strings. When payment completes, the dialog
            // is re-rendered, and progress text goes to the message line. No cancellation token is
            // passed.
            await OpenMemberPayment(client, label, new MemberOffer(offer["offer_id"]?.ToString() ?? "", offer["plan_id"]?.ToString() ?? ""), () => _ = Guard(() => Render(true)), new Progress<string>(t => message.Text = t), CancellationToken.None);
        }));
        var manage = Ui.Button(Localization.T("Manage subscriptions…"), () => _ = Guard(async () => { if (client is null) return; await OpenMemberPortal(client, new Progress<string>(t => message.Text = t), CancellationToken.None); await Guard(() => Render(true)); }));
        billingPanel.Children.Add(Ui.Column(price, Ui.Text(Localization.T("Each pack is purchased separately. Owner grants do not create a paid subscription."),12), subscribe, manage));
        activate = Ui.Button(Localization.T("Activate private collection"), () => _ = Guard(async () =>
        {
            // Activation needs a client and the consent box. Without them only a message is shown
            // and no server call is made.
            if (client is null || !consent.IsChecked.GetValueOrDefault()) { message.Text = Localization.T("Please consent to activating this optional custom art pack."); return; }
            // LicenceReference is read from State by reflection, and only a non-empty string is
            // copied into settings and saved back to the store.
            busy=true; await client.SetCustomNotifierAccess(true, transfer.IsChecked.GetValueOrDefault()); await RefreshPack(client); if (client.State.GetType().GetProperty("LicenceReference")?.GetValue(client.State) is string reference && reference.Length > 0) { settings.AfterDarkLicence = reference; store.Settings = settings; }
            busy=false; message.Text = Localization.T("Collection eligible. Ordinary notifiers remain automatic and choices are unchanged."); Render(true); _ = client.TestNotifier();
        }), true); AutomationProperties.SetName(activate, Localization.T("Activate private collection"));
        var refresh = Ui.Button(Localization.T("Refresh eligibility"), () => _ = Guard(() => RefreshPack(client)));
        enabled.IsCheckedChanged += (_,_) => _ = Guard(async () =>
        {
            // When the checkbox already matches settings.AfterDarkEnabled, or there is no client,
            // the dialog is only re-rendered.
            if (settings.AfterDarkEnabled == enabled.IsChecked || client is null) { await Render(true); return; }
            bool desired = enabled.IsChecked.GetValueOrDefault();
            // The local state is changed before the server call so the render shows the choice at
            // once. Eligible copies every field of the previous state, and Disabled drops them
            // all. RefreshPack then replaces this with the checked state.
            var previousState = client.State; client.State = desired ? AfterDarkState.Eligible(previousState.Tier,previousState.SubscriptionStatus,previousState.CheckedMs,client.SupportsCustomStationery,previousState.ConfigHash,previousState.LicenceReference,previousState.Licensed,previousState.CustomPacksAllowed,previousState.PackAccess) : AfterDarkState.Disabled();
            await Render(true);
            await client.SetCustomNotifierAccess(desired, transfer.IsChecked.GetValueOrDefault());
            await RefreshPack(client);
            if (client.State.GetType().GetProperty("LicenceReference")?.GetValue(client.State) is string reference && reference.Length > 0) { settings.AfterDarkLicence = reference; store.Settings = settings; }
            await Render(true);
            message.Text = Localization.T(desired ? "Collection eligible. Ordinary notifiers remain automatic and choices are unchanged." : "After Dark paused. Ordinary notifiers remain automatic and choices are unchanged.");
        });
        accountPanel.Children.Add(Ui.Column(Ui.Text(Localization.T("ACCOUNT"),10,Ui.Muted),email,sendCode,code,transfer,verify));
        controls.Children.Add(accountPanel);
        controls.Children.Add(Ui.Column(refresh, consent, activate));
        // Account and activation controls are disabled when there is no client or the client
        // reports it is not Configured. Billing and the action buttons stay enabled.
        controls.IsEnabled = client?.Configured ?? false;
        var blurb = Ui.Text(scandal
            ? "A separate Hollywood Scandals subscription or Admin grant unlocks this comedy collection. It does not unlock After Dark or Superheroes."
            : heroes ? Localization.T("Original superheroes with their own subscription or an owner grant. Ordinary animal notifiers stay available.") : Localization.T("Original anime cosplay with its own subscription or an owner grant. Off by default; activate it when you choose."),13,Ui.Muted);
        blurb.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        // The banner appears only when the app was started with --qa-packs-workspace.
        if (Program.Args.Contains("--qa-packs-workspace")) body.Children.Add(Ui.Text(Localization.T("LOCAL TEST · Fictional account. Grant this customer access in the local Admin window, then Refresh eligibility here. No real purchase can run in this workspace."),12,Ui.Coral));
        body.Children.Add(PackPreviewGallery(heroes, publicThumbnails, scandal));
        body.Children.Add(blurb);
        body.Children.Add(Ui.Text(Localization.T("Your collection & activation"),20));
        body.Children.Add(new Border { Background= Ui.Pale, CornerRadius= new(10), Padding= new(16), Child= ready });
        body.Children.Add(enabled);
        body.Children.Add(cardGrid);
        body.Children.Add(controls); body.Children.Add(billingPanel); body.Children.Add(message);
        var privacyNote = Ui.Text(Localization.T("This collection never appears inside outgoing emails. Normal animal notifiers stay separate. Access is checked online and falls back to ordinary notifiers if eligibility expires, checks fail, the app goes offline or Windows is locked."),11,Ui.Muted);
        privacyNote.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        body.Children.Add(privacyNote);
        var actions = new WrapPanel { Children = { Ui.Button(Localization.T("Switch to ordinary notifiers"),DisableAfterDark), Ui.Button(Localization.T("Sign out of paid account"),SignOutMembership), Ui.Button(Localization.T("Close"),dialog.Close) } };
        Grid.SetRow(actions, 1);
        // Row 0 holds the scrolling body and row 1 holds the actions, so the buttons stay visible
        // however long the body grows.
        dialog.Content = new Grid { RowDefinitions = new("*,Auto"), RowSpacing= 12, Children= { new ScrollViewer { Content= body }, actions } };
        // These snapshots record the last Allowed and Eligible values that were rendered, so the
        // monitor can tell when either one changes.
        bool lastAllowed = client?.Allowed ?? false;
        bool lastEligible = client?.State.Eligible ?? false;
        var monitor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        monitor.Tick += (_, _) =>
        {
            // Every 400 ms the current values are compared with the snapshots, and the dialog
            // re-renders only after a change, which catches updates made by background checks.
            if (client?.Allowed != lastAllowed || client?.State.Eligible != lastEligible)
            {
                lastAllowed = client?.Allowed ?? false;
                lastEligible = client?.State.Eligible ?? false;
                _ = Guard(() => Render());
            }
        };
        monitor.Start();
        // Closing the dialog stops the monitor and clears afterDarkDialog, so the next call opens
        // a new dialog.
        dialog.Closed += (_, _) => { monitor.Stop(); afterDarkDialog = null; };
        _ = Guard(() => Render());
        // The first render has started before this line. The method then waits until the modal
        // dialog is closed.
        await dialog.ShowDialog(this);
    }
}
