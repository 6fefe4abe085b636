/*
 * Nested helper classes of the main window that support account setup and automated UI checks.
 * Filters is a collection of small predicates, key selectors and fixed messages whose signatures
 * fit LINQ lookups over controls, folders, accounts and rows. StationeryQa and VisualQa record the
 * name of each passing check and throw on the first failing one. LoginFlow runs the add-account
 * dialog in two clicks of its Advance method: the first finds server settings, and the second
 * signs in, verifies and saves. ManualServerForm can inject hand-entered settings between those
 * clicks, and LoginAttempt carries the account copy being verified.
 */
namespace Torterix.Desktop;
using AngleSharp.Html.Parser; using Torterix.Core; using Avalonia; using Avalonia.Automation; using Avalonia.Controls; using Avalonia.Controls.Primitives; using Avalonia.Input; using Avalonia.Layout; using Avalonia.Markup.Xaml.Styling; using Avalonia.Media; using Avalonia.Media.Imaging; using Avalonia.Styling; using Avalonia.Threading; using MailKit.Security; using MailKit.Net.Imap; using MailKit.Net.Pop3; using MimeKit; using System; using System.Collections; using System.Collections.Concurrent; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Text; using System.Threading; using System.Threading.Tasks; using Microsoft.Win32; using System.Net; using SkiaSharp; using System.Runtime.InteropServices; using System.Net.Mail; using System.Net.Http; using System.Security.Cryptography; using System.Text.Json; using System.Text.RegularExpressions;
public sealed partial class MainWindow : Window {
private sealed partial class Filters
{
	/// <summary>
	/// True when the id is not a recognisable host name or contains a slash or colon. For example,
	/// "a/b" is rejected for the slash. "::1" is rejected even though it parses as IPv6. A null id
	/// yields Unknown before Contains is reached.
	/// </summary>
	internal bool IsInvalidAddinId(string id)
	{
		return Uri.CheckHostName(id) == UriHostNameType.Unknown || id.Contains('/') || id.Contains(':');
	}

	internal bool IsPdfPreviewReady(PdfAttachmentPreview v)
	{
		return v.Ready;
	}

	internal bool IsPreviewWindowReady(AttachmentPreviewWindow v)
	{
		return v.Ready;
	}

	internal bool IsImagePreviewReady(ImageAttachmentPreview v)
	{
		return v.PreviewReady;
	}

	/// <summary>
	/// Size in bytes of the cartoon's PNG data.
	/// </summary>
	internal long CartoonSize(InlineCartoon i)
	{
		return i.Png.Length;
	}

	internal string ExternalMailBlocked()
	{
		return "External mail is prohibited in delivery-preview QA.";
	}

	internal bool IsTryButton(Button b)
	{
		// Only plain string content can match, and the test is case-sensitive with a trailing
		// space. A button whose content is a control returns false.
		if (b.Content is string text)
		{
			return text.StartsWith("Try ");
		}
		return false;
	}

	internal bool IsDemoSample(TextBlock t)
	{
		// Null text is treated as empty, so the Contains call never sees null.
		return (t.Text ?? "").Contains("DEMO · sample message");
	}

	internal string TextOf(TextBlock t)
	{
		return t.Text;
	}

	internal bool IsDismissNotifierOption(CheckBox c)
	{
		// object.Equals makes null or non-string content a plain mismatch rather than an
		// exception.
		return object.Equals(c.Content, "Automatically dismiss new-mail notifiers");
	}

	internal bool IsDefaultAccount(MailAccount a)
	{
		return a.Default;
	}

	internal string KeyOf(KeyValuePair<string, int> p)
	{
		return p.Key;
	}

	internal string KeyOfName(KeyValuePair<string, int> p)
	{
		return p.Key;
	}

	internal object ContentOf(Button b)
	{
		return b.Content;
	}

	internal string MatchValue(Match m)
	{
		return m.Value;
	}

	internal string MatchText(Match m)
	{
		return m.Value;
	}

	internal bool IsNonemptyCheck(string c)
	{
		return c.Contains(": nonempty ");
	}

	internal bool IsSubjectColumn(DataGridColumn c)
	{
		// The header is compared with the translated text, so the match follows the current
		// language. IsSubjectHeader applies the identical test.
		return object.Equals(c.Header, Localization.T("Subject"));
	}

	internal bool IsInboxLabel(TextBlock t)
	{
		return t.Text == Localization.T("Inbox");
	}

	internal bool IsContactsLabel(TextBlock t)
	{
		// Compared with the untranslated literal, so it matches only text that is exactly
		// "Contacts".
		return t.Text == "Contacts";
	}

	internal bool IsToolsMenu(MenuItem m)
	{
		return object.Equals(m.Header, Localization.T("_Tools"));
	}

	internal bool IsLanguageMenu(MenuItem m)
	{
		return object.Equals(m.Header, Localization.T("Language…"));
	}

	internal bool IsSaveLanguageButton(Button b)
	{
		return object.Equals(b.Content, Localization.T("Save language"));
	}

	internal bool IsLaterButton(Button b)
	{
		return object.Equals(b.Content, Localization.T("Later"));
	}

	internal bool IsRecipientBox(TextBox b)
	{
		return b.PlaceholderText == Localization.T("Recipient");
	}

	internal bool IsSaveDraftButton(Button b)
	{
		return object.Equals(b.Content, Localization.T("Save draft"));
	}

	internal bool IsVisibleTab(TabItem t)
	{
		return t.IsEffectivelyVisible;
	}

	internal bool IsDesignSearchBox(TextBox b)
	{
		return b.PlaceholderText == Localization.T("Find a design or a mood…");
	}

	internal bool IsDesignSearchField(TextBox b)
	{
		return b.PlaceholderText == Localization.T("Find a design or a mood…");
	}

	internal bool IsClearDesignButton(Button b)
	{
		return object.Equals(b.Content, Localization.T("Clear design"));
	}

	internal bool IsSubjectHeader(DataGridColumn c)
	{
		return object.Equals(c.Header, Localization.T("Subject"));
	}

	internal string ExternalNetworkBlocked()
	{
		return "External network forbidden for UI QA.";
	}

	internal void Ignore()
	{
	}

	internal bool IsJunkFolder(MailFolder f)
	{
		return f.Kind == "junk";
	}

	internal bool IsEmptyJunkItem(MenuItem i)
	{
		// A null header turns into a null string through ?., which never equals the literal.
		return i.Header?.ToString() == "Empty Junk Mail…";
	}

	internal bool IsConfirmEmptyBox(CheckBox c)
	{
		// Matched by automation name, which stays the same whatever the visible content is.
		return AutomationProperties.GetName(c) == "Confirm permanent folder empty";
	}

	internal bool IsEmptyReviewedButton(Button b)
	{
		return AutomationProperties.GetName(b) == "Empty reviewed folders";
	}

	internal bool IsVisibleButton(Button b)
	{
		return b.IsEffectivelyVisible;
	}

	internal bool IsConfirmEmptyCheck(CheckBox c)
	{
		return AutomationProperties.GetName(c) == "Confirm permanent folder empty";
	}

	internal bool IsComplete(PendingAction a)
	{
		return a.Status == "complete";
	}

	internal bool IsCancelled(PendingAction a)
	{
		return a.Status == "cancelled";
	}

	internal void OpenHomePage()
	{
		WindowsDesktop.Open("https://www.mail-home.example/");
	}

	internal void PostToUi(Action action)
	{
		Dispatcher.UIThread.Post(action);
	}

	internal bool CanShowPrivateNotification()
	{
		return WindowsDesktop.CanShowPrivateNotification;
	}

	internal void Nothing()
	{
	}

	internal bool IsAiSpamFolder(MailFolder f)
	{
		return f.Path == "__ai_spam";
	}

	internal int FolderRank(MailFolder f)
	{
		// Lower numbers sort first. This ranking has no cases for local-drafts, outbox or starred,
		// so they fall to 8 alongside unknown kinds. For example, "outbox" ranks 8 here but 5 in
		// FolderOrder.
		return f.Kind switch
		{
			"inbox" => 0, 
			"sent" => 1, 
			"trash" => 2, 
			"junk" => 3, 
			"drafts" => 4, 
			"archive" => 7, 
			_ => 8, 
		};
	}

	internal int FolderOrder(MailFolder f)
	{
		// Unknown kinds all share 8, so their order among themselves depends on how the caller
		// breaks ties.
		return f.Kind switch
		{
			"inbox" => 0, 
			"sent" => 1, 
			"trash" => 2, 
			"junk" => 3, 
			"drafts" or "local-drafts" => 4, 
			"outbox" => 5, 
			"starred" => 6, 
			"archive" => 7, 
			_ => 8, 
		};
	}

	internal bool IsUserFolder(MailFolder f)
	{
		string kind = f.Kind;
		bool result;
		// True for exactly two kinds, "folder" and "local".
		if (!(kind == "folder"))
		{
			result = kind == "local";
		}
		else
		{
			result = true;
		}
		return result;
	}

	internal bool IsRemoteAccount(MailAccount a)
	{
		return !a.LocalOnly;
	}

	internal bool IsNotUnified(MailFolder f)
	{
		return f.Kind != "unified";
	}

	internal bool IsAccountPicker(ComboBox c)
	{
		// The picker is recognised by the type of its items source rather than by a name.
		return c.ItemsSource is IEnumerable<MailAccount>;
	}

	internal string RowId(MailRow r)
	{
		return r.Id;
	}

	internal void OpenGoogleConnections()
	{
		WindowsDesktop.Open("https://myaccount.google.com/connections");
	}

	internal bool CanNotifyPrivately()
	{
		return WindowsDesktop.CanShowPrivateNotification;
	}

	internal bool IsRemoteDefault(MailAccount a)
	{
		// Local-only accounts are excluded even when flagged default.
		if (!a.LocalOnly)
		{
			return a.Default;
		}
		return false;
	}

	internal bool IsRemote(MailAccount a)
	{
		return !a.LocalOnly;
	}

	internal bool IsNotLocalFolder(MailFolder f)
	{
		return f.Kind != "local";
	}

	internal bool IsOnline(MailAccount a)
	{
		return !a.LocalOnly;
	}

	internal string AccountId(MailAccount a)
	{
		return a.Id;
	}

	internal string CleanupNetworkBlocked()
	{
		return "External network is forbidden in sender cleanup UI QA.";
	}

	internal Task RefuseRemoteDeletion(MailAccount a, MailRow b, CancellationToken c)
	{
		// The method is not async, so this throws directly at the call instead of returning a
		// faulted task.
		throw new InvalidOperationException("Remote deletion is forbidden in local UI QA.");
	}

	internal bool IsTrashFolder(MailFolder f)
	{
		return f.Kind == "trash";
	}

	internal bool IsTrashItem(ListBoxItem i)
	{
		// Items whose data context is not a folder count as non-trash.
		if (i.DataContext is MailFolder mailFolder)
		{
			return mailFolder.Kind == "trash";
		}
		return false;
	}

	internal bool IsEmptyTrashItem(MenuItem i)
	{
		return i.Header?.ToString() == "Empty Trash…";
	}

	internal bool IsCleanupSenderItem(MenuItem i)
	{
		return i.Header?.ToString() == "Clean up this sender…";
	}

	internal bool IsCleanupSenderButton(Button b)
	{
		return AutomationProperties.GetName(b) == "Clean up this sender";
	}

	internal bool IsRestoreButton(Button b)
	{
		return b.Content?.ToString() == "Restore local emails";
	}

	internal bool IsFileMenu(MenuItem i)
	{
		return i.Header?.ToString() == "_File";
	}

	internal bool IsEmptyTrashMenu(MenuItem i)
	{
		return i.Header?.ToString() == "Empty Trash…";
	}

	internal bool IsEmptyTrashEntry(MenuItem i)
	{
		return i.Header?.ToString() == "Empty Trash…";
	}

	internal string AccountKey(MailAccount a)
	{
		return a.Id;
	}

	internal void NoOp()
	{
	}

	internal bool IsAllInTrashNote(TextBlock t)
	{
		// Null text yields false through the ?? fallback.
		return t.Text?.Contains("all senders already in Trash") ?? false;
	}

	internal bool IsReviewMovesButton(Button b)
	{
		return b.Content?.ToString() == "Review interrupted moves…";
	}

	internal bool IsEnabledDoneButton(Button b)
	{
		// Requires both the "Done" label and effective enablement, which also accounts for
		// disabled ancestors.
		if (b.Content?.ToString() == "Done")
		{
			return b.IsEffectivelyEnabled;
		}
		return false;
	}

	internal bool IsNotLocalOnly(MailAccount a)
	{
		return !a.LocalOnly;
	}

	internal string IdOfAccount(MailAccount a)
	{
		return a.Id;
	}

	internal string CountKey(KeyValuePair<string, (int, int)> p)
	{
		return p.Key;
	}

	internal string TotalKey(KeyValuePair<string, (int, int)> p)
	{
		return p.Key;
	}

	internal string MessageId(MailRow r)
	{
		return r.Id;
	}

	internal string RowKey(MailRow r)
	{
		return r.Id;
	}

	internal string MailRowId(MailRow r)
	{
		return r.Id;
	}
}
private sealed class StationeryQa
{
	public List<string> checks;

	public MainWindow owner;

	internal void Check(bool pass, string name)
	{
		// Only passing names are appended, so on failure the list holds the checks that passed
		// before it.
		if (!pass)
		{
			throw new Exception(name);
		}
		checks.Add(name);
	}

	internal bool TwoDesignsSaved()
	{
		// Exact count of saved custom designs; any other count, higher or lower, fails.
		return owner.store.Settings.CustomStationery.Count == 2;
	}

	internal bool ThreeDesignsSaved()
	{
		return owner.store.Settings.CustomStationery.Count == 3;
	}

	internal bool TwoDesignsRemain()
	{
		return owner.store.Settings.CustomStationery.Count == 2;
	}
}
private sealed class VisualQa
{
	public List<string> checks;

	public List<string> images;

	public MainWindow owner;

	internal void Check(bool ok, string label)
	{
		if (!ok)
		{
			throw new InvalidOperationException(label);
		}
		checks.Add(label);
	}

	internal async Task Wait(Func<bool> test, string label)
	{
		Stopwatch clock = Stopwatch.StartNew();
		// Polls every 30 ms for up to about 5 s. The final evaluation is what Check sees, so a
		// condition that turns true exactly at the deadline still passes, and a timeout throws
		// with the label.
		while (!test() && clock.ElapsedMilliseconds < 5000)
		{
			await Task.Delay(30);
		}
		Check(test(), label);
	}

	internal async Task Shot(Window w, string name)
	{
		// A fixed 120 ms pause precedes each capture at scale 1.0. The recorded name gains ".png".
		await Task.Delay(120);
		await NativeQa.Capture(w, owner.profile, name, 1.0);
		images.Add(name + ".png");
	}
}
private sealed class ToastPreviewState
{
	public TaskCompletionSource dismissed;

	internal void OnDismissed(object a, EventArgs b)
	{
		// TrySetResult makes repeated dismiss events harmless; only the first completes the task.
		dismissed.TrySetResult();
	}
}
private sealed class LoginFlow
{
	public CancellationTokenSource cancel;

	public Button next;

	public TextBlock error;

	public Discovery found;

	public TextBox email;

	public TextBlock explanation;

	public MailAccount manual;

	public TextBox name;

	public StackPanel panel;

	public TextBox password;

	public MainWindow owner;

	public Window dialog;

	internal void CancelLogin(object a, EventArgs b)
	{
		// This single token is passed to discovery, browser sign-in and connection verification,
		// so cancelling stops whichever of them is running.
		cancel.Cancel();
	}

	internal async void Advance()
	{
		// Guards against a call after the button reference is gone. The finally block repeats the
		// check.
		if (next == null)
		{
			return;
		}
		// Disabled while the method runs so a second click cannot start an overlapping attempt.
		// The finally block re-enables it even on the early returns.
		next.IsEnabled = false;
		error.Text = "";
		try
		{
			LoginAttempt attempt = new LoginAttempt
			{
				login = this
			};
			if (found == null)
			{
				// Built only to validate the address. A malformed or empty entry throws, and the
				// general catch shows the message.
				new MailAddress(email.Text?.Trim() ?? "");
				explanation.Text = Localization.T("Finding secure incoming and outgoing settings…");
				// Manual settings from the advanced form take precedence over autoconfig, so an
				// entered server is never replaced by a lookup result. A QA run's discovery stands
				// in for autoconfig when one is set.
				found = ((manual != null) ? new Discovery(manual, "Manual settings", "Use your provider's password or app password.", false) : (await (owner.qaAccountDiscovery ?? Autoconfig.Find)(email.Text.Trim(), cancel.Token)));
				// With nothing found, the method returns with found still null, so the next click
				// retries discovery.
				if (found == null)
				{
					explanation.Text = Localization.T("Automatic settings were not found. Choose manual settings below.");
					return;
				}
				if (found.Microsoft)
				{
					explanation.Text = Localization.T("Microsoft 365 / Outlook uses secure browser sign-in. Your organization may require administrator consent.");
				}
				found.Account.Name = name.Text?.Trim() ?? "";
				explanation.Text = found.Provider + "\n" + found.Note;
				// The panel is rebuilt so the password field appears only for accounts that do not
				// use OAuth.
				panel.Children.Clear();
				if (!found.Account.OAuth)
				{
					panel.Children.Add(Ui.Text(Localization.T("Password / app password"), 13.0));
					panel.Children.Add(password);
				}
				next.Content = (found.Account.OAuth ? (found.Microsoft ? Localization.T("Sign in with Microsoft") : Localization.T("Sign in with Google")) : Localization.T("Connect securely"));
				// The address is locked so the second click verifies the same mailbox the settings
				// were found for.
				email.IsReadOnly = true;
				return;
			}
			// The with-expression gives a copy carrying a fresh Id. Later changes land on the
			// copy, and found.Account keeps the discovered settings for a retry after failure.
			attempt.account = found.Account with { Id = owner.store.CreateId() };
			MailAccount mailAccount = Enumerable.FirstOrDefault(owner.accounts, attempt.IsSameMailbox);
			// Re-adding an existing address reuses its Id and Default flag and forces it to
			// receive and sync remotely. The RemoveAll below then replaces the old entry instead
			// of duplicating it.
			if (mailAccount != null)
			{
				attempt.account = attempt.account with
				{
					Id = mailAccount.Id,
					Default = mailAccount.Default,
					Receive = true,
					LocalOnly = false
				};
			}
			attempt.account.Name = name.Text?.Trim() ?? "";
			owner.verifyingMailboxId = attempt.account.Id;
			if (attempt.account.OAuth)
			{
				explanation.Text = Localization.T("Complete sign-in in your browser, then return here.");
				if (found.Microsoft)
				{
					string config = Path.Combine(AppContext.BaseDirectory, "oauth-clients.json");
					await new MicrosoftSignIn(config, () => owner.vault.Save(owner.accounts)).SignIn(attempt.account, cancel.Token);
				}
				else
				{
					// Declining the data disclosure ends the attempt quietly, and nothing is
					// saved.
					if (!(await owner.GoogleDataDisclosure()))
					{
						return;
					}
					await owner.google.SignIn(attempt.account, cancel.Token);
				}
			}
			else
			{
				// Whitespace-only input counts as empty. The ArgumentException reaches the user
				// through the general catch.
				if (string.IsNullOrWhiteSpace(password.Text))
				{
					throw new ArgumentException(Localization.T("Enter your mailbox password or app password."));
				}
				attempt.account.Password = password.Text;
			}
			explanation.Text = Localization.T("Verifying incoming and outgoing connections…");
			// Verification runs on a pool thread so the dialog stays responsive while servers are
			// contacted.
			await Task.Run(new Func<Task>(attempt.VerifyConnection));
			// Listening is stopped before the account list changes, and the paused flag is
			// cleared.
			await owner.StopListening();
			owner.watchPaused = false;
			owner.accounts.RemoveAll(attempt.HasSameId);
			// The new account becomes default only when no remaining account is default. For
			// example, it is the only account on a first setup, so it becomes default. A matched
			// mailbox instead kept its old flag at the copy step.
			if (!Enumerable.Any(owner.accounts, (MailAccount a) => a.Default))
			{
				attempt.account.Default = true;
			}
			owner.accounts.Add(attempt.account);
			// The list is saved before the dialog closes and the workspace appears, so a failure
			// in the later steps does not lose the account.
			owner.vault.Save(owner.accounts);
			dialog.Close();
			owner.ShowWorkspace();
			await owner.ChooseNotifier();
			// Setup is marked complete only after the notifier choice has been awaited, and the
			// change is written back through store.Settings.
			owner.settings.SetupComplete = true;
			owner.store.Settings = owner.settings;
			// The first mail check covers only the account just added.
			await owner.CheckMail(attempt.account.Id, false);
		}
		catch (OperationCanceledException)
		{
			error.Text = Localization.T("Connection cancelled. No account was saved.");
		}
		catch (Exception ex)
		{
			error.Text = MainWindow.Friendly(ex);
		}
		finally
		{
			if (next != null)
			{
				next.IsEnabled = true;
			}
		}
	}

	internal async void ShowAdvanced()
	{
		// Ports default to 993 for IMAP and 465 for SMTP, and the username is prefilled with the
		// typed address. Apply fills LoginFlow.manual for the next Advance.
		ManualServerForm form = new ManualServerForm();
		form.login = this;
		form.form = owner.Dialog(Localization.T("Secure server settings"), 520.0, 570.0, true);
		form.incoming = Ui.Input(Localization.T("imap.example.com"));
		form.outgoing = Ui.Input(Localization.T("smtp.example.com"));
		form.username = Ui.Input(Localization.T("Username"), email.Text ?? "");
		form.ip = Ui.Input("993", "993");
		form.sp = Ui.Input(Localization.T("465 or 587"), "465");
		form.start = new CheckBox
		{
			Content = Localization.T("Incoming uses mandatory STARTTLS (port 143)")
		};
		form.msg = Ui.Text("", 12.0, Ui.Coral);
		Button ok = Ui.Button(Localization.T("Use these settings"), form.Apply);
		form.form.Content = new ScrollViewer
		{
			Content = Ui.Column(new Control[]
			{
				Ui.Text(Localization.T("Incoming IMAP"), 13.0),
				form.incoming,
				form.ip,
				form.start,
				Ui.Text(Localization.T("Outgoing SMTP"), 13.0),
				form.outgoing,
				form.sp,
				Ui.Text(Localization.T("Server username"), 13.0),
				form.username,
				form.msg,
				ok
			})
		};
		// Shown modally over the login dialog, so the login dialog waits until the form closes.
		await form.form.ShowDialog(dialog);
	}
}
  private sealed class ManualServerForm {
    public TextBox ip;
    public TextBox sp;
    public TextBox incoming;
    public TextBox outgoing;
    public TextBox username;
    public CheckBox start;
    public Window form;
    public TextBlock msg;
    public LoginFlow login;
    internal void Apply(){
      // smtpPort starts at 0 only to satisfy definite assignment, because the short-circuit may
      // skip its TryParse.
      int imapPort,smtpPort=0;
      try{
        // Only IMAP 143 or 993 and SMTP 465 or 587 are accepted; non-numeric text fails the
        // TryParse.
        if(!int.TryParse(ip.Text,out imapPort)||imapPort is not (143 or 993)||!int.TryParse(sp.Text,out smtpPort)||smtpPort is not (465 or 587))
          throw new ArgumentException(Localization.T("Use IMAP 993/143 and SMTP 465/587."));
        foreach(string host in new[]{incoming.Text,outgoing.Text})
          if(Uri.CheckHostName(host)==UriHostNameType.Unknown)throw new ArgumentException(Localization.T("Enter valid server names."));
        // SMTP STARTTLS is derived from the port: 587 gives true and 465 gives false. IMAP
        // STARTTLS follows the checkbox alone. The username falls back to the address only when
        // its text is null, not when it is empty.
        login.manual=new MailAccount{Email=login.email.Text.Trim(),Username=username.Text??login.email.Text,ImapHost=incoming.Text.Trim(),SmtpHost=outgoing.Text.Trim(),ImapPort=imapPort,ImapStartTls=start.IsChecked==true,SmtpPort=smtpPort,SmtpStartTls=smtpPort==587};
        // Clearing found sends the next Advance back through the discovery branch, which builds
        // its settings from manual instead of looking them up.
        login.found=null;
        login.next.Content=Localization.T("Use server settings");
        form.Close();
      }catch(Exception e){msg.Text=e.Message;}
    }
  }
private sealed partial class LoginAttempt
{
	public MailAccount account;

	public LoginFlow login;

	/// <summary>
	/// Addresses are compared ignoring case.
	/// </summary>
	internal bool IsSameMailbox(MailAccount a) => a.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase);

	/// <summary>A QA run's verification stands in for the engine's when one is set.</summary>
	internal Task VerifyConnection() => (login.owner.qaAccountVerification ?? login.owner.engine.Verify)(account, login.cancel.Token);

	/// <summary>
	/// Plain string equality, so the Id comparison is case-sensitive, unlike IsSameMailbox.
	/// </summary>
	internal bool HasSameId(MailAccount a) => a.Id == account.Id;
}
}
