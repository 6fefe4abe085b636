/*
 * Refreshes the sign-in grant of each of three optional content clients, downloads a client's
 * characters when its pack is enabled, allowed and still empty, and closes the notice when access
 * is lost. A busy flag and a non-blocking gate keep checks from overlapping. A captured profile
 * generation stops the loop after an awaited refresh if the profile changed meanwhile.
 */
using System.Net.Mail;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using MailKit;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MailKit.Net.Smtp;
using Torterix.Core;
using SkiaSharp;
using System.Collections.Concurrent;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
    private async Task CheckAfterDarkUpdatesAsync() {
        if (checkingAfterDark || quiescing) return;
        // Offline, or unable to show private notifications, every grant is dropped instead of
        // refreshed.
        if (settings.Offline || !WindowsDesktop.CanShowPrivateNotification) {
            foreach (var client in new[] { afterDark, superheroes, hollywood }) client?.ClearGrant();
            afterDarkNotice?.Close();
            return;
        }
        // Wait(0) never blocks, so a pass that finds the gate held is skipped, not queued.
        if (!notifierPackGate.Wait(0)) return;
        var generation = profileGeneration;
        checkingAfterDark = true;
        try {
            var clients = new[] {
                (afterDark, "after-dark", settings.AfterDarkEnabled),
                (superheroes, "superheroes", settings.SuperheroesEnabled),
                (hollywood, "hollywood", settings.HollywoodEnabled)
            };
            foreach (var (client, name, enabled) in clients) {
                if (client?.SignedIn != true) continue;
                try {
                    await client.Refresh(afterDarkCancel.Token);
                    // Returning here still runs the finally block, so the gate is released.
                    if (generation != profileGeneration || quiescing) return;
                    ObservePackActivation(client, name);
                    if (enabled && client.Allowed && client.Characters.Count == 0)
                        await client.Download(afterDarkCancel.Token);
                    if (enabled && !client.Allowed) afterDarkNotice?.Close();
                } catch {
                    activationConfirmed.Remove(name);
                    client.ClearGrant();
                    if (enabled && generation == profileGeneration) afterDarkNotice?.Close();
                }
            }
        } finally {
            checkingAfterDark = false;
            notifierPackGate.Release();
        }
    }
}
