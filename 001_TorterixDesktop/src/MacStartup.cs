using System.Xml.Linq;

namespace Torterix.Desktop;

/// <summary>
/// macOS start-up helpers: waiting for the login session's display before the UI starts, and the launchd
/// agent that starts TORTERIX at login.
/// </summary>
internal static class MacStartup
{
    /// <summary>
    /// Only a Mac login item can start before the window server is ready; the wait itself belongs to the
    /// macOS bridge library, so on other systems this returns at once.
    /// </summary>
    internal static void WaitForDisplay()
    {
        if (!OperatingSystem.IsMacOS()) return;
        // On macOS the wait is made by the bridge library, which is not in this tree.
    }

    /// <summary>
    /// The launchd property list of a login item: its label, the executable (with --background when it
    /// starts in the tray) followed by any further arguments, run at load.
    /// </summary>
    internal static XDocument LaunchAgent(string executable, bool inTray, string label, string[]? arguments)
    {
        var program = new XElement("array", new XElement("string", executable));
        if (inTray) program.Add(new XElement("string", "--background"));
        foreach (var argument in arguments ?? []) program.Add(new XElement("string", argument));
        return new XDocument(
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"),
                new XElement("dict",
                    new XElement("key", "Label"), new XElement("string", label),
                    new XElement("key", "ProgramArguments"), program,
                    new XElement("key", "RunAtLoad"), new XElement("true"))));
    }
}
