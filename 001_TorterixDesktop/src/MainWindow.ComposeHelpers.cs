/*
 * Helpers for the compose window, nested in MainWindow. ComposeScope manages one open compose
 * dialog: the signature menu, voice-note recording, the stationery shelf, the preview, autosave,
 * and cleanup of the owner's registries when the dialog closes. The small classes hold state for
 * predicates and callbacks: matching paper, filtering reply recipients and accounts, and playing,
 * attaching or removing files. SelfChecks, EditorChecks, PasteChecks and UpdaterChecks are QA
 * probes that throw on the first failed check. FormattingBar keeps the font, size, alignment and
 * toggle controls in step with the canvas's current style, and uses a loading flag so those
 * updates are not written back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
	private sealed partial class ComposeScope
	{
		/// <summary>
		/// The menu is cleared and rebuilt on each call, so it always reflects the current
		/// settings.Signatures. The fixed Remove, separator and Manage entries always come after
		/// the signatures.
		/// </summary>
		internal void BuildSignatureMenu()
		{
			signatureMenu.Items.Clear();
			foreach (var choice in owner.settings.Signatures)
			{
				var item = new MenuItem { Header = choice.Name };
				// A foreach variable is fresh on each iteration, so each item's lambda applies its
				// own signature rather than the last one.
				item.Click += (_, _) => ApplySignature(choice);
				signatureMenu.Items.Add(item);
			}

			var remove = new MenuItem { Header = Localization.T("Remove signature") };
			remove.Click += RemoveSignature;
			signatureMenu.Items.Add(remove);
			signatureMenu.Items.Add(new Separator());
			var manage = new MenuItem { Header = Localization.T("Manage signatures…") };
			manage.Click += ManageSignatures;
			signatureMenu.Items.Add(manage);
		}

		internal void RemoveSignature(object? source, RoutedEventArgs e)
		{
			ApplySignature(null);
		}

		internal void ManageSignatures(object? source, RoutedEventArgs e)
		{
			// Uses the account picked in the sender box, falling back to the scope's account when
			// the selection is not a MailAccount. ApplySignature is passed in as the callback for
			// a chosen signature.
			owner.SignaturesDialog(dialog, (sender.SelectedItem as MailAccount ?? account).Id, ApplySignature);
		}

		internal void SignatureMenuOpening(object? source, CancelEventArgs e)
		{
			BuildSignatureMenu();
		}

		internal void ShowSignatureMenu()
		{
			BuildSignatureMenu();
			signatureMenu.Open(signatureButton);
		}

		/// <summary>
		/// The first press starts a recorder and the second stops it and saves the draft. Being
		/// async void, every failure is caught here and shown in the info line rather than
		/// escaping.
		/// </summary>
		internal async void ToggleRecording()
		{
			try
			{
				try
				{
					if (recorder is null && owner.recorderForQa is null)
					{
						// Disabled while permission is requested only when no recorder exists and
						// no QA recorder factory is set. The finally block re-enables it on every
						// path, early return included.
						record.IsEnabled = false;
						if (!await VoiceRecorder.RequestPermission())
						{
							throw new InvalidOperationException(Localization.T("Allow TORTERIX microphone access in System Settings to record a voice attachment."));
						}
					}

					await Task.CompletedTask;
					// The permission await may outlive the session: the dialog may have been
					// hidden, the app may be quiescing, or the profile generation may have
					// changed. In any of these cases nothing is started.
					if (!dialog.IsVisible || owner.quiescing || generation != owner.profileGeneration)
					{
						return;
					}

					if (recorder is null)
					{
						// The QA factory is used only when Program.IsQa is true and the factory is
						// set.
						recorder = Program.IsQa && owner.recorderForQa is not null ? owner.recorderForQa() : new VoiceRecorder();
						record.Content = owner.ToolContent(Localization.T("Stop recording"), "stop", true);
						info.Text = Localization.T("Recording (maximum 60 seconds)…");
						limit.Start();
					}
					else
					{
						StopRecording();
						SaveDraft(false);
					}
				}
				catch (Exception exception)
				{
					limit.Stop();
					recorder?.Dispose();
					recorder = null;
					record.Content = owner.ToolContent(Localization.T("Voice note"), "mic", true);
					info.Text = exception.Message;
				}
			}
			finally
			{
				record.IsEnabled = true;
			}
		}

		/// <summary>
		/// Ends recording the same way a second toggle press does. Errors land in the info line
		/// instead of leaving the event handler.
		/// </summary>
		internal void RecordingLimitReached(object? source, EventArgs e)
		{
			try
			{
				StopRecording();
				SaveDraft(false);
			}
			catch (Exception exception)
			{
				info.Text = exception.Message;
			}
		}

		internal void ToggleShelf()
		{
			shelfBorder.IsVisible = !shelfBorder.IsVisible;
			// Column 1 of the editor grid holds the shelf: 320 wide when shown, 0 to collapse it.
			editor.ColumnDefinitions[1].Width = shelfBorder.IsVisible ? new GridLength(320) : new GridLength(0);
		}

		internal void OpenAnimations()
		{
			owner.OpenCreativeLibrary("Animations", dialog, ApplyCreative);
		}

		internal void Preview()
		{
			CaptureDraft();
			try
			{
				// The with expression makes a copy addressed only to the account's own email, with
				// Cc and Bcc empty. The stored draft itself is left unchanged.
				var message = MailEngine.Compose(sender.SelectedItem as MailAccount ?? account, draft with { To = account.Email, Cc = "", Bcc = "" }, owner.catalog.Html(draft));
				var preview = owner.Dialog(Localization.T("Your letter — preview"), 760, 760, false);
				var view = new NativeHtmlView(message, null, null, false, null, null);
				preview.Content = new ScrollViewer { Content = view };
				// The HTML view is disposed only when the preview window closes.
				preview.Closed += (_, _) => view.Dispose();
				preview.Show(dialog);
			}
			catch (Exception exception)
			{
				info.Text = exception.Message;
			}
		}

		internal void OpenSendEffects()
		{
			owner.Options("Send effects");
		}

		internal void AutosaveTick(object? source, EventArgs e)
		{
			if (draftDirty)
			{
				SaveDraft(false);
			}
		}

		/// <summary>
		/// Tears down in this order: timers and audio first, then the entries keyed by this dialog,
		/// its draft id and its shelves are removed from the owner's collections. Counts and rows
		/// are refreshed last, so the lists show the saved draft.
		/// </summary>
		internal void DialogClosed(object? source, EventArgs e)
		{
			autosave.Stop();
			limit.Stop();
			recorder?.Dispose();
			greetingPlayback?.Dispose();
			owner.draftFlushers.Remove(dialog);
			owner.draftEditors.Remove(draft.Id);
			owner.creativeSessions.Remove(dialog);
			owner.customStationerySessions.Remove(dialog);
			document.Dispose();
			foreach (var shelf in shelves)
			{
				owner.stationeryShelves.Remove(shelf);
				shelf.Dispose();
			}

			owner.RefreshDraftCounts();
			if (owner.LocalMailboxSelected)
			{
				owner.ReloadRows();
			}
		}

		/// <summary>
		/// FinishSaving runs before the window goes away. If it throws, closing is cancelled and
		/// the message shown, so the dialog stays open with its content.
		/// </summary>
		internal void DialogClosing(object? source, WindowClosingEventArgs e)
		{
			try
			{
				FinishSaving();
			}
			catch (Exception exception)
			{
				e.Cancel = true;
				info.Text = exception.Message;
			}
		}
	}

	private sealed class PaperMatch
	{
		public LetterArtwork oldPaper;

		internal bool Matches(CreativeItem item)
		{
			// True only for items of kind "Letters" whose id equals oldPaper's.
			return item.Kind == "Letters" && item.Id == oldPaper.Id;
		}
	}

	private sealed class ReplyFilter
	{
		public HashSet<string> replyAddresses;
		public ComposeScope session;

		internal bool IsOtherRecipient(MailboxAddress address)
		{
			// Keeps addresses other than the account's own (compared case-insensitively) that are
			// not already in replyAddresses. Membership there uses whatever comparer the set was
			// built with.
			return !address.Address.Equals(session.account.Email, StringComparison.OrdinalIgnoreCase) && !replyAddresses.Contains(address.Address);
		}
	}

	private sealed class AccountFilter
	{
		public MailAccount current;
		public ComposeScope session;

		internal bool Offers(MailAccount candidate)
		{
			// LocalOnly accounts are never offered; the current account is offered even when its
			// mailbox is not online.
			return !candidate.LocalOnly && (candidate.Id == current.Id || session.owner.MailboxOnline(candidate.Id));
		}
	}

	private sealed class GreetingActions
	{
		public string path;
		public ComposeScope session;

		internal void Play()
		{
			try
			{
				// Disposing the previous playback first means a second press restarts playback
				// instead of overlapping it.
				session.greetingPlayback?.Dispose();
				session.greetingPlayback = WindowsAudio.Play(path, session.owner.settings.Volume, Program.IsQa);
			}
			catch (Exception exception)
			{
				session.info.Text = exception.Message;
			}
		}

		internal void Attach()
		{
			// Duplicate paths are skipped, but the list is still refreshed and the draft saved.
			if (!session.attachments.Contains(path))
			{
				session.attachments.Add(path);
			}

			session.RefreshAttachments();
			session.SaveDraft(false);
		}
	}

	private sealed class AttachmentRemoval
	{
		public string path;
		public ComposeScope session;

		internal void Remove()
		{
			session.attachments.Remove(path);
			session.RefreshAttachments();
			session.SaveDraft(false);
		}
	}

	private sealed class SelfChecks
	{
		public List<string> checks;
		public MainWindow window;

		/// <summary>
		/// Throws with the label on failure, so the first failed check aborts the run. Passed
		/// labels accumulate in order.
		/// </summary>
		internal void Check(bool okay, string label)
		{
			if (!okay)
			{
				throw new Exception(label);
			}

			checks.Add(label);
		}
	}

	private sealed class EditorChecks
	{
		public LetterCanvas canvas;
		public Draft captured;
		public Draft reopened;
		public LetterTextBox words;
		public MailAccount account;
		public SelfChecks checks;

		internal void SendUndoKey(bool redo)
		{
			// Sends the key to the last LetterTextBox in the canvas. On macOS Meta+Z undoes and
			// Meta+Shift+Z redoes; elsewhere Ctrl+Z undoes and Ctrl+Y redoes.
			canvas.GetVisualDescendants().OfType<LetterTextBox>().Last().RaiseEvent(new KeyEventArgs
			{
				RoutedEvent = InputElement.KeyDownEvent,
				Key = OperatingSystem.IsMacOS() ? Key.Z : redo ? Key.Y : Key.Z,
				KeyModifiers = OperatingSystem.IsMacOS() ? KeyModifiers.Meta | (redo ? KeyModifiers.Shift : KeyModifiers.None) : KeyModifiers.Control
			});
		}

		internal bool IsCaptured(Draft candidate)
		{
			return candidate.Id == captured.Id;
		}

		internal bool IsFirstCartoon(MimePart part)
		{
			// Compares the part's content id with the one CreativeCatalog derives for the reopened
			// draft's first cartoon.
			return part.ContentId == CreativeCatalog.CartoonContentId(reopened.Cartoons[0]);
		}

		internal void SaveSelection(object? source, AvaloniaPropertyChangedEventArgs e)
		{
			// Rewrites the file on every property change with the text, selection bounds and
			// format runs.
			File.WriteAllText(Path.Combine(checks.window.profile, "interactive-selection.json"), Json.Write(new { words.Text, words.SelectionStart, words.SelectionEnd, words.FormatRuns }));
		}

		internal void SaveCapture()
		{
			// Captures through a throwaway Draft with id "interactive" that carries the canvas
			// body and an empty list.
			File.WriteAllText(Path.Combine(checks.window.profile, "interactive-capture.json"), Json.Write(canvas.Capture(new Draft("interactive", account.Id, "", "", canvas.Body, []))));
		}
	}

	private sealed class PasteChecks
	{
		public Bitmap bitmap;
		public LetterCanvas canvas;
		public TaskCompletionSource<IAsyncDataTransfer> completion;
		public bool pickerOpened;
		public IStorageFile gifFile;
		public IStorageFile pngFile;
		public Draft draft;

		internal Task<IAsyncDataTransfer> BitmapClipboard()
		{
			var item = new DataTransferItem();
			item.Set(DataFormat.Bitmap, bitmap);
			item.SetText("filename that should not replace an image");
			// The item carries a text entry alongside the bitmap, so a paste check can tell which
			// format the canvas uses.
			return Task.FromResult<IAsyncDataTransfer>(FileTransfer(item));
		}

		internal bool HasOneIllustration()
		{
			return canvas.IllustrationCount == 1;
		}

		internal bool HasCaptionText()
		{
			return canvas.Body == "Before caption after";
		}

		internal Task<IAsyncDataTransfer> PendingClipboard()
		{
			// Returns the shared task, so a paste waits until the check completes the source.
			return completion.Task;
		}

		internal Task<IReadOnlyList<IStorageFile>> PickFiles(FilePickerOpenOptions options)
		{
			// Records whether the picker allowed multiple files and had exactly one filter listing
			// public.jpeg. Single throws for any other filter count. A GIF and a PNG are returned
			// regardless.
			pickerOpened = options.AllowMultiple && options.FileTypeFilter!.Single().AppleUniformTypeIdentifiers!.Contains("public.jpeg");
			return Task.FromResult<IReadOnlyList<IStorageFile>>([gifFile, pngFile]);
		}

		internal bool HasThreeIllustrations()
		{
			return canvas.IllustrationCount == 3;
		}

		internal bool SameSubject(Draft candidate)
		{
			return candidate.Subject == draft.Subject;
		}
	}

	private sealed class ContentIdMatch
	{
		public string id;

		internal bool Matches(MimePart part)
		{
			return part.ContentId == id;
		}
	}

	private sealed class UpdaterChecks
	{
		public List<string> checks;
		public MainWindow window;

		internal void Check(bool value, string label)
		{
			if (!value)
			{
				throw new Exception(label);
			}

			checks.Add(label);
		}

		internal bool CaptureInstaller(ProcessStartInfo start)
		{
			// Verifies the app is quiescing and that bash was asked to run the .pkg with
			// install-and-reopen.sh.
			Check(window.quiescing && start.FileName == "/bin/bash" && start.ArgumentList.Any(argument => argument.EndsWith(".pkg")) && start.ArgumentList.Any(argument => argument.EndsWith("install-and-reopen.sh")), "Mac updater quiesces the app and requests the verified native package");
			// Always throws after checking, so the installer is never launched.
			throw new InvalidOperationException("QA captured the installer request without launching it.");
		}
	}

	private sealed partial class FormattingBar
	{
		public string[] available;
		public Action<string> notice;
		public LetterCanvas document;
		public bool loading;
		public ComboBox fonts;
		public ComboBox sizes;
		public ComboBox align;
		public Func<Draft> defaults;
		public Dictionary<string, Button> toggles;
		public bool refreshQueued;
		public MainWindow window;
		public Window owner;

		internal bool IsAvailable(string font)
		{
			// On macOS every font counts as available; elsewhere the name is looked up
			// case-insensitively in available.
			return OperatingSystem.IsMacOS() || available.Contains(font, StringComparer.OrdinalIgnoreCase);
		}

		internal Button AddTool(Panel parent, string caption, string label, Action action)
		{
			// Wrapping the action routes any exception to notice instead of out of the click
			// handler.
			var button = Ui.Flat(caption, () =>
			{
				try
				{
					action();
				}
				catch (Exception exception)
				{
					notice(exception.Message);
				}
			});
			// Not focusable, so clicking a tool leaves keyboard focus in the letter.
			button.Focusable = false;
			button.MinHeight = 30;
			button.MinWidth = 30;
			button.Margin = new Thickness(0, 0, 3, 0);
			button.Padding = new Thickness(7, 3);
			ToolTip.SetTip(button, Localization.T(label));
			AutomationProperties.SetName(button, Localization.T(label));
			parent.Children.Add(button);
			return button;
		}

		internal void PickTextColor()
		{
			Colour(false);
		}

		internal void PickHighlight()
		{
			Colour(true);
		}

		internal void OpenLink()
		{
			AddLink();
		}

		internal void ClearFormatting()
		{
			document.Format("clear", null);
		}

		internal void RefreshState()
		{
			// Skipped while already loading or while a dropdown is open, so an in-progress choice
			// is not overwritten.
			if (loading || fonts.IsDropDownOpen || sizes.IsDropDownOpen || align.IsDropDownOpen)
			{
				return;
			}

			// While loading is true, FontChanged, SizeChanged and AlignmentChanged ignore the
			// programmatic selections made below.
			loading = true;
			try
			{
				var style = document.CurrentStyle;
				var fallback = defaults();
				// A style with no font falls back to the draft default; sizes and the toggles
				// below fall back the same way.
				var font = LetterFonts.Native(style.Font ?? fallback.Font);
				if (!fonts.Items.Contains(font))
				{
					// A font missing from the list is appended to ItemsSource so the SelectedItem
					// assignment can take it.
					fonts.ItemsSource = fonts.Items.OfType<string>().Append(font).ToArray();
				}

				fonts.SelectedItem = font;
				sizes.SelectedItem = (int)(style.Size ?? fallback.FontSize);
				// center maps to 1, right to 2, justify to 3, and anything else to 0 (left). This
				// is the same order as the array in AlignmentChanged.
				align.SelectedIndex = document.Alignment == "center" ? 1 : document.Alignment == "right" ? 2 : document.Alignment == "justify" ? 3 : 0;
				foreach (var (name, button) in toggles)
				{
					var active = name switch
					{
						"bold" => style.Bold ?? fallback.Bold,
						"italic" => style.Italic ?? fallback.Italic,
						"underline" => style.Underline ?? fallback.Underline,
						_ => style.Strike ?? false
					};
					button.Background = active ? Brush.Parse("#DFEDF6") : Brushes.Transparent;
				}
			}
			finally
			{
				loading = false;
			}
		}

		internal void FontChanged(object? source, SelectionChangedEventArgs e)
		{
			if (!loading && fonts.SelectedItem is string font)
			{
				document.Format("font", font);
			}
		}

		internal void SizeChanged(object? source, SelectionChangedEventArgs e)
		{
			if (!loading && sizes.SelectedItem is int size)
			{
				document.Format("size", size.ToString(CultureInfo.InvariantCulture));
			}
		}

		internal void AlignmentChanged(object? source, SelectionChangedEventArgs e)
		{
			if (!loading && align.SelectedIndex >= 0)
			{
				// For example, index 2 sends "right".
				document.Format("alignment", new[] { "left", "center", "right", "justify" }[align.SelectedIndex]);
			}
		}

		internal void QueueRefresh()
		{
			// Coalesces bursts: any number of calls before the dispatcher runs yields one
			// RefreshNow at Background priority.
			if (refreshQueued)
			{
				return;
			}

			refreshQueued = true;
			Dispatcher.UIThread.Post(RefreshNow, DispatcherPriority.Background);
		}

		internal void RefreshNow()
		{
			// The flag is cleared before refreshing, so a request raised during RefreshState
			// queues a new pass.
			refreshQueued = false;
			RefreshState();
		}

		internal void EditorKeyDown(object? source, KeyEventArgs e)
		{
			// Opens the link dialog when K arrives with modifiers Ui.Command accepts and focus is
			// inside the letter; the key is then marked handled.
			if (e.Key == Key.K && Ui.Command(e.KeyModifiers, false) && document.IsKeyboardFocusWithin)
			{
				AddLink();
				e.Handled = true;
			}
		}
	}
}
