using Avalonia.Controls;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torterix.Core;

namespace Torterix.Desktop;

internal static class CreativeRepairQa
{
	private static TextBox Body(Window w) =>
		w.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…");
}
