using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Diagnostics;
using System.Linq;
using MimeKit;
using static Torterix.Desktop.Ui;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Hollywood wins over Superheroes, and Superheroes over After Dark, if more than one flag is
    /// set. An empty string means no paid pack is active, and callers test for that with
    /// IsNullOrEmpty or a Length pattern.
    /// </summary>
    string ActiveNotifierPack => settings.HollywoodEnabled ? "hollywood" :
        settings.SuperheroesEnabled ? "superheroes" :
        settings.AfterDarkEnabled ? "after-dark" : "";
    AfterDarkClient? NotifierPackClient(string pack) => pack switch
    {
        "hollywood" => hollywood, "superheroes" => superheroes, "after-dark" => afterDark, _ => null,
    };
    static string NotifierPackName(string pack) => pack switch
    {
        "hollywood" => "Hollywood Scandals",
        "superheroes" => "Superheroes",
        _ => "After Dark",
    };
    async Task RefreshNotifierPack(string pack, CancellationToken ct)
    {
        if (settings.Offline) throw new InvalidOperationException(Localization.T("Go online to check character pack access."));
        var client = NotifierPackClient(pack) ?? throw new InvalidOperationException(Localization.T("Character pack access is not configured."));
        // The pack gate serializes refresh and activation, so one client is never refreshed while
        // another call is granting or clearing access.
        await notifierPackGate.WaitAsync(ct);
        try
        {
            await client.Refresh(ct);
            ObservePackActivation(client, pack);
        }
        finally { notifierPackGate.Release(); }
    }
    async Task SelectPaidNotifier(string pack, string character, CancellationToken ct)
    {
        if (settings.Offline) throw new InvalidOperationException(Localization.T("Go online to activate this notifier."));
        var client = NotifierPackClient(pack) ?? throw new InvalidOperationException(Localization.T("Character pack access is not configured."));
        // The profile generation is captured before waiting on the gate. A profile switch during
        // any await below makes the check before the settings writes abandon the selection.
        var generation = profileGeneration;
        await notifierPackGate.WaitAsync(ct);
        try
        {
            await client.Refresh(ct);
            if (!client.State.Eligible) throw new InvalidOperationException(client.ActivationProblem);
            // Consent is requested only when access is not yet allowed, and Allowed is checked
            // again because consenting may still leave it denied.
            if (!client.Allowed) await client.Consent(true, ct);
            if (!client.Allowed) throw new InvalidOperationException(client.ActivationProblem);
            // A download is attempted only when this character's artwork is missing. The line
            // after it then checks access, membership and artwork again, so a download that
            // changed the pack cannot leave an unusable selection.
            if (client.Artwork(character) is null) await client.Download(ct);
            if (!client.Allowed || !client.Characters.Any(c => c.Id == character) || client.Artwork(character) is null)
                throw new InvalidOperationException(Localization.T("This character is not available in your active collection."));
            // This is the last point where cancellation or quiescing can stop the operation.
            // Nothing has been persisted before it.
            ct.ThrowIfCancellationRequested();
            if (generation != profileGeneration || quiescing) throw new OperationCanceledException();
            // Exactly one pack flag ends up true. Only the chosen pack's character setting
            // changes, and the other packs keep their last character.
            settings.AfterDarkEnabled = pack == "after-dark"; settings.SuperheroesEnabled = pack == "superheroes"; settings.HollywoodEnabled = pack == "hollywood";
            if (pack == "after-dark") settings.AfterDarkCharacter = character;
            else if (pack == "superheroes") settings.SuperheroesCharacter = character;
            else settings.HollywoodCharacter = character;
            // Settings are saved before the open notifiers close, so anything reopened afterwards
            // reads the new pack.
            store.Settings = settings;
            notifier?.Close(); afterDarkNotice?.Close();
            // Grants on the other pack clients are cleared, leaving the chosen client as the only
            // one with access.
            foreach (var d in new[] { afterDark, superheroes, hollywood })
                if (!ReferenceEquals(d, client)) d?.ClearGrant();
            ObservePackActivation(client, pack);
        }
        finally { notifierPackGate.Release(); }
    }
}
