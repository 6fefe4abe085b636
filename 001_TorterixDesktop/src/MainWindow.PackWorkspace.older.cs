/*
 * Adds window helpers for preparing imported stationery templates, opening a layout after
 * confirmation, merging progress counts and driving QA runs, plus the paid-pack workspace.
 * PackWorkspace picks its collection from two flags: scandal wins over heroes, and neither flag
 * means After Dark. Activate turns on exactly one collection and clears the other two grants.
 * Refresh rebuilds the status text, panel visibility and character cards from the client state.
 * Both methods compare generation with owner.profileGeneration, so work started under an earlier
 * profile does nothing or is cancelled.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task<StationeryTemplate> PrepareImportedTemplate(StationeryTemplate captured)
    {
        // Only Html is replaced, with the embedded version built from the window's profile and
        // lifetime token; the copy then goes through Validate, whose result is returned.
        var prepared = captured with { Html = await StationeryImport.Embed(captured.Html, profile, null, lifetime.Token) };
        return StationeryTemplates.Validate(prepared);
    }

    private static async void OpenLayoutWhenFree(StationeryTemplate item, Func<bool> closed, Func<bool> busy, Func<Task<bool>> confirm, Action<StationeryTemplate, object?> open, Action restore)
    {
        // The non-short-circuit `|` evaluates both closed and busy every time; the confirmation is
        // shown only when neither is true.
        if (closed() | busy()) return;
        if (await confirm()) open(item, null);
        else restore();
    }


    /// <summary>
    /// Counts from earlier batches are added to this progress report, but Total replaces the
    /// reported total. For example, done 10 and p.Completed 3 report Completed 13.
    /// </summary>
    private static void ReportCombined(MailboxWorkWindow work, MailboxWorkProgress p, int done, int total, int server, int local, int skipped) =>
        work.Report(p with { Completed = done + p.Completed, Total = total, ServerConfirmed = server + p.ServerConfirmed, LocalRemoved = local + p.LocalRemoved, Skipped = skipped + p.Skipped });



    private sealed class QaScript
    {
        public List<string> checks = [];
        public MainWindow owner = null!;
        public List<string> images = [];

        /// <summary>
        /// A failed check throws with its text as the message, which ends the script; only passed
        /// checks are recorded.
        /// </summary>
        internal void Check(bool ok, string text)
        {
            if (!ok) throw new InvalidOperationException(text);
            checks.Add(text);
        }

        internal async Task WaitFor(Func<bool> ready, string text)
        {
            // Polls every 30 ms for up to 8 seconds, then evaluates ready once more, so a
            // condition met right at the deadline still passes.
            var clock = Stopwatch.StartNew();
            while (!ready() && clock.ElapsedMilliseconds < 8000) await Task.Delay(30);
            Check(ready(), text);
        }

        internal async Task Capture(Window window, string name)
        {
            // Waits 120 ms before capturing, then records the file as name plus ".png".
            await Task.Delay(120);
            await NativeQa.Capture(window, owner.profile, name, 1);
            images.Add(name + ".png");
        }

        internal string Problem() => owner.InstallationProblem;

        internal bool MembershipOpen() => owner.membershipDialog != null;

        internal bool MembershipClosed() => owner.membershipDialog == null;
    }

    private sealed class QaClock
    {
        public Dictionary<string, string> config = [];
        public HttpClient helper = null!;

        /// <summary>
        /// The clock file must hold a plain integer; it is parsed with the invariant culture and
        /// throws on anything else.
        /// </summary>
        internal long Now() => long.Parse(File.ReadAllText(config["clockFile"]), CultureInfo.InvariantCulture);

        internal async Task<Dictionary<string, long>> Control(string action)
        {
            // Posts an empty QaControlRequest to the endpoint plus "/" plus the action; a
            // non-success status throws before the body is read as a name-to-number map.
            using var response = await helper.PostAsJsonAsync(config["controlEndpoint"] + "/" + action, new QaControlRequest());
            response.EnsureSuccessStatusCode();
            return Json.Read<Dictionary<string, long>>(await response.Content.ReadAsStringAsync());
        }
    }

    private sealed partial class PackWorkspace
    {
        public bool busy;
        public StackPanel controls = null!;
        public TextBlock message = null!;
        public AfterDarkClient? client;
        public MainWindow owner = null!;
        /// <summary>
        /// scandal selects Hollywood Scandals and heroes selects Superheroes; when both are false
        /// the workspace serves After Dark.
        /// </summary>
        public bool scandal;
        public bool heroes;
        /// <summary>
        /// Holds the profile generation this workspace was built for.
        /// </summary>
        public int generation;
        public List<AfterDarkSprite> thumbnails = [];
        public TextBlock ready = null!;
        public StackPanel accountPanel = null!;
        public StackPanel billingPanel = null!;
        public CheckBox enabled = null!;
        public WrapPanel cardGrid = null!;
        public CheckBox consent = null!;
        public Button? activate;
        public TextBox email = null!;
        public string? challenge;
        public TextBox code = null!;
        public CheckBox transfer = null!;
        public PackOffer? offer;
        public TextBlock price = null!;
        public string label = "";
        public Window dialog = null!;
        public bool lastAllowed;
        public bool lastEligible;
        public DispatcherTimer? monitor;
        public List<Avalonia.Media.Imaging.Bitmap> publicThumbnails = [];

        /// <summary>
        /// True when the settings flag for this workspace's collection is on.
        /// </summary>
        private bool Active => scandal ? owner.settings.HollywoodEnabled : heroes ? owner.settings.SuperheroesEnabled : owner.settings.AfterDarkEnabled;

        internal async Task Activate()
        {
            if (client?.Allowed != true) throw new InvalidOperationException(Localization.T("Refresh paid-pack access first."));
            // Characters are downloaded only on first use; the checks after the await catch a
            // profile switch, quiescing or lost access during the download.
            if (client.Characters.Count == 0) await client.Download(owner.afterDarkCancel.Token);
            if (generation != owner.profileGeneration || owner.quiescing || !client.Allowed) throw new OperationCanceledException();
            // Exactly one of the three flags ends up true, with the same scandal-over-heroes
            // priority.
            owner.settings.HollywoodEnabled = scandal;
            owner.settings.SuperheroesEnabled = heroes && !scandal;
            owner.settings.AfterDarkEnabled = !heroes && !scandal;
            if (scandal)
            {
                // The first downloaded character becomes the active one, and the grants of the
                // other two collections are cleared.
                owner.settings.HollywoodCharacter = client.Characters.First().Id;
                owner.afterDark?.ClearGrant();
                owner.superheroes?.ClearGrant();
            }
            else if (heroes)
            {
                owner.hollywood?.ClearGrant();
                owner.settings.SuperheroesCharacter = client.Characters.First().Id;
                owner.afterDark?.ClearGrant();
            }
            else
            {
                owner.hollywood?.ClearGrant();
                owner.settings.AfterDarkCharacter = client.Characters.First().Id;
                owner.superheroes?.ClearGrant();
            }
            // Hands the changed settings back to the store once all flags and characters are set.
            owner.store.Settings = owner.settings;
        }

        internal void Refresh()
        {
            if (generation != owner.profileGeneration) return;
            // Sprites from the previous Refresh are disposed before the cards are rebuilt.
            foreach (var sprite in thumbnails) sprite.Dispose();
            thumbnails.Clear();
            // Sets the default status text; the later checks below may overwrite it, and the last
            // one that applies wins.
            ready.Text = client?.Configured ?? false
                ? client.State.Reason
                : scandal ? "Preview all ten acts freely. Sign in to subscribe or activate access granted by Admin."
                : heroes ? Localization.T("Preview the heroes freely. Sign in to subscribe or activate access granted by Admin.")
                : Localization.T("This collection requires an After Dark subscription or an owner grant, followed by activation on this computer.");
            accountPanel.IsVisible = client?.SignedIn != true;
            // Billing stays hidden for VIP members and under the --qa-packs-workspace argument.
            billingPanel.IsVisible = (client?.Configured ?? false) && !client.State.VipIncluded && !Program.Args.Contains("--qa-packs-workspace");
            billingPanel.IsEnabled = client?.Configured ?? false;
            // Activation controls stay visible until this collection is both allowed and active.
            controls.IsVisible = (client?.Configured ?? false) && (!client.Allowed || !Active);
            controls.IsEnabled = client?.Configured ?? false;
            if (client?.Allowed ?? false)
            {
                ready.Text = !Active
                    ? Localization.T("Access verified. Choose this collection to activate it.")
                    : client.State.AdminGranted
                        ? scandal ? "Owner-granted · Hollywood Scandals active." : heroes ? Localization.T("Owner-granted · Superheroes active.") : Localization.T("Owner-granted · After Dark active.")
                        : scandal ? "Hollywood Scandals subscription active." : heroes ? Localization.T("Superheroes subscription active.") : Localization.T("After Dark subscription active.");
            }
            enabled.IsEnabled = client?.Allowed ?? false;
            enabled.IsChecked = Active;
            cardGrid.Children.Clear();
            // For Hollywood this overrides the text set above, using the Hollywood flag directly.
            if (scandal && (client?.Allowed ?? false))
                ready.Text = !owner.settings.HollywoodEnabled ? "Access verified. Choose this collection to activate it." : client.State.AdminGranted ? "Owner-granted · Hollywood Scandals active." : "Hollywood Scandals subscription active.";
            // A signed-in user who is not eligible sees the activation problem, but only once the
            // server has reported a time.
            if ((client?.SignedIn ?? false) && !client.State.Eligible && client.State.ServerTime > 0)
                ready.Text = client.ActivationProblem;
            consent.IsEnabled = (client?.SignedIn ?? false) && client.State.Eligible;
            if (activate != null) activate.IsEnabled = (client?.SignedIn ?? false) && client.State.Eligible;
            // The VIP message is checked last, so it overrides every earlier status text.
            if (client?.State.VipIncluded ?? false)
                ready.Text = client.Allowed ? "Included with Premium VIP · this collection is active." : "Included with your Premium VIP membership. Activate this collection on this computer.";
            // Character cards are built only when access is allowed.
            if (!(client?.Allowed ?? false)) return;
            foreach (var item in client.Characters)
            {
                var art = client.Artwork(item.Id);
                if (art == null) continue;
                AfterDarkSprite sprite;
                try
                {
                    // The sprite constructor can throw on artwork whose poses are not cleanly
                    // separated; that character is skipped and a message asks for a corrected
                    // atlas.
                    sprite = new AfterDarkSprite(art, item.PoseCount, null) { Width = 160, Height = 220, Frame = 1 };
                }
                catch
                {
                    message.Text = Localization.T("This artwork needs complete, separated poses. Import a corrected atlas in Admin.");
                    continue;
                }
                // The card is tagged with the character id and gets the same accessible name as
                // its label.
                var card = Ui.Button(Localization.Format("Select {0}", item.Name), () => SelectCharacter(item), false);
                card.Content = Ui.Column(sprite, Ui.Text(item.Name, 15, null));
                card.Tag = item.Id;
                AutomationProperties.SetName(card, Localization.Format("Select {0}", item.Name));
                card.Width = 190;
                card.Margin = new Thickness(5);
                cardGrid.Children.Add(card);
                // Tracked so the next Refresh can dispose it.
                thumbnails.Add(sprite);
            }
        }
    }
}
