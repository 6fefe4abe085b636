/*
 * Immediately saves the compose scope's draft by calling SaveDraft with false.
 */
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
	private sealed partial class ComposeScope
	{
		internal void SaveNow()
		{
			SaveDraft(false);
		}
	}
}
