/*
 * Runs a scripted end-to-end pass over the Free edition's creative limits against the live main
 * window. It swaps in a test account and settings that still hold paid notifier choices, turns
 * paid features off, then drives real windows: the arrival notifier, notifier picker,
 * verification-code courier, creative gallery, composer, stationery export and purchased-pack
 * install. Each step either must open the upgrade dialog or must produce a stored result that is
 * then asserted. Membership is switched on and off partway through to test expiry and restored
 * access. Passed assertion names go to a JSON fixture in the profile, and the finally block puts
 * every swapped field back.
 */
using Torterix.Core;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System.Runtime.CompilerServices;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The fixture ends with ready true, or with ready false plus the exception text when an
    /// assertion fails. The overridden window state is captured first and restored in finally
    /// whether the run passes or throws.
    /// </summary>
    public async Task QaFreeCreative()
    {
        // Both guards must hold: the command-line flag, and a profile folder whose name starts
        // with "native-qa-". Without them the run would overwrite the accounts, settings and
        // folders of a normal profile.
        if (!Program.Args.Contains("--qa-free-edition") || !Path.GetFileName(profile).StartsWith("native-qa-", StringComparison.Ordinal))
            throw new InvalidOperationException("Free creative QA requires the isolated Free edition scenario.");
        var checks = new List<string>();
        // A false value throws with the assertion name as the message, so checks holds only the
        // assertions that passed before the failure.
        void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        var fixture = Path.Combine(profile, "free-creative-checks.json");
        // These fields are the ones the run replaces or hooks into: settings, accounts,
        // subscription state, clipboard writer, private-code hook, corporate sign-in flag and
        // stationery picker. Each is kept so finally can reassign it.
        var previousSettings = settings; var previousAccounts = accounts;
        var previousSubscription = HasSubscriptionFeatures;
        var previousCloneClipboard = codeClipboardWriter;
        var previousPrivateCodes = privateCodeDesktop;
        var previousCorporate = corporateSignedInForQa;
        var previousPicker = QaStationeryPicker;
        // The outer try only guarantees restoration. The inner catch writes the failure fixture
        // and rethrows, so the fixture exists before the finally cleanup starts.
        try
        {
            try
            {
            var initial = new UserSettings();
            Check(initial.Animal == "butler-bob" && initial.NotifierEdition == "incredimail-retro",
                "A fresh profile selects the original Butler Bob");
            var owner = new MailAccount { Id = "creative-free-qa", Email = "creative@example.invalid", Name = "Creative QA", Default = true };
            // The single default account replaces all accounts for the run, and every later draft,
            // folder and order is tied to its Id.
            accounts = [owner];
            // A profile may already contain Pro's saved house notifier. Free remains capped at Bob.
            settings = new() { Offline = true, CheckOnStartup = false, AutoCheck = false, LiveListening = false,
                SetupComplete = true, AutomaticUpdates = false, Sound = false, NotifierAlwaysOnTop = false, Animations = false,
                NotifierEdition = "halloween", Animal = "mochi", RandomNotifiers = true, MailboxAccountId = owner.Id,
                AfterDarkEnabled = true };
            // The account, settings and one INBOX folder are persisted before the reload, so
            // QaReload and RefreshMailboxPlan read the fixture rather than earlier in-memory
            // state.
            vault.Save(accounts); store.Settings = settings; store.SaveFolders(owner.Id, [new("creative-free-qa","INBOX","Inbox","inbox",0)]);
            // Paid features go off before the reload. The saved halloween edition, mochi
            // character, rotation and AfterDark flag become paid preferences that Free must ignore
            // without erasing.
            SetSubscriptionForQa(false); QaReload(); RefreshMailboxPlan();
            ShowArrivalNotifier(1, [new MailRow("qa-arrival", owner.Id, "INBOX", 1, "1", "Hello", $"Jamie <sender@example.invalid>", owner.Email,
                DateTimeOffset.Now, false, false, false)]);
            // The null-conditional reads make a missing delivery or notifier fail this assertion
            // instead of throwing a null reference.
            Check(retroDelivery?.Character.Id == "butler-bob" && (notifier?.IsVisible ?? false) && afterDarkNotice is null,
                "Free incoming mail uses original Bob with a saved paid edition, rotation and an inactive add-on");
            notifier!.Close();
            // The returned task is awaited only after the picker and preview are closed. Until
            // then the picker is found through notifierPicker, polled by WaitFor.
            var manager = ChooseNotifier();
            await WaitFor(() => notifierPicker is not null, "Notifier picker opens");
            var picker = notifierPicker!;
            Check(picker.GetVisualDescendants().OfType<ComboBox>().Single(b => AutomationProperties.GetName(b) == Localization.T("Notifier collection")).SelectedItem?.ToString() == "IncrediMail Retro Notifiers", "Free picker opens with Bob's collection");
            // UiAction clicks, waits for upgradeDialog, asserts it and closes it. So "Set
            // notifier" passes only if Free refuses it with the membership offer.
            await UiAction(() => CreativeQa.Click(picker, Localization.T("Set notifier")), "A costume cannot be selected or previewed on Free");
            SelectCharacter(picker, "butler-bob");
            // Preview cleanup must not zero saved paid notifier or rotation preferences.
            Check(retroDelivery?.Character.Id == "butler-bob" && settings.Animal == "mochi" && settings.AfterDarkEnabled && settings.RandomNotifiers,
                "Previewing Bob keeps the prior paid notifier, rotation and pack preferences");
            notifier!.Close(); picker.Close();
            // WaitFor polls every 50 ms and throws InvalidOperationException with the step name
            // once 30 seconds pass.
            await manager; async Task WaitFor(Func<bool> condition, string name) { var until = DateTimeOffset.UtcNow.AddSeconds(30); while (!condition()) { if (DateTimeOffset.UtcNow > until) throw new InvalidOperationException(name + " timed out."); await Task.Delay(50); } }
            // A refused step must raise the membership offer; the offer is closed again so the
            // run can go on.
            async Task UiAction(Action action, string name) { action(); await WaitFor(() => upgradeDialog is not null, name); Check(upgradeDialog is not null, name); upgradeDialog!.Close(); }
            // Picker tiles carry the character id as their tag; clicking one plays its preview.
            void SelectCharacter(Window window, string id) => window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Tag, id)).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

            // The first hero preview is an unowned pack on Free, so the request must raise the
            // offer and packPreviewWindow must stay null.
            await UiAction(() => ShowPackPreview(HeroPreviews[0], true, false), "An unowned pack cannot play a desktop performance on Free");
            Check(packPreviewWindow is null, "No blocked pack preview was created");
            // The private-code hook is forced on, and clipboard writes are captured into copied.
            // "Copy code" can then be checked without the system clipboard.
            privateCodeDesktop = () => true; string? copied = null;
            codeClipboardWriter = async value => { copied = value; await Task.CompletedTask; };
            // The queued code expires two minutes after queuing. On Free it must appear on a
            // RetroNotifierStage and not on a VerificationCourierStage.
            QueueVerificationCode(new("482619", "verify@example.invalid", owner.Id, "free-test-code", DateTimeOffset.UtcNow.AddMinutes(2)));
            await WaitFor(() => codeCourierWindow?.GetVisualDescendants().OfType<RetroNotifierStage>().Any() == true, "Verification sign appears");
            var courier = codeCourierWindow!;
            Check(courier.GetVisualDescendants().OfType<RetroNotifierStage>().Any() && !courier.GetVisualDescendants().OfType<VerificationCourierStage>().Any(), "Free verification codes arrive with Bob");
            // Saves a screenshot of the courier window into the profile under the given label.
            await NativeQa.Capture(courier, profile, "free-bob-verification", 1);
            CreativeQa.Click(courier, Localization.T("Copy code"));
            Check(copied == "482619", "Copy code returns the original detected digits");
            courier.Close();
            // Filters the whole library to the "shell-mail" edition. Exactly one item must remain,
            // the Pip animation.
            var cartoons = creativeLibrary.Items.Where(c=>c.Edition=="shell-mail").ToList();
            Check(cartoons.Count==1 && cartoons[0].Id=="courier-classic-pip" && cartoons[0].Kind=="Animations", "Only the normal Pip animation can be inserted from the entire shipped gallery");
            // The gallery task is awaited only after an item is chosen. OwnedWindows.Last picks
            // the newest gallery window if more than one has that title.
            var inserted = CartoonGallery();
            await WaitFor(() => OwnedWindows.Any(w => w.Title == Localization.T("Creative gallery")), "Creative gallery opens"); var gallery = OwnedWindows.Last(w => w.Title == Localization.T("Creative gallery"));
            await UiAction(() => CreativeQa.Click(gallery, "Count Pip"), "Count Pip stays locked in the full gallery");
            // A refused gallery item must not open a composer or close the gallery.
            Check(gallery.IsVisible && !draftEditors.Any(), "A blocked gallery item leaves the gallery open");
            CreativeQa.Click(gallery, "Use courier-classic-pip"); await inserted;
            await WaitFor(() => draftEditors.Values.Any(), "Free Pip opens a composer");
            // The newest editor is the one just opened. Single expects exactly one canvas in it,
            // which already holds Pip (count 1).
            var writer = draftEditors.Values.Last(); var canvas = writer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            Check(canvas.IllustrationCount==1, "Free Pip is inserted into a new email");
            var subject = writer.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText==Localization.T("Subject")); subject.Text="Free creative fixture";
            // The text is set, focused and fully selected so the "B" click bolds all of it. The
            // saved-draft check later looks for a bold TextStyle.
            var source = canvas.GetVisualDescendants().OfType<LetterTextBox>().Last(); source.Text="Hello from Free."; source.Focus(); source.SelectAll();
            CreativeQa.Click(writer, "B");
            // The caret and both selection ends go to the text's end, which clears the selection
            // before images are added.
            source.CaretIndex = source.SelectionStart = source.SelectionEnd = source.Text.Length;
            // Resolves the bundled logo as a storage file. A null result stops the run with
            // InvalidDataException.
            var file = await writer.StorageProvider.TryGetFileFromPathAsync(new(MediaPath("assets/logo.png"))) ?? throw new InvalidDataException("Missing isolated photo fixture");
            var photo = file;
            // ClipboardFixture replaces the clipboard read with a transfer holding the logo file.
            // The context-menu Paste then runs the canvas's own paste path, taking the count from
            // 1 to 2.
            canvas.ClipboardFixture = () => { var data = new DataTransfer(); data.Add(DataTransferItem.CreateFile(photo!)); return Task.FromResult<IAsyncDataTransfer?>(data); };
            source.ContextMenu!.Items.OfType<MenuItem>().Single(i=>Equals(i.Header,Localization.T("Paste"))).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await WaitFor(() => canvas.IllustrationCount==2, "Free context-menu paste inserts a personal image");
            // The picker fixture returns the same file, so "Insert image…" takes the count to 3.
            // The canvas must then also show three Image visuals.
            canvas.ImagePickerFixture = _ => Task.FromResult<IReadOnlyList<IStorageFile>>([photo]);
            CreativeQa.Click(writer, "Insert image…");
            await WaitFor(() => canvas.IllustrationCount==3 && canvas.GetVisualDescendants().OfType<Image>().Count()==3, "Free toolbar file picker inserts a personal image");
            // Tabs are located by their localized tooltip, so these lookups follow the UI
            // language.
            var tabs = writer.GetVisualDescendants().OfType<TabControl>().Single(); var tab = tabs.Items!.OfType<TabItem>().Single(t=>Equals(ToolTip.GetTip(t),Localization.T("Sounds"))); tabs.SelectedItem = tab;
            var soundShelf = (ScrollViewer)tab.Content!; await WaitFor(() => soundShelf.GetVisualDescendants().OfType<Button>().Any(), "The Free sound shelf opens");
            soundShelf.GetVisualDescendants().OfType<ComboBox>().Single(c=>c.Name=="SoundCollection").SelectedItem = BuiltInCollectionName("classic");
            // Picks the first classic character other than pip. Its greeting button label is built
            // with the same Localization.Format text the shelf uses.
            var stationedCharacter = catalog.Characters.First(c=>c.Edition=="classic" && c.Id!="pip");
            var attachLabel = Localization.Format("Attach {0} greeting", stationedCharacter.Name);
            await WaitFor(() => soundShelf.GetVisualDescendants().OfType<Button>().Any(b=>AutomationProperties.GetName(b)==attachLabel), "The chosen stock greeting appears");
            CreativeQa.Click(writer, attachLabel);
            // The stored draft is read right after attaching, so this passes only if the attach
            // persisted the draft. The attachment must match the character's first sound file byte
            // for byte, and NotifierEdition must still be halloween.
            var withCharacter = store.Drafts().Single(d=>d.Subject==subject.Text);
            Check(settings.NotifierEdition=="halloween" && withCharacter.Attachments.Count==1 &&
                AttachmentFiles.Read(withCharacter.Attachments[0]).AsSpan().SequenceEqual(File.ReadAllBytes(MediaPath(stationedCharacter.Sounds[0].File))), "Free can attach a stock WAV from another edition without changing its notifier");
            var letters = tabs.Items!.OfType<TabItem>().Single(t=>Equals(ToolTip.GetTip(t),Localization.T("Letters"))); tabs.SelectedItem = letters;
            var paperShelf = (CreativeShelf)letters.Content!;
            const string paperLabel = "Use pip-letter";
            await WaitFor(() => paperShelf.GetVisualDescendants().OfType<Button>().Any(b=>AutomationProperties.GetName(b)==paperLabel), "The visible Letters shelf contains Pip’s Special Delivery");
            var paperTile = paperShelf.GetVisualDescendants().OfType<Button>().Single(b=>AutomationProperties.GetName(b)==paperLabel);
            // The Pip letterhead tile is visible on Free but locked, so clicking it must raise the
            // offer.
            await UiAction(() => paperTile.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)), "Pip letterhead is locked in the Style Box");
            CreativeQa.Click(writer, "Save draft");
            var draft = store.Drafts().Single(d=>d.Subject==subject.Text);
            // The saved draft must keep plain paper and no letterhead. It needs three cartoons,
            // exactly two unpinned (the two pasted photos), the typed text and at least one bold
            // style.
            Check(draft.Paper=="plain" && draft.Letter is null && draft.Cartoons.Count==3 && draft.Cartoons.Count(image=>!image.Pinned)==2 && draft.Body.Contains("Hello from Free.") && draft.TextStyles.Any(s=>s.Bold == true), "Free plain paper preserves styled text, Pip and both personal photos");
            writer.Close();
            // Merely assigning personal stationery counts as a refused step here and must raise
            // the offer.
            await UiAction(() => settings.CustomStationery = [StationeryTemplates.Import("free-paper","Blocked",StationeryTemplates.Personal)], "Personal stationery management requires membership");
            // The path does not exist, so a refusal shows that access is checked before any file
            // read.
            await UiAction(() => InstallStationeryPack("pending", this), "Opening a stationery pack checks access before reading its bytes");
            SetSubscriptionForQa(true);
            // Turning membership back on must find the saved halloween/mochi choice, rotation and
            // AfterDark flag untouched by the Free run.
            Check(HasSubscriptionFeatures && settings.Animal=="mochi" && settings.NotifierEdition=="halloween" &&
                settings.RandomNotifiers && settings.AfterDarkEnabled, "Restoring membership recovers the user's saved notifier and rotation");

            // With rotation off, delivery has to resolve to the saved pair, keyed as
            // "edition:character".
            var saved = settings with { RandomNotifiers=false };
            Check(CreativeAccess.DeliveryCharacter(catalog,saved,true)?.Key=="halloween:mochi", "Paid delivery uses the saved edition and character");

            // Export while paid is still possible. Expiry while the save dialog is open must only discard the bytes.
            var paper = StationeryTemplates.Import("pending-export","Export during expiry","<p>Before expiry</p><div>{{message}}</div>");
            settings.CustomStationery = [paper];
            // RunContinuationsAsynchronously stops TrySetResult from running the export
            // continuation inline on the test's call. choseFile records that the export reached
            // its picker.
            var choosingFile = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously); var choseFile = false;
            QaStationeryPicker = () => { choseFile = true; return choosingFile.Task; };
            var export = ExportStationeryPack(this, paper);
            await WaitFor(() => OwnedWindows.Any(w=>w.Title==Localization.T("Create a company stationery pack")), "Paid export review opens");
            var review = OwnedWindows.Last(w=>w.Title==Localization.T("Create a company stationery pack"));
            review.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText==Localization.T("Company / publisher")).Text="Fixture studio";
            CreativeQa.Click(review, Localization.T("Export pack…"));
            await WaitFor(() => choseFile, "Paid export reaches its picker");
            // Membership is dropped while the save picker is still pending. The path is supplied
            // only afterwards, so the export must refuse and write nothing.
            SetSubscriptionForQa(false); var forbiddenFile = Path.Combine(profile,"expired-export.torterixstationery");
            await UiAction(() => choosingFile.TrySetResult(forbiddenFile), "Expiry while choosing an export path prompts for membership");
            Check(!File.Exists(forbiddenFile), "No stationery export file is written after membership expires");
            // Closing the review lets the export task finish. The picker hook is restored here and
            // again in finally.
            review.Close(); await export;
            QaStationeryPicker = previousPicker;
            // The complete serializer must preserve an existing prior export, not merely omit the failed partial file.
            var existingExport = Path.Combine(profile,"existing-export.torterixstationery"); File.WriteAllText(existingExport,"prior export");
            var existingPack = new StationeryPack("TORTERIX.StationeryPack",1,"pending","Pending export","Fixture studio","1.0.0","",[paper]);
            // The callback revokes membership and returns true. TryWrite must then return false,
            // leave the prior file text unchanged, and leave no path containing "pending" in the
            // profile folder.
            var serializationSucceeded = StationeryPacks.TryWrite(existingExport, existingPack, () => { SetSubscriptionForQa(false); return true; });
            Check(!serializationSucceeded && File.ReadAllText(existingExport)=="prior export" &&
                !Directory.GetFiles(Path.GetDirectoryName(existingExport)!).Any(p=>p.Contains("pending"))
                , "Expiry after serialization preserves the previous export and removes pending output");
            // Membership comes back so the next stage can build a paid draft.
            SetSubscriptionForQa(true);

            // A design created by a paid tester remains readable/editable after redemption ends.
            var creativeLetter = creativeLibrary.Items.Single(i=>i.Kind=="Letters" && i.Id=="pip-letter");
            Compose(false,false,null,false,null,creativeLetter,null); await WaitFor(() => draftEditors.Values.Any(), "Paid stationery opens a writer");
            writer = draftEditors.Values.Last();
            writer.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText==Localization.T("Subject")).Text="Prior paid design";
            canvas = writer.GetVisualDescendants().OfType<LetterCanvas>().Single(); canvas.GetVisualDescendants().OfType<LetterTextBox>().First().Text="Keep this old design.";
            // The session callback for this writer inserts the Halloween Pip illustration into the
            // paid draft.
            creativeSessions[writer](creativeLibrary.Items.Single(i=>i.Id=="courier-halloween-pip"));
            CreativeQa.Click(writer,"Save draft"); writer.Close();
            var styled = store.Drafts().Single(d=>d.Subject=="Prior paid design");
            // Membership is dropped before reopening the stored draft. It is then saved again
            // without edits.
            SetSubscriptionForQa(false); Compose(false,false,styled,false,null,null,null);
            await WaitFor(() => draftEditors.Values.Any(), "Existing paid draft reopens on Free");
            writer = draftEditors.Values.Last();
            CreativeQa.Click(writer,"Save draft"); writer.Close();
            var reopened = store.Drafts().Single(d=>d.Subject=="Prior paid design");
            // Body, letterhead id and image bytes, and the single cartoon's PNG bytes must all
            // equal the paid draft's values.
            Check(reopened.Body==styled.Body && reopened.Letter?.Id==creativeLetter.Id && reopened.Letter.Image.AsSpan().SequenceEqual(styled.Letter.Image) &&
                reopened.Cartoons.Single().Png.AsSpan().SequenceEqual(styled.Cartoons.Single().Png),
                "Reopening and saving on Free preserves existing paid letterhead, illustration and words");
            // Builds the outgoing message with the owner as recipient. The HTML body must
            // reference the cartoon by its content id.
            using var mime = MailEngine.Compose(owner, reopened with { To=owner.Email }, catalog.Html(reopened));
            Check(mime.HtmlBody?.Contains("cid:" + CreativeCatalog.CartoonContentId(reopened.Cartoons.Single())) ?? false, "The existing illustrated draft retains its outgoing inline MIME on Free");
            var companyPaper = StationeryTemplates.Import("company","Purchased company paper","<h1>Fixture company</h1><div>{{message}}</div>");
            var pack = new StationeryPack("TORTERIX.StationeryPack",1,"owned-creative-qa","Company pack","Fixture studio","1.0.0","Local paid order fixture.",[companyPaper]);
            var purchasedPath = Path.Combine(profile,"purchased-creative.torterixstationery"); StationeryPacks.Write(purchasedPath,pack);
            // ReadDelivery's hash becomes the order's NativePackSha256, which binds the order to
            // these exact pack bytes.
            var delivery = StationeryPacks.ReadDelivery(purchasedPath);
            var order = new CorporateOrder("creative-order","Fixture studio",owner.Email,"","",24900,"usd","paid","delivered","fixture",0,0,null,null,"","","")
                { NativePackUrl = "https://downloads.example/releases/TORTERIX-Corporate-creative-Stationery-1.0.0.torterixstationery", NativePackSha256 = delivery.Hash };
            // The corporate sign-in flag is set before applying the paid order, so the purchase
            // can be recorded for the pack.
            corporateSignedInForQa=true;await ApplyPurchasedPaperOrders([order], lifetime.Token);
            // The prompt task's result tells whether the pack was installed. It completes after
            // "Install designs" is clicked in the review window.
            var prompt = InstallStationeryPack(purchasedPath);
            await WaitFor(() => OwnedWindows.Any(w => w.Title == Localization.T("Install company stationery")), "A purchased pack reaches the real review on Free");
            CreativeQa.Click(OwnedWindows.Last(w => w.Title == Localization.T("Install company stationery")), Localization.T("Install designs"));
            Check(await prompt, "The purchased stationery pack installs on Free");
            var owned = settings.CustomStationery.Single(p=>p.PackId==pack.Id);
            // Only the installed record passes CanUsePaper. A copy with edited HTML and the
            // original imported paper are both refused.
            Check(CanUsePaper(owned) && !CanUsePaper(owned with { Html="<p>Another design</p><div>{{message}}</div>" }) &&
                !CanUsePaper(companyPaper), "Only the exact ordered design is allowed, including after a forged ID or HTML change");
            purchasedPapers=null; // Force the receipt to be rebuilt as after a restart.
            Check(CanUsePaper(owned), "The account-bound purchase receipt reopens from protected storage while offline");
            // Composing with the owned stationery must open a writer on Free without a membership
            // offer.
            Compose(false,false,null,false,null,null,owned); await WaitFor(() => draftEditors.Values.Any(), "Owned stationery opens the writer on Free");
            writer = draftEditors.Values.Last();
            writer.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<LetterTextBox>().First().Text="Writing with purchased paper.";
            writer.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText==Localization.T("Subject")).Text="Free with company paper";
            CreativeQa.Click(writer,"Save draft"); writer.Close();
            var purchasedDraft = store.Drafts().Single(d=>d.Subject== "Free with company paper");
            Check(purchasedDraft.CustomStationery?.PackId==pack.Id && purchasedDraft.Body=="Writing with purchased paper.", "Free can write on the separately purchased letterhead");
            // Same pack id, but a changed description gives different bytes and a different hash.
            // Installing it must raise the offer rather than reuse the purchase.
            var different = Path.Combine(profile,"different-creative.torterixstationery"); StationeryPacks.Write(different,pack with { Description="Different bytes for the same ID" });
            await UiAction(() => InstallStationeryPack(different, this), "A pack with a copied identity and another checksum cannot use the purchase");
            // A refunded order must remove access while the installed design stays in the settings
            // list.
            await ApplyPurchasedPaperOrders([order with { PaymentState="refunded" }], lifetime.Token);
            Check(!CanUsePaper(owned) && settings.CustomStationery.Any(p=>p.PackId==pack.Id), "A refunded order removes reusable access and preserves the saved design");
            // Reached only when every Check passed. The fixture then lists all assertion names
            // with ready true.
            File.WriteAllText(fixture, Json.Write(new { ready = true, checks, skipped = false }));
            }
            catch (Exception error)
            {
                // The failure fixture keeps the assertions passed so far and the exception text,
                // and rethrowing lets the caller see the failure.
                File.WriteAllText(fixture, Json.Write(new { ready = false, checks, error = error.ToString(), skipped = false }));
                throw;
            }
        }
        finally
        {
            // Closes any window the run may have left open, including after a failure partway
            // through.
            upgradeDialog?.Close(); notifierPicker?.Close();
            notifier?.Close(); packPreviewWindow?.Close(); ClearVerificationCodes();
            // Loops over a snapshot of the editor windows rather than the live collection.
            foreach (var window in draftEditors.Values.ToArray()) window.Close();
            // Clearing purchasedPapers makes the receipt rebuild from the restored accounts and
            // settings instead of the fixture's.
            privateCodeDesktop = previousPrivateCodes; codeClipboardWriter = previousCloneClipboard; QaStationeryPicker = previousPicker; corporateSignedInForQa = previousCorporate; purchasedPapers = null; accounts = previousAccounts; settings = previousSettings;
            // The restored settings and accounts are persisted before the subscription state is
            // reapplied and the window reloads.
            store.Settings = settings; vault.Save(accounts);
            SetSubscriptionForQa(previousSubscription); QaReload(); RefreshMailboxPlan();
        }
    }}
