/*
 * Holds two private helpers of the mail engine: an immutable record of per-folder state stamped
 * with the time it was taken, and a progress sink that hands each report straight to a delegate.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace Torterix.Core;

/// <summary>
/// Synchronizes and executes mail operations for one or more accounts.
/// </summary>
public sealed partial class MailEngine : IDisposable
{
    sealed record FolderCheckpoint(string Validity, uint? Next, int Count, ulong ModSeq,
        DateTimeOffset Checked);

    sealed class InlineProgress : IProgress<SyncProgress>
    {
        readonly Action<SyncProgress> report;
        public InlineProgress(Action<SyncProgress> report) => this.report = report;
        /// <summary>
        /// The delegate runs on the reporting thread, without the context posting that
        /// Progress&lt;T&gt; does.
        /// </summary>
        public void Report(SyncProgress value) => report(value);
    }
}
