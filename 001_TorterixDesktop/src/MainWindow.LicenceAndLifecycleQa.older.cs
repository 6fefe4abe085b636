/*
 * Drives two scripted end-to-end runs of the main window, plus a few mail-list helpers. The
 * licence run points installation access, membership and the mail engine at a loopback fixture. It
 * then takes a trial through expiry, email-code sign-in, owner activation, real local mail traffic
 * and revocation, and at each handoff it exchanges marker files in the fixture folder with a
 * separate admin flow. The lifecycle run counts ticks from a 30 ms dispatcher timer to gauge UI
 * responsiveness while it cycles minimize, close, hide and tray restore, contends for the
 * activation pipe and stalls the UI thread. Both runs write a JSON report to the profile, and the
 * lifecycle run then exits the process.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using System.IO.Pipes;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
  async Task RunLicenceE2e()
  {
    // checks collects the labels of passed steps, and both lists go into the report whether the
    // run passes or fails.
    var checks = new List<string>(); var images = new List<string>();
    try
    {
      // The fixture path is the argument after --fixture, and the directory holding that file
      // becomes the shared flow folder for marker files.
      var local = LocalPackFixture.Read(Program.Args, profile);
      var flagIndex = Array.IndexOf(Program.Args, "--fixture"); var f = Json.Read<Dictionary<string,string>>(File.ReadAllText(Program.Args[flagIndex+1]));
      var flow = Path.GetDirectoryName(Path.GetFullPath(Program.Args[flagIndex+1]))!;
      // Refuses to run unless the fixture's flowRoot equals that folder and the control endpoint
      // is an absolute http loopback URI, so the run can only reach a local fixture.
      if (f["flowRoot"] != flow || !Uri.TryCreate(f["controlEndpoint"], UriKind.Absolute, out var control) || !control.IsLoopback || control.Scheme!="http") throw new InvalidDataException("Local fixture required.");
      using var helper = new HttpClient(); helper.DefaultRequestHeaders.Add("X-Fixture-Key", local.AdminToken);
      var options = new OperationsClientOptions(local.AdminEndpoint, local.PublicKey, "beta", true);
      var memberOptions = new AfterDarkOptions(local.Endpoint, new Dictionary<string,string>{["fixture"]=local.PublicKey}, "after-dark-1");
      var activation = Path.Combine(profile, "activation");
      // The fixture's device hash is passed in here and again to the reinstall probe below, which
      // lets the later check compare trials for the same device.
      installationAccess = new InstallationAccess(activation, AppVersion, options, null, true, f["deviceHash"], () => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
      membership = new MembershipClient(profile, activation, memberOptions, () => DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null, true);
      // Mail operations consult InstallationProblem on every call, so licence state changes take
      // effect on the engine without rebuilding it.
      engine.NetworkAccessPolicy = () => InstallationProblem;
      var account = new MailAccount { Id = "licence-local-tls", Email = "owner@example.com", Username = "owner", Password = "fixture-only", ImapHost = "localhost", SmtpHost = "localhost", ImapPort = int.Parse(f["imapPort"]), SmtpPort = int.Parse(f["smtpPort"]) };
      accounts = [account]; vault.Save(accounts);
      // Turns off every background activity, so the only mail traffic is what the script itself
      // starts.
      settings = new UserSettings { AutoCheck = false, CheckOnStartup = false, LiveListening = false, Notifier = false, Sound = false, AutomaticUpdates = false, AutoMarkRead = false, SetupComplete = true };
      store.Settings = settings;
      ShowWorkspace();
      await CheckInstallation(true);
      Check(InstallationProblem == null && installationAccess.TrialDaysRemaining == 30, "A new device activates a 30-day trial without an account");
      var originalEnd = installationAccess.TrialEndsAt;
      await Admin("expire");
      await CheckInstallation(true);
      await Wait(() => membershipDialog != null, "Expired trial opens account activation");
      Check(InstallationProblem != null, "Expired trial blocks online mail");
      var dialog = membershipDialog!;
      dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Your account email").Text = "flow.customer@example.invalid";
      Click(dialog, "Email me a sign-in code");
      await Wait(() => File.Exists(local.CodeFile), "The real native request writes one code to the isolated email outbox");
      var code = File.ReadAllText(local.CodeFile);
      // Picks a code that always differs from the real one: if the outbox holds 000000, 111111 is
      // entered, otherwise 000000.
      dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit sign-in code").Text = code == "000000" ? "111111" : "000000";
      Click(dialog, "Verify account");
      await Wait(() => membership.LastError != null, "A wrong email code is rejected in the native form");
      Check(!membership.SignedIn && (await Admin("stats"))["customers"] == 0, "A wrong code creates no customer and grants no access");
      Check(!Text(dialog).Contains("After Dark"), "Account sign-in errors refer to the TORTERIX account, not an unrelated pack");
      dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Six-digit sign-in code").Text = code;
      Click(dialog, "Verify account");
      await Wait(() => membership.SignedIn, "The valid email code verifies the account through the native form");
      Check(!membership.Paid && InstallationProblem != null, "Creating the account alone does not unlock expired online mail");
      await Wait(() => Text(dialog).Contains("A licence is required for professional move and online mail"), "A verified customer is not incorrectly asked to create or sign in to an account again");
      await Shoot(dialog, "01-account-verified-licence-required");
      dialog.Close();
      await Wait(() => membershipDialog == null, "The account form closes normally");
      // Handoff to the admin flow: this marker says the account exists, and the next wait blocks
      // until the admin side drops owner-activation-ready.
      File.WriteAllText(Path.Combine(flow, "account-ready.json"), "verified");
      await Wait(() => File.Exists(Path.Combine(flow, "owner-activation-ready")), "Admin grants the customer licence through its native form");
      Click(this, MembershipLabel);
      await Wait(() => membershipDialog != null, "The trial badge opens the real membership form");
      dialog = membershipDialog!;
      Click(dialog, "Refresh licence");
      // Owner activation must set OwnerGranted with a future LicenceUntil while leaving PaidUntil
      // at 0, so no payment is invented.
      await Wait(() => membership!.State.OwnerGranted && membership.State.PaidUntil==0 && membership.State.LicenceUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "Refresh licence accepts the server-signed owner activation");
      Check(membership!.State.OwnerGranted && membership.State.PaidUntil==0 && membership.State.LicenceUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "Owner activation has a real expiry and does not fabricate payment history");
      Check(Text(dialog).Contains("Licence active") && !Text(dialog).Contains("1970"), "The native form displays the activated licence expiry correctly");
      await Shoot(dialog, "02-owner-activated-in-app"); dialog.Close();
      await engine.Verify(account);
      // Verify returning without an exception counts as the pass for this step.
      checks.Add("Activated licence permits a real local TLS IMAP and SMTP connection");
      await engine.Sync(account);
      Check(store.Rows(account.Id, "INBOX", "", 0, 500).Count == 2, "Activated licence downloads both complete fixture emails");
      using var message = MailEngine.Compose(account, "receiver@example.invalid", "Local licence activation test", "Fictional transport test. No external recipient.", []);
      await engine.Send(account, message);
      var afterOwner = await Admin("stats");
      Check(afterOwner["smtpAccepted"] == 1, "Activated licence sends one real message to the isolated local SMTP server");
      File.WriteAllText(Path.Combine(flow, "app-activated.json"), "online-mail-verified");
      await Wait(() => File.Exists(Path.Combine(flow, "owner-revocation-ready")), "Admin revokes the owner licence through its native form");
      Click(this, MembershipLabel);
      await Wait(() => membershipDialog != null, "The active licence page can be reopened");
      dialog = membershipDialog!;
      Click(dialog, "Refresh licence");
      await Wait(() => !membership!.Paid && InstallationProblem != null, "Refreshing after revocation locks online mail again");
      await Shoot(dialog, "03-revoked-in-app"); dialog.Close();
      var before = await Admin("stats"); var saved = store.Count;
      // If Verify succeeds, the plain Exception is not caught here and reaches the outer catch,
      // which records the run as failed.
      try { await engine.Verify(account); throw new Exception("Revoked licence connected to mail"); } catch (MailAccessException) { checks.Add("Revoked licence blocks incoming and outgoing connection verification before transport"); }
      try { await engine.Sync(account); throw new Exception("Revoked licence synced mail"); } catch (MailAccessException) { checks.Add("Revoked licence blocks sync"); }
      using var held = MailEngine.Compose(account, "receiver@example.invalid", "Held after revocation", "Preserve this unsent draft.", []);
      // The held message is serialized, queued as prepared and handed to Deliver. Delivery must be
      // refused, and the queued status must still read prepared afterwards.
      using (var raw = new MemoryStream()) { held.WriteTo(raw); var job = new Outgoing("held-after-revocation", account.Id, raw.ToArray(), "prepared", ""); store.Queue(job); try { await engine.Deliver(account, job); throw new Exception("Revoked licence submitted SMTP"); } catch (MailAccessException) { Check(store.Outbox().Single(j => j.Id == job.Id).Status == "prepared", "Revocation holds the queued message without losing or submitting it"); } }
      var after = await Admin("stats");
      // Equal server counters before and after show that the blocked calls were refused before any
      // IMAP or SMTP connection was made.
      Check(before["smtpAccepted"] == after["smtpAccepted"] && before["imapConnections"] == after["imapConnections"], "Blocked mail operations make no extra mail-server connections or submissions");
      Check(store.Count == saved && store.Rows(account.Id, "INBOX", "", 0, 500).All(r => store.Message(r.Id).HtmlBody.Contains("Hello from the mail server")), "Downloaded messages remain complete and readable after revocation");
      // Disposing and rebuilding the client over the same profile and activation folders simulates
      // a restart that reads only the cached state.
      membership.Dispose(); membership = new MembershipClient(profile, activation, memberOptions, () => DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null, true);
      Check(!membership.Paid, "A restart cannot reuse the revoked cached licence");
      // Uses a fresh activation folder with the same device hash. A real reinstall must get back
      // the original trial end and a trial problem, not a new 30 days.
      using (var reinstalled = new InstallationAccess(Path.Combine(profile, "reinstall"), AppVersion, options, null, true, f["deviceHash"], () => DateTimeOffset.UtcNow.ToUnixTimeSeconds())) { await reinstalled.Check(false); Check(reinstalled.TrialEndsAt == originalEnd && reinstalled.TrialProblem != null, "Reinstalling does not give the revoked customer a new trial"); }
      File.WriteAllText(Path.Combine(flow, "app-finished.json"), "verified");
      File.WriteAllText(Path.Combine(profile, "licence-e2e-report.json"), Json.Write(new { pass=true, checks, images }));
    }
    catch (Exception exception) { File.WriteAllText(Path.Combine(profile, "licence-e2e-report.json"), Json.Write(new { pass=false, checks, images, error=exception.ToString() })); }
    finally { membershipDialog?.Close(); await CloseSafely(); }
  }

  /// <summary>
  /// Reads the window's extended style through QaWindowStyle with index -20. Bit 0x40000 must be
  /// set and bit 0x80 clear: 0x40000 passes, but 0x40080 masks to 0x40080 and fails.
  /// </summary>
  bool QaHasTaskbarWindow() =>
    ShowInTaskbar && IsVisible &&
    (QaWindowStyle(TryGetPlatformHandle()!.Handle, -20).ToInt64() & (0x00000080L | 0x00040000L)) == 0x00040000L;

  /// <summary>
  /// Throws unless the Windows shell returns a non-empty rectangle for this app's tray icon.
  /// Finding the icon's id and the platform message window needs reflection into Avalonia's private
  /// members.
  /// </summary>
  void QaAssertShellTray()
  {
    var icon = typeof(TrayIcon).GetField("_impl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(tray) ??
      throw new Exception("No native tray implementation.");
    // The shell identifies a notify icon by its owner window plus this numeric id, so both must
    // match what Avalonia registered.
    var uniqueId = (int)icon.GetType().GetField("_uniqueId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(icon)!;
    var platformType = Type.GetType("Avalonia.Win32.Win32Platform, Avalonia.Win32", true)!;
    var platform = platformType.GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
    var windowHandle = (IntPtr)platformType.GetProperty("Handle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(platform)!;
    var identifier = new QaNotifyIdentity { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<QaNotifyIdentity>(), Window = windowHandle, Id = (uint)uniqueId };
    var result = Shell_NotifyIconGetRect(ref identifier, out var rectangle);
    // A non-zero result or a zero-width or zero-height rectangle both count as the icon being
    // absent, and the result code is included in the message.
    if (result != 0 || rectangle.Right <= rectangle.Left || rectangle.Bottom <= rectangle.Top) throw new Exception("Windows shell did not confirm the tray icon: " + result);
  }

  async Task RunLifecycleQa()
  {
    // pulses only grows while the dispatcher runs timer ticks, so a blocked UI thread shows up as
    // too few pulses.
    var report = new Dictionary<string, object?>(); var pulses = 0;
    var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
    pulse.Tick += (_, _) => pulses++; pulse.Start();
    try
    {
      if (!new UserSettings().TrayOnlyWhenMinimized) throw new Exception("Tray-only minimize must be the default.");
      report["trayOnlyIsDefault"] = true;
      settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false,
        CloseToTray = true, TrayOnlyWhenMinimized = false, Sound = false };
      store.Settings = settings; ShowWelcome(); InitializeDesktop();
      // Keeps the first tray and listener instances so the second InitializeDesktop call can be
      // shown to reuse them.
      var originalTray = tray; var originalListener = activation;
      InitializeDesktop(); // A repeated native invocation is authoritative and must not stack tray/listener/watchdog instances.
      // The tray must be visible, have a native menu exporter and be the application's single
      // registered tray icon.
      if (tray?.IsVisible != true || tray.NativeMenuExporter == null || !ReferenceEquals(TrayIcon.GetIcons(Application.Current!)?.SingleOrDefault(), tray))
        throw new Exception("Tray icon is not attached to a native Windows implementation.");
      report["nativeTrayIconAttached"] = true;
      await Task.Delay(150); QaAssertShellTray(); report["windowsShellConfirmsTrayIcon"] = true;
      // Each cycle runs minimize, close, raw hide and a shortcut activation, and all of them must
      // leave the taskbar window in place.
      for (var i = 0; i < 8; i++)
      {
        MinimizeToTaskbar(); await Task.Delay(80);
        if (WindowState != WindowState.Minimized || !QaHasTaskbarWindow()) throw new Exception("Minimize removed the Win32 taskbar window.");
        Reveal(); await Task.Delay(60);
        // With CloseToTray on, Close is expected to leave the window minimized with its taskbar
        // entry rather than end the app.
        Close(); await Task.Delay(80);
        if (WindowState != WindowState.Minimized || !QaHasTaskbarWindow()) throw new Exception("Close-to-background removed the taskbar icon.");
        Reveal(); await Task.Delay(60);
        Hide(); Reveal(); await Task.Delay(60); // Exercise raw Hide() as well as the custom close path.
        if (!await Task.Run(() => NativeActivation.Send(profile, [])))
          throw new Exception("Shortcut activation listener stopped responding.");
        await Task.Delay(80);
      }
      // Eight cycles hold about 420 ms of delays each, roughly 3.4 s in total or about 110 ticks
      // at 30 ms. A floor of 50 allows for slack but catches a stalled loop.
      if (!ReferenceEquals(originalTray, tray) || tray?.NativeMenuExporter == null || !ReferenceEquals(originalListener, activation) || (activation?.IsCompleted ?? true) || pulses < 50)
        throw new Exception("Desktop services restarted, the tray detached or the native event loop stalled.");
      report["reopenCycles"] = 8; report["singleDesktopServiceSet"] = true;
      report["minimizeAndCloseKeepWin32TaskbarIcon"] = true; report["shortcutActivation"] = true;
      settings.TrayOnlyWhenMinimized = true;
      for (var i = 0; i < 8; i++)
      {
        // Minimizing with TrayOnlyWhenMinimized on must hide the window and drop it from the
        // taskbar while the tray icon stays registered with the shell.
        WindowState = WindowState.Minimized; await Task.Delay(100);
        if (IsVisible || ShowInTaskbar || tray?.NativeMenuExporter == null) throw new Exception("Tray-only minimize did not hide the main window and retain the native tray icon.");
        QaAssertShellTray();
        // A shortcut activation must bring the window back to Normal with its taskbar entry.
        if (!await Task.Run(() => NativeActivation.Send(profile, []))) throw new Exception("Tray-only shortcut activation failed.");
        await Task.Delay(100);
        if (!QaHasTaskbarWindow() || WindowState != WindowState.Normal) throw new Exception("Tray-only restore did not recover the taskbar window.");
      }
      settings.TrayOnlyWhenMinimized = false;
      report["trayOnlyMinimizeRestoreCycles"] = 8;
      var before = pulses;
      using (var duplicate = new CancellationTokenSource()) // simultaneous first-instance contention must back off cheaply
      {
        // A second listener on the same profile competes with the running one for 1.3 s. WaitAsync
        // throws if it does not finish within 3 s after cancellation, which fails the run.
        var competing = NativeActivation.Listen(profile, _ => { }, duplicate.Token);
        await Task.Delay(1300); duplicate.Cancel(); await competing.WaitAsync(TimeSpan.FromSeconds(3));
      }
      // At least 20 ticks, about 600 ms at 30 ms, must pass during the contention window, or the
      // competing listener held up the UI thread.
      if (pulses - before < 20) throw new Exception("Duplicate pipe contention stalled the window.");
      report["duplicateListenerBackoffKeepsUiResponsive"] = true;
      // Builds the pipe name from the first 32 hex characters of a SHA-256 of the upper-cased full
      // profile path joined with the user name, so a raw client can reach the listener.
      var name = "TORTERIX.Native." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(profile).ToUpperInvariant() + Environment.UserName)))[..32];
      using (var partial = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous))
      { await partial.ConnectAsync(2000); await partial.WriteAsync(new byte[] { 12 }); await partial.FlushAsync(); await Task.Delay(6200); }
      // A normal activation afterwards must still succeed, which shows the listener gave up on the
      // partial client.
      if (!await Task.Run(() => NativeActivation.Send(profile, []))) throw new Exception("Partial activation blocked subsequent shortcuts.");
      report["partialActivationTimesOut"] = true;
      DiagnosticLog.Event("qa.deliberate-ui-stall");
      // Thread.Sleep deliberately blocks the UI thread for 6.5 s. The short await afterwards lets
      // the dispatcher run again before the log is read.
      Thread.Sleep(6500); await Task.Delay(300); var log = DiagnosticLog.ReadText(DiagnosticLog.Current.FilePath);
      if (!log.Contains("ui.stalled") || !log.Contains("ui.recovered")) throw new Exception("The native window watchdog did not persist stall and recovery.");
      // Exactly one desktop.initialize log line confirms that the repeated InitializeDesktop call
      // did not start the services again.
      if (log.Split('\n').Count(l => l.Contains("\"Event\":\"desktop.initialize\"")) != 1) throw new Exception("Desktop services initialized more than once.");
      report["watchdogRecordedRealDispatcherStallAndRecovery"] = true;
      var diagnostics = DiagnosticsDialog(); await Task.Delay(150);
      await NativeQa.Capture(OwnedWindows.Last(), profile, "diagnostics");
      // Closing the newest owned window, the diagnostics dialog, lets the dialog's task complete
      // before the final capture.
      OwnedWindows.Last().Close(); await diagnostics;
      await NativeQa.Capture(this, profile, "reopen-complete");
      report["uiPulses"] = pulses; report["pass"] = true;
    }
    catch (Exception exception) { report["pass"] = false; report["error"] = exception.ToString(); }
    finally
    {
      // Cancelling lifetime ends the activation listener, which is then given up to 3 s to finish
      // before the tray is disposed.
      pulse.Stop(); responsiveness?.Dispose(); lifetime.Cancel();
      if (activation != null) try { await activation.WaitAsync(TimeSpan.FromSeconds(3)); } catch (OperationCanceledException) { }
      tray?.Dispose();
      // The report is written before the log is disposed and before Environment.Exit, which ends
      // the process from inside this finally. The exit code is 0 only when pass was stored as
      // true.
      File.WriteAllText(Path.Combine(profile, "lifecycle-report.json"), Json.Write(report));
      DiagnosticLog.Current?.Dispose();
      Environment.Exit(report.TryGetValue("pass", out var pass) && pass is true ? 0 : 1);
    }
  }

  /// <summary>
  /// A null, empty or whitespace-only subject shows the localized untitled label instead.
  /// </summary>
  static string DraftTitle(Draft draft) => string.IsNullOrWhiteSpace(draft.Subject) ? Localization.T("Untitled draft") : draft.Subject;

  static string Snippet(string text)
  {
    // Splitting on null separators splits on any whitespace, and dropping empty entries collapses
    // runs of it, so "  Hi\n\n there " becomes "Hi there".
    var normalized = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
    // Longer text is cut to 150 characters plus an ellipsis, 151 characters in all.
    return normalized.Length <= 150 ? normalized : normalized[..150] + "…";
  }

  /// <summary>
  /// The two reserved paths name the local drafts and outbox lists.
  /// </summary>
  bool LocalMailboxSelected => selectedFolder is "__drafts" or "__outbox";
  void OpenLocalFolder(string path)
  {
    // Every pending draft flusher runs before the view changes. The loop works on a copy of the
    // dictionary's values, so a flusher may change the dictionary without breaking the loop.
    foreach (var flush in draftFlushers.Values.ToList()) flush();
    selectedFolder = path; page = 0; search.Text = "";
    // Resets to an empty, unfiltered query in newest-first order, with paging back at 0.
    mailQuery = new MailQuery("", "all", "newest", null, null, null, null, false);
    RefreshFolders();
    var target = (folders.ItemsSource as IEnumerable<MailFolder>)?.FirstOrDefault(f => f.Path == path);
    // switching is set to true while SelectedItem is assigned and then restored to its earlier
    // value, so a call made while switching was already true leaves it true.
    if (target != null) { var suppress = switching; switching = true; folders.SelectedItem = target; switching = suppress; }
  }
}
