using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using SkiaSharp;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net;
using System.Linq;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls.ApplicationLifetimes;

namespace Torterix.Desktop;

// Copies moved out of MainWindow.Records.cs: the LocalMailEntry record (MainWindow.QaFindersAndRecords.cs) and the CodeArrival record (MainWindow.Updates.cs) are built instead. Kept out of the build.
public sealed partial class MainWindow
{
	private sealed record LocalMailEntry(string Id, string AccountId, string Account, string To, string Subject, string Preview, string Saved, string State, string Detail, DateTimeOffset Date, Draft Draft, string Kind, bool HasAttachments);

	private sealed record CodeArrival(MailAccount Account, string[] Ids, bool PreviouslySynced, int Generation, int Epoch);
}
