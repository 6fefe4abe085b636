using Torterix.Core;
using Avalonia.Controls;
using Loc = Torterix.Core.Localization;

namespace Torterix.Desktop;

// The "Delete all drafts…" handler of ShowLocalMailbox (MainWindow.LocalMailbox.cs) in its first-commit form:
// a modal MessageBox with a Danger button that clears every draft (MessageBox, MessageBoxButton,
// MessageBoxButtonKind and Warning stand in no file). The built ShowLocalMailbox confirms in the
// panel above the list instead (ConfirmDeleteAllDrafts, MainWindow.LocalMailHelpers.cs), as its QA expects.
public sealed partial class MainWindow : Window
{
    void DeleteAllDraftsOlder()
    {
                var emptyDrafts = Ui.Button(Loc.T("Delete all drafts…"), () =>
                {
                    var detail = Loc.T("This permanently removes every unsent draft saved on this PC, including draft attachments. Sent mail and online folders are not changed.");
                    MessageBox("Delete all drafts?", detail, new List<MessageBoxButton> { new(Loc.T("Cancel"), null), new(Loc.T("Delete all drafts"), () => { store.ClearDrafts(); _ = ShowLocalMailbox(); }, MessageBoxButtonKind.Danger) }, Warning(), detail);
                });
    }
}
