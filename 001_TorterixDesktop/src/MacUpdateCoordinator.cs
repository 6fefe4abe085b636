/*
 * Prepares a macOS self-update by checking that the app runs from a real .app bundle, creating a
 * private work folder under the profile, and extracting the embedded shell helper into it. It
 * returns a bash start description whose positional arguments carry the update details. Outcome
 * reads a result file later: null when no file exists, false when it cannot be read.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Torterix.Core;
namespace Torterix.Desktop
{
	static class MacUpdateCoordinator
	{
		internal static ProcessStartInfo Prepare(string profile, string package, NativeRelease release)
		{
			// The executable sits two levels inside the bundle, so for example
			// Bundle.app/Contents/MacOS resolves to Bundle.app.
			var app = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../.."));
			// A bundle that is itself a symbolic link is rejected, as is any folder without a .app
			// suffix or Contents/Info.plist.
			if(!app.EndsWith(".app", StringComparison.Ordinal) || !File.Exists(Path.Combine(app, "Contents", "Info.plist")) || new DirectoryInfo(app).LinkTarget != null)
				throw new InvalidOperationException("The installed native Mac application is required.");
			// This is an exact string comparison against the user's own Applications folder, and
			// QA runs skip it.
			if(Path.GetDirectoryName(app) != Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications") && !Program.IsQa)
				throw new InvalidOperationException("Install TORTERIX in your Applications folder before updating.");
			// The N format gives 32 hex digits without hyphens, so each call gets its own folder.
			var work = Path.Combine(profile, "updates", "mac-handoff-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(work);
			// Owner-only read, write and execute on both the folder and the helper.
			File.SetUnixFileMode(work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			var helper = Path.Combine(work, "install-and-reopen.sh");
			using(var resource = typeof(MacUpdateCoordinator).Assembly.GetManifestResourceStream("Torterix.Mac.install-and-reopen.sh") ?? throw new IOException("The Mac update helper is missing."))
			using(var output = File.Create(helper))
				resource.CopyTo(output);
			File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			var result = Path.Combine(work, "result.json");
			var start = new ProcessStartInfo("/bin/bash") { UseShellExecute = false, CreateNoWindow = true };
			// The helper takes these values by position, so their order must not change; the hash
			// is lowercased and the QA flag is "1" or "0".
			foreach(var value in new[] { helper, Environment.ProcessId.ToString(CultureInfo.InvariantCulture), package, release.Sha256.ToLowerInvariant(), app, Path.GetFullPath(profile), release.Version, Program.IsQa && Program.Args.Contains("--qa-update") ? "1" : "0", result })
				start.ArgumentList.Add(value);
			// Records the same values as a JSON record beside the helper.
			File.WriteAllText(Path.Combine(work, "handoff.json"), Json.Write(new { pid = Environment.ProcessId, app_bundle = app, package = package, profile = Path.GetFullPath(profile), version = release.Version, result = result }));
			return start;
		}
		internal static bool? Outcome(string profile)
		{
			var file = Path.Combine(profile, "updates", "mac-update-result.json");
			// Null means no update result has been written yet.
			if(!File.Exists(file)) return null;
			try
			{
				using var document = JsonDocument.Parse(File.ReadAllText(file));
				// A parse error, a missing "pass" property or a non-boolean value all count as a
				// failed update.
				return document.RootElement.GetProperty("pass").GetBoolean();
			}
			catch { return false; }
		}
	}
}
