/*
 * Builds a synthetic plain-text verification-code email for an account and stores it as an
 * unread-style inbox message, returning the key the parser derives for it. The MimeMessage is
 * written to a store stream, read back as raw bytes and saved with parsed sender, recipient, text
 * and preview, the INBOX folder and the given uid. Its Message-Id combines the account Id and uid
 * under a .invalid domain, so each account and uid pair gets a distinct id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using Torterix.Core;

namespace Torterix.Desktop;

// The older InboxArrival fixture of the verification courier QA: it writes through a message store
// API (NextId, OpenMessage, ReadMessage, MessageParser, BuiltInWeb) this program's store lacks.
// MainWindow.CourierAndVipQa.cs builds the arrivals with CourierQaChecks.BuildCodeMessage (MainWindow.QaScopes.cs).
public sealed partial class MainWindow
{
    void InboxArrivalOlder()
    {
            string InboxArrival(MailAccount account, uint uid, string code, string subject)
            {
                var message = new MimeKit.MimeMessage
                {
                    From = { new MimeKit.MailboxAddress("TikTok", "signin@service.example") },
                    Subject = subject,
                    Date = DateTimeOffset.FromUnixTimeMilliseconds(StoredRead()),
                    MessageId = $"<{account.Id}-{uid}@fixture.invalid>"
                };
                message.To.Add(new MimeKit.MailboxAddress(account.Name, account.Email));
                message.Body = new MimeKit.TextPart("plain") { Text = $"Your TikTok verification code is {code}. Do not share it with anyone." };
                var stored = BuiltInWeb.Number(store.NextId("message"));
                // The using block closes the output stream before ReadMessage reads the same
                // stored message back.
                using (var output = store.OpenMessage(account.Id, stored)) message.WriteTo(output);
                var raw = store.ReadMessage(account.Id, stored);
                store.SaveMessage(new(account.Id, stored, MessageParser.Sender(message), MessageParser.Address(message.To), "", string.Empty, MessageParser.Text(message), message.Date, null, false, false, raw, "INBOX", false, "system", uid, MessageParser.PreviewText(message), true, false, false, null, null));
                // The key is computed from the same message and uid that were saved, so callers
                // can find the stored entry again.
                return MessageParser.MessageKey(message, uid);
            }
    }
}
