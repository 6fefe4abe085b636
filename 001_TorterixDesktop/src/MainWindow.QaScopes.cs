/*
 * Nested helpers of MainWindow for three jobs: copying a one-time code to the clipboard, running
 * scripted QA scenarios, and loading, filtering and indexing the mail list. The QA types (code
 * courier, AI spam, notifier picker and pack checks) share one pattern. Verify throws
 * InvalidOperationException carrying the check name on failure and appends the name to the shared
 * checks list on success, and WaitUntil polls a condition before handing its final result to
 * Verify. Most condition methods read live fields of the owning MainWindow, such as its store,
 * accounts, visibleCode and open windows, and fixture builders write MIME messages into
 * Owner.store. Chained types reach the window through their links, for example PackItemChecks →
 * PackPreviewChecks → TestHarness → PickerChecks → Owner.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using Torterix.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Buffers.Text;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using MimeKit;
using System.Threading;
using System.Threading.Tasks;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
  private sealed partial class CopyCodeScope {
  /// <summary>
  /// Unless preview is set, the code is copied only while code notices are allowed and ExpiresAt is
  /// still in the future; otherwise the window closes without copying. Any failure inside the try,
  /// including a failing writer delegate, only changes the button text, because this async void
  /// method must not let exceptions escape.
  /// </summary>
  internal async void CopyCode() {
    if (!preview && (!Host.CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow)) { window.Close(); return; }
    try {
      // An injected codeClipboardWriter takes precedence over the window clipboard, so the code
      // can be captured without touching the system clipboard.
      if (Host.codeClipboardWriter != null) await Host.codeClipboardWriter (code.Code); else {
        IClipboard? clipboard = window.Clipboard;
        // A missing clipboard is turned into an exception so that it reaches the same retry text
        // as a failed write.
        if (clipboard == null) throw new InvalidOperationException();
        await clipboard.SetTextAsync(code.Code);
      }
      // Both the visible caption and the automation name change, so screen readers announce the
      // success as well.
      copy.Content = Localization.T("Copied ✓"); AutomationProperties.SetName(copy, Localization.T("Code copied"));
    } catch { copy.Content = Localization.T("Try copying again"); }
  }
  }
  private sealed class CourierQaChecks {
  public List<string> checks;
  public MainWindow Owner;
  public List<string> images;
  public List<string> copied;
  /// <summary>
  /// A failed check stops the scenario at once; only checks that passed are recorded in checks.
  /// </summary>
  internal void Verify(bool pass, string name) { if (!pass) throw new InvalidOperationException(name); checks.Add(name); }
  /// <summary>
  /// Polls every 25 ms until the stopwatch passes the limit, then evaluates done once more, so a
  /// condition that becomes true at the last moment still passes. With milliseconds 0 the loop
  /// never waits and done is checked only twice.
  /// </summary>
  internal async Task WaitUntil(Func<bool> done, string name, int milliseconds = 6000) { var watch = Stopwatch.StartNew(); while (!done() && watch.ElapsedMilliseconds < milliseconds) await Task.Delay(25); Verify(done(), name); }
  /// <summary>
  /// The image name is recorded only after the capture completes, so a capture that throws leaves
  /// images unchanged.
  /// </summary>
  internal async Task CaptureShot(Window window, string name) { await Task.Delay(100); await NativeQa.Capture(window, Owner.profile, name, 1d); images.Add(name + ".png"); }
  /// <summary>
  /// A subject containing "6-digit" (ordinal, case-sensitive) selects the first HTML template; any
  /// other subject gets the generic sign-in template. The message is multipart/alternative with a
  /// plain fallback, is dated 20 seconds ago, and has a MessageId built from account id and uid. It
  /// is serialized once and the raw bytes are stored by provider: google uses the uid in hex (uid
  /// 26 → "1a"), microsoft uses "remote-" + uid, and any other provider goes to SaveMessage under
  /// INBOX. The store's return value is passed back.
  /// </summary>
  internal string BuildCodeMessage(MailAccount account, uint uid, string code = "482619", string subject = "Your verification code") { var html = subject.Contains("6-digit", StringComparison.Ordinal) ? "<h1>TikTok 6-digit code</h1><p>Your 6-digit code is: <strong>" + code + "</strong></p><p>Use this code to log in to your TikTok account.</p>" : "<h1>Your sign-in code</h1><p>Your verification code is <strong>" + code + "</strong>.</p><p>This code expires in 10 minutes.</p>"; using var message = new MimeMessage { Subject = subject, MessageId = $"courier-ui-{account.Id}-{uid}@fixture.invalid", Date = DateTimeOffset.UtcNow.AddSeconds(-20), Body = new Multipart("alternative") { new TextPart("plain") { Text = "View this message using an HTML email reader." }, new TextPart("html") { Text = html } } }; message.From.Add(new MailboxAddress("Example service", "signin@service.example")); message.To.Add(new MailboxAddress("Fictional recipient", account.Email)); using var stream = new MemoryStream(); message.WriteTo(stream); return account.Provider == "google" ? Owner.store.GmailSave(account, "INBOX", uid.ToString("x"), message, stream.ToArray(), false, false, 0, false) : account.Provider == "microsoft" ? Owner.store.SaveGraph(account, "fixture-inbox", "remote-" + uid, message, stream.ToArray(), false, false, 0, false) : Owner.store.SaveMessage(account, "INBOX", uid, "fixture-1", message, stream.ToArray(), false, false); }
  /// <summary>
  /// Matches the Func&lt;string, Task&gt; shape of a clipboard writer; it records the value and
  /// completes synchronously.
  /// </summary>
  internal Task RecordCopy(string value) { copied.Add(value); return Task.CompletedTask; }
  internal bool CourierWindowExists() => Owner.codeCourierWindow != null;
  internal bool HasOneCopy() => copied.Count == 1;
  internal bool HasTwoWaitingCodes() => Owner.waitingCodes.Count == 2;
  /// <summary>
  /// Reads indexes 1 and 2 of Owner.accounts, so those entries must exist; when no code is visible,
  /// the left side is null.
  /// </summary>
  internal bool VisibleForAccountOne() => Owner.visibleCode?.AccountId == Owner.accounts[1].Id;
  internal bool VisibleForAccountTwo() => Owner.visibleCode?.AccountId == Owner.accounts[2].Id;
  internal bool VisibleCodeIs123789() => Owner.visibleCode?.Code == "123789";
  internal bool VisibleCodeIs654321() => Owner.visibleCode?.Code == "654321";
  internal bool CourierWindowIsOpen() => Owner.codeCourierWindow != null;
  internal bool CourierWindowIsClosed() => Owner.codeCourierWindow == null;
  internal bool HasCourierSettings() => Owner.codeCourierSettings != null;
  internal bool CourierWindowStillOpen() => Owner.codeCourierWindow != null;
  }
  /// <summary>
  /// Checks and fixtures for the AI spam scenarios. They share the checks and images lists with the
  /// rest of the run.
  /// </summary>
  private sealed class AiSpamQaChecks {
  public List<string> checks;
  public MainWindow Owner;
  public List<string> images;
  internal void Verify(bool pass, string name) { if (!pass) throw new InvalidOperationException(name); checks.Add(name); }
  /// <summary>
  /// Clicking is done by raising Button.ClickEvent directly rather than by simulated input, and it
  /// is preceded by a recorded "&lt;caption&gt; is available" check.
  /// </summary>
  internal void ClickButton(Window window, string caption) { var button = Control<Button>(window, caption); Verify(button.IsEnabled, caption + " is available"); button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)); }
  internal async Task WaitUntil(Func<bool> complete, string description, int timeout = 6000) { var clock = Stopwatch.StartNew(); while (!complete() && clock.ElapsedMilliseconds < timeout) await Task.Delay(30); Verify(complete(), description); }
  /// <summary>
  /// The "AI Spam Guardian" window gets its height nudged by one and restored, and every visual is
  /// invalidated, to force a fresh layout and render before capture. That window is rendered on the
  /// UI thread at Render priority into a bitmap of Bounds × scale pixels at 96 × scale DPI: bounds
  /// 400×300 at scale 2 give 800×600 at 192 DPI, with fractions truncated by the int cast. Other
  /// windows use NativeQa.Capture.
  /// </summary>
  internal async Task CaptureSurface(Window window, string name, double scale = 1d) { if (window.Title == "AI Spam Guardian") { var h = window.Height; window.Height = h + 1; await Task.Delay(50); window.Height = h; } await Task.Delay(100); window.UpdateLayout(); foreach (var visual in window.GetVisualDescendants()) visual.InvalidateVisual(); window.InvalidateVisual(); await Task.Delay(80); if (window.Title == "AI Spam Guardian" && window.Content is Control surface) await Dispatcher.UIThread.InvokeAsync(() => { using var bitmap = new RenderTargetBitmap(new PixelSize((int)(surface.Bounds.Width * scale), (int)(surface.Bounds.Height * scale)), new Vector(96 * scale, 96 * scale)); bitmap.Render(surface); bitmap.Save(Path.Combine(Owner.profile, name + ".png"), new PngBitmapEncoderOptions()); }, DispatcherPriority.Render); else await NativeQa.Capture(window, Owner.profile, name, scale); images.Add(name + ".png"); }
  internal string BuildSpamMessage(MailAccount account, uint uid, string sender, string subject, string body, bool authenticated = true) { using var message = new MimeMessage { MessageId = $"ai-spam-qa-{account.Id}-{uid}@fixture.invalid", Subject = subject, Date = DateTimeOffset.UtcNow.AddMinutes(-1), Body = new TextPart("plain") { Text = body } }; message.From.Add(new MailboxAddress("Fixture sender", sender)); message.To.Add(new MailboxAddress("Fixture recipient", account.Email)); message.Headers.Add("Return-Path", "<" + sender + ">"); var domain = sender[(sender.LastIndexOf('@') + 1)..]; var authority = account.Provider == "google" ? "mx.google.com" : account.Provider == "imap" ? "mx.fixture.invalid" : "untrusted-receiver.fixture.invalid"; if (authenticated) message.Headers.Add("Authentication-Results", authority + "; spf=pass smtp.mailfrom=" + sender + "; dmarc=pass header.from=" + domain); using var stream = new MemoryStream(); message.WriteTo(stream); return account.Provider == "google" ? Owner.store.GmailSave(account, "INBOX", uid.ToString("x"), message, stream.ToArray(), false, false, 0, false) : account.Provider == "microsoft" ? Owner.store.SaveGraph(account, "fixture-inbox", "graph-" + uid, message, stream.ToArray(), false, false, 0, false) : Owner.store.SaveMessage(account, "INBOX", uid, "fixture-7", message, stream.ToArray(), false, false); }
  internal bool IsNotHidden(string id) => !Owner.store.IsAiSpamHidden(id);
  internal bool SettingsWindowIsOpen() => Owner.aiSpamSettingsWindow != null;
  /// <summary>
  /// Exact double equality holds here because the stored value is compared with the same literal
  /// the scenario sets.
  /// </summary>
  internal bool MinimumScoreIs9999() => Owner.store.AiSpamOptions.MinimumScore == 99.99;
  internal bool MinimumScoreIs99() => Owner.store.AiSpamOptions.MinimumScore == 99;
  internal bool MinimumScoreIs9995() => Owner.store.AiSpamOptions.MinimumScore == 99.95;
  /// <summary>
  /// Rows whose Tag is not an AiSpamRecord never match.
  /// </summary>
  internal bool RowBelongsToAccountOne(ListBoxItem x) => x.Tag is AiSpamRecord r && r.AccountId == Owner.accounts[1].Id;
  internal bool ReplyIsDisabled() => !Owner.store.AiSpamOptions.ReplyEnabled;
  internal bool NoticeWindowIsOpen() => Owner.aiSpamNoticeWindow != null;
  internal bool SettingsWindowIsOpenAgain() => Owner.aiSpamSettingsWindow != null;
  }
  private sealed class QaScenarioState {
  public List<string> sources;
  public Window dialog;
  public AiSpamRecord restored;
  public AiSpamQaChecks QaChecks;
  public Func<AiSpamRecord, bool> RestoredMatchPredicate;
  public Func<AiSpamBan, bool> BanPredicate;
  /// <summary>
  /// sources holds the ids of the original messages; a row passes only if its id is not among them.
  /// </summary>
  internal bool IsNotSource(MailRow x) => !sources.Contains(x.Id);
  internal bool SaveEnabled() => Control<Button>(dialog, "Save changes").IsEnabled;
  internal bool SaveEnabledAgain() => Control<Button>(dialog, "Save changes").IsEnabled;
  /// <summary>
  /// Three conditions must all hold. The record with restored.Key must be marked restored, its
  /// sender must be trusted, and no ban may remain for that sender. Single throws unless exactly
  /// one record in AiSpamRecent(100) has the key. The predicates are cached through ??= on first
  /// use, and restored must be set before this runs.
  /// </summary>
  internal bool IsRestoreComplete() => QaChecks.Owner.store.AiSpamRecent(100).Single(RestoredMatchPredicate ??= MatchesRestored).IsRestored && QaChecks.Owner.store.AiSpamTrustedSenders().Contains(restored.Sender) && QaChecks.Owner.store.AiSpamBans().All(BanPredicate ??= IsNotRestoredSender);
  internal bool MatchesRestored(AiSpamRecord x) => x.Key == restored.Key;
  internal bool IsNotRestoredSender(AiSpamBan x) => x.Sender != restored.Sender;
  internal bool IsNotRestoredSenderAgain(AiSpamBan x) => x.Sender != restored.Sender;
  }
  private sealed class AccountScanJob {
  public MailAccount account;
  public QaScenarioState Restore;
  /// <summary>
  /// Each call builds a new AiSpamWorkflow over the shared store and processes one account against
  /// all accounts, cancelled with the window lifetime token.
  /// </summary>
  internal AiSpamBatch RunBatch() => new AiSpamWorkflow(Restore.QaChecks.Owner.store).Process(account, Restore.QaChecks.Owner.accounts, Restore.QaChecks.Owner.lifetime.Token, null);
  }
  private sealed class PickerChecks {
  public List<string> checks;
  public MainWindow Owner;
  public Func<bool> IsDone;
  internal void Verify(bool value, string text) { if (!value) throw new InvalidOperationException(text); checks.Add(text); }
  /// <summary>
  /// Waits up to 600 rounds of 30 ms, at least about 18 seconds. The bound is a count rather than a
  /// clock, so slow delays stretch the real time.
  /// </summary>
  internal async Task WaitUntil(Func<bool> done, string text) { for (var i = 0; i < 600 && !done(); i++) await Task.Delay(30); Verify(done(), text); }
  /// <summary>
  /// Single throws if the picker shows no combo box, or more than one, with this automation name.
  /// </summary>
  internal ComboBox FindNotifierCombo() => Owner.notifierPicker.GetVisualDescendants().OfType<ComboBox>().Single(x => AutomationProperties.GetName(x) == "Notifier collection");
  /// <summary>
  /// Paid pack buttons are recognized only by a string Tag starting with "paid:".
  /// </summary>
  internal List<Button> PaidPackButtons() => Owner.notifierPicker.GetVisualDescendants().OfType<Button>().Where(b => b.Tag is string s && s.StartsWith("paid:", StringComparison.Ordinal)).ToList();
  /// <summary>
  /// "after-dark" and "superheroes" map to their own settings; any other pack name falls through to
  /// the Hollywood character.
  /// </summary>
  internal string CharacterForPack(string pack) => pack == "after-dark" ? Owner.settings.AfterDarkCharacter : pack == "superheroes" ? Owner.settings.SuperheroesCharacter : Owner.settings.HollywoodCharacter;
  internal bool PickerIsOpen() => Owner.notifierPicker != null;
  /// <summary>
  /// Both a positive server time and exactly five paid buttons are required.
  /// </summary>
  internal bool HasServerTimeAndFiveButtons() => Owner.afterDark.State.ServerTime > 0 && PaidPackButtons().Count == 5;
  /// <summary>
  /// When upgradeDialog is null, the comparison with true yields false rather than throwing.
  /// </summary>
  internal bool UpgradeDialogIsVisible() => Owner.upgradeDialog?.IsVisible == true;
  internal bool PickerIsVisible() => Owner.notifierPicker?.IsVisible == true;
  internal bool PickerIsOpenAgain() => Owner.notifierPicker != null;
  internal bool PickerIsOpenOnceMore() => Owner.notifierPicker != null;
  }
  private sealed class TestHarness {
  public long clockOffset;
  public HttpClient admin;
  public Torterix.Testing.LocalPackFixture local;
  public PickerChecks Picker;
  /// <summary>
  /// clockOffset shifts the reported time; 3600000 reports one hour ahead.
  /// </summary>
  internal long NowMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
  internal long NowMillisecondsAgain() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
  internal long NowMillisecondsOnceMore() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
  /// <summary>
  /// The route is appended to AdminEndpoint as plain text, and a non-success status throws
  /// HttpRequestException; the response is disposed either way.
  /// </summary>
  internal async Task PostAdminRoute(string route, object value) { using var response  = await admin.PostAsJsonAsync(local.AdminEndpoint + route, value); response.EnsureSuccessStatusCode(); }
  }
  private sealed class CharacterCountChecks {
  public string expected;
  public Character first;
  public TestHarness Harness;
  public Func<Character, bool> EditionPredicate;
  /// <summary>
  /// The picker must show exactly as many thumbnails as the catalog has characters of the expected
  /// edition.
  /// </summary>
  internal bool CountsMatchEdition() => Harness.Picker.Owner.notifierPicker.GetVisualDescendants().OfType<CharacterThumbnail>().Count() == Harness.Picker.Owner.catalog.Characters.Count(c => c.Edition == expected);
  internal bool IsExpectedEdition(Character c) => c.Edition == expected;
  internal bool IsExpectedEditionAgain(Character c) => c.Edition == expected;
  /// <summary>
  /// A button with a null Tag yields null, which does not match a non-null first.Id.
  /// </summary>
  internal bool TagMatchesFirst(Button b) => b.Tag?.ToString() == first.Id;
  }
  private sealed class PackPreviewChecks {
  public PackPreview[] previews;
  public string pack;
  public AfterDarkClient client;
  public TestHarness Harness;
  /// <summary>
  /// IsEffectivelyEnabled also reflects disabled ancestors. The button count must equal
  /// previews.Length, and the visual tree is walked twice.
  /// </summary>
  internal bool IsEverythingEnabled() => client.State.VipIncluded && Harness.Picker.PaidPackButtons().Count == previews.Length && Harness.Picker.PaidPackButtons().All(b => b.IsEffectivelyEnabled);
  }
  private sealed class PackItemChecks {
  public PackPreview item;
  public PackPreviewChecks Previews;
  /// <summary>
  /// Selection is complete only when the active pack matches, the stored character for that pack is
  /// this item, and an enabled "Done" button exists.
  /// </summary>
  internal bool IsSelectedDone() => Previews.Harness.Picker.Owner.ActiveNotifierPack == Previews.pack && Previews.Harness.Picker.CharacterForPack(Previews.pack) == item.Id && Previews.Harness.Picker.Owner.notifierPicker.GetVisualDescendants().OfType<Button>().Any(b => b.Content?.ToString() == "Done" && b.IsEffectivelyEnabled);
  internal bool MatchesItem(AfterDarkCharacter c) => c.Id == item.Id;
  }
  private sealed class SearchDialogScope {
  public MainWindow Owner;
  public TextBox from;
  public TextBox subject;
  public DatePicker since;
  public DatePicker until;
  public CheckBox all;
  public TextBox words;
  public Window dialog;
  /// <summary>
  /// Until is moved one day past the picked date (day D becomes D + 1). mailQuery and the search
  /// text are both set before ReloadRows, so the reload sees the new filter.
  /// </summary>
  internal void ApplyFilter() { Owner.mailQuery = Owner.mailQuery with { Sender = from.Text, Subject = subject.Text, Since = since.SelectedDate, Until = until.SelectedDate == null ? null : until.SelectedDate.Value.AddDays(1), AllFolders = all.IsChecked == true }; Owner.search.Text = words.Text; Owner.ReloadRows(); dialog.Close(); }
  /// <summary>
  /// Resets to the same default MailQuery that LoadRows uses for its spam count query.
  /// </summary>
  internal void ClearFilter() { Owner.mailQuery = new MailQuery("", "all", "newest", null, null, null, null, false); Owner.search.Text = ""; Owner.ReloadRows(); dialog.Close(); }
  }
  private sealed class IndexJob {
  public MainWindow Owner;
  public CancellationToken token;
  public int generation;
  /// <summary>
  /// Indexing runs on the thread pool inside a "mail.index" measurement. Rows reload only if the
  /// window is not closing and profileGeneration still equals the generation captured for this job.
  /// Cancellation is ignored silently, and other failures are logged as "mail.index.failed".
  /// </summary>
  internal async Task RunIndexing() { try { using (DiagnosticLog.Measure("mail.index")) await Task.Run(() => Owner.store.IndexMissing(token)); if (!Owner.closing && generation == Owner.profileGeneration) Owner.ReloadRows(); } catch (OperationCanceledException) { } catch (Exception ex) { DiagnosticLog.Event("mail.index.failed", exception: ex); } }
  internal void IndexMissing() => Owner.store.IndexMissing(token);
  }
  private sealed class MailListLoader {
  public bool unifiedSpam;
  public MainWindow Owner;
  public string[] inboxAccounts;
  public MailQuery query;
  public int limit;
  public bool unified;
  public MailAccount account;
  public string folder;
  /// <summary>
  /// There are three modes. unifiedSpam pages AI spam across inboxAccounts, with counts under
  /// "__ai_spam". A single account queries one folder and returns its folder counts. Unified merges
  /// the inboxes and adds a spam count.
  /// </summary>
  internal (List<MailRow> rows, Dictionary<string, (int Unread, int Total)> counts) LoadRows() {
    if (unifiedSpam) { var page = Owner.store.UnifiedAiSpam(inboxAccounts, query, 0, limit); return (page.Item1, new() { { "__ai_spam", page.Item2 } }); }
    if (!unified) return (Owner.store.Query(account.Id, folder, query, 0, limit), Owner.store.FolderCounts(account.Id));
    var inbox = Owner.store.UnifiedInbox(inboxAccounts, query, 0, limit);
    // Only the counts are used from this query; its one row is discarded.
    var spam = Owner.store.UnifiedAiSpam(inboxAccounts, new MailQuery("", "all", "newest", null, null, null, null, false), 0, 1);
    return (inbox.Item1, new() { { MainWindow.AllInboxes, inbox.Item2 }, { "__ai_spam", spam.Item2 } });
  }
  internal Control CreateFolderRow(MailFolder mailFolder, INameScope scope) => Owner.FolderRow(mailFolder);
  }
  private sealed partial class SelectionFilter {
  public HashSet<string> selection;
  public string selected;
  public Func<MailRow, bool> RowPredicate;
  /// <summary>
  /// Membership is checked by row id in the HashSet.
  /// </summary>
  internal bool IsSelected(MailRow r) => selection.Contains(r.Id);
  }
}
