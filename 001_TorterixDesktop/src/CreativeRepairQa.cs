using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;

namespace Torterix.Desktop;

internal static class CreativeRepairQa
{
	private static TextBox Body(Window w) =>
		w.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…");

	/// <summary>
	/// Typing keys reach the letter, the cartoon gallery opens as the letter's own secondary window,
	/// and a chosen cartoon lands in that letter beside the typed words. Each check throws, so the
	/// first broken step stops the run.
	/// </summary>
	internal static async Task Run(MainWindow owner, string profile, MailStore store)
	{
		owner.QaCompose(); await Task.Delay(200);
		var composer = owner.OwnedWindows.Last();
		var body = Body(composer);
		body.Focus();
		foreach (var key in "Hello")
			body.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = key.ToString() });
		if (body.Text != "Hello") throw new Exception("Typing keys did not reach the letter.");
		var canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
		// The gallery task completes when its window closes, so it is awaited only after a cartoon
		// has been chosen.
		var gallery = owner.CartoonGallery(composer, canvas.Insert);
		await Task.Delay(200);
		var galleryWindow = composer.OwnedWindows.LastOrDefault() ?? throw new Exception("The cartoon gallery did not open over its letter.");
		if (owner.OwnedWindows.Contains(galleryWindow)) throw new Exception("The cartoon gallery opened over the main window instead of its letter.");
		await NativeQa.Capture(galleryWindow, profile, "cartoon-gallery");
		galleryWindow.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && AutomationProperties.GetName(b)?.StartsWith("Use ") == true)
			.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await gallery;
		if (canvas.IllustrationCount != 1 || canvas.Body != "Hello") throw new Exception("The chosen cartoon did not join the letter beside its words.");
		await NativeQa.Capture(composer, profile, "cartoon-in-letter");
		composer.Close();
	}
}
