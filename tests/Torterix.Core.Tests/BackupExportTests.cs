using System.Text;
using System.Text.Json;
using MimeKit;
using Torterix.Core;

namespace Torterix.Core.Tests;

public sealed class BackupExportTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("torterix-backup-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static MimeMessage Letter()
    {
        var message = new MimeMessage { Subject = "Quarterly report", Date = new DateTimeOffset(2025, 3, 4, 10, 0, 0, TimeSpan.Zero) };
        message.From.Add(new MailboxAddress("Ann", "ann@example.net"));
        message.To.Add(new MailboxAddress("Bob", "bob@example.org"));
        message.Body = new BodyBuilder
        {
            TextBody = "The report is attached.",
            HtmlBody = "<p onclick=\"steal()\">The <a href=\"javascript:steal()\">report</a> is <a href=\"https://example.org/r\">here</a>.</p><script>steal()</script>"
        }.ToMessageBody();
        return message;
    }

    [Fact]
    public void ABackupIsMadeAndRestored()
    {
        var profile = Path.Combine(folder, "profile");
        var store = new MailStore(profile);
        var account = new MailAccount { Id = "a1", Name = "Me", Email = "bob@example.org" };
        var message = Letter();
        using (var raw = new MemoryStream()) { message.WriteTo(raw); store.SaveMessage(account, "INBOX", 1, "local", message, raw.ToArray(), false, false); }
        var backup = Path.Combine(folder, "mail.torterixbackup");
        BackupService.Create(store, [account], backup, "correct horse battery staple");
        var target = Path.Combine(folder, "restored");
        Directory.CreateDirectory(target);
        using (var prepared = BackupService.Inspect(backup, "correct horse battery staple", target))
        {
            Assert.Equal((1, 1, false), (prepared.Review.Messages, prepared.Review.Accounts, prepared.Review.Legacy));
            BackupService.Restore(prepared, target);
        }
        var restored = new MailStore(target);
        Assert.Equal(1, restored.Count);
        Assert.True(restored.Settings.Offline);
        Assert.Equal("bob@example.org", Assert.Single(new AccountVault(target).Load()).Email);
    }

    [Fact]
    public void AWrongPasswordOrDamagedBackupIsRefusedAndLeavesNothingBehind()
    {
        var file = Path.Combine(folder, "damaged.torterixbackup");
        var body = new byte[28 + 400];
        new Random(1).NextBytes(body);
        File.WriteAllBytes(file, [.. Encoding.ASCII.GetBytes("TORTERIXBACKUP1\n"), .. body]);
        var profile = Directory.CreateDirectory(Path.Combine(folder, "profile")).FullName;
        Assert.Throws<InvalidDataException>(() => BackupService.Inspect(file, "correct horse battery staple", profile));
        File.WriteAllText(file, "not a backup at all");
        Assert.Throws<InvalidDataException>(() => BackupService.Inspect(file, "correct horse battery staple", profile));
        Assert.Empty(Directory.GetFileSystemEntries(profile));
    }

    [Fact]
    public void AnInterruptedRestorePutsTheOriginalProfileBack()
    {
        var profile = Directory.CreateDirectory(Path.Combine(folder, "profile")).FullName;
        var recovery = "restore-recovery-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(profile, recovery));
        File.WriteAllText(Path.Combine(profile, recovery, "TORTERIX-Mail.sqlite"), "original mail");
        File.WriteAllText(Path.Combine(profile, "TORTERIX-Mail.sqlite"), "restored mail");
        File.WriteAllText(Path.Combine(profile, "TORTERIX-Mail.sqlite-wal"), "restored log");
        File.WriteAllText(Path.Combine(profile, "accounts.dpapi"), "restored accounts");
        var journal = Path.Combine(profile, "native-restore.json");
        File.WriteAllText(journal, Json.Write(new { stage = "restore-stage-" + Guid.NewGuid().ToString("N"), recovery, originals = new[] { "TORTERIX-Mail.sqlite" }, installed = new[] { "TORTERIX-Mail.sqlite", "accounts.dpapi" } }));
        BackupService.Recover(profile);
        Assert.Equal("original mail", File.ReadAllText(Path.Combine(profile, "TORTERIX-Mail.sqlite")));
        Assert.False(File.Exists(Path.Combine(profile, "accounts.dpapi")));
        Assert.False(File.Exists(Path.Combine(profile, "TORTERIX-Mail.sqlite-wal")));
        Assert.False(File.Exists(journal));
        // A journal naming anything outside the profile's own recovery folders is refused.
        File.WriteAllText(journal, Json.Write(new { stage = "restore-stage-" + Guid.NewGuid().ToString("N"), recovery = "../elsewhere", originals = Array.Empty<string>(), installed = Array.Empty<string>() }));
        Assert.Throws<InvalidDataException>(() => BackupService.Recover(profile));
    }

    [Fact]
    public async Task AMessageIsExportedAsEmlHtmlAndJson()
    {
        var message = Letter();
        foreach (var format in new[] { "eml", "html", "json" })
            await MessageExport.Save(Path.Combine(folder, "letter." + format), message, format);
        Assert.Equal("Quarterly report", MimeMessage.Load(Path.Combine(folder, "letter.eml")).Subject);
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "letter.json")));
        var copy = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(json.RootElement.GetProperty("rfc822Base64").GetString()!)));
        Assert.Equal("ann@example.net", copy.From.Mailboxes.Single().Address);
        var html = File.ReadAllText(Path.Combine(folder, "letter.html"));
        Assert.Contains("<h1>Quarterly report</h1>", html);
        Assert.Contains("href=\"https://example.org/r\" rel=\"noreferrer noopener\"", html);
        Assert.DoesNotContain("<script", html);
        Assert.DoesNotContain("onclick", html);
        Assert.DoesNotContain("javascript:", html);
    }

    [Fact]
    public async Task AnUnknownExportFormatWritesNothing()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => MessageExport.Save(Path.Combine(folder, "letter.pdf"), Letter(), "pdf"));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }
}
