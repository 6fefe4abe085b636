/*
 * Holds assertion-style state for stationery checks and condition helpers that read a composer
 * window and a stationery studio window. firstPass throws with its text when a condition fails and
 * otherwise records the text in checks. The harness conditions look at which windows the composer
 * owns, the studio's name box and its status text. firstInput returns a preset input string as an
 * already completed task.
 */
using System.Text.Json;
using Torterix.Core;
using Torterix.Desktop;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private sealed class StationeryChecks
    {
        public List<string> checks;
        public MainWindow window;

        public StationeryChecks()
        {
        }

        public void firstPass(bool pass, string text)
        {
            if (!pass)
                throw new Exception(text);
            checks.Add(text);
        }
    }

    private sealed partial class SessionOnlyStationeryHarness
    {
        /// <summary>
        /// Looks only at whether the composer owns any window at all, not at which one.
        /// </summary>
        public bool firstComposerStationeryOpen()
        {
            return composer.OwnedWindows.Any();
        }

        public Window composer;
        public string input;

        public Task<string> firstInput()
        {
            return Task.FromResult<string>(input);
        }

        public Window studio;

        public bool firstStudio()
        {
            return FindTextBox(studio, "StationeryName").Text == "company-input";
        }

        /// <summary>
        /// The inverse of the owned-window test, so it holds only when every window owned by the
        /// composer has closed.
        /// </summary>
        public bool firstModalClosed()
        {
            return !composer.OwnedWindows.Any();
        }

        public bool firstComposerOpen()
        {
            return composer.OwnedWindows.Any();
        }

        public bool firstStatus()
        {
            // Matches any status text that starts with "Design saved.", whatever follows it.
            return studio.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Design saved.") ?? false );
        }

        public string file;
        public StationeryPack pack;
        public string exported;
        public StationeryChecks harness;
    }
}
