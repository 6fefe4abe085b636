using Torterix.Core;
using Avalonia.Controls;

namespace Torterix.Desktop;

// The first-commit form of RunKeyboardDeleteQa's Cache helper (MainWindow.Installation.cs): a MailStore.CacheNew
// taking a twelve-field message record, which no version of the store has. The built helper stores
// the letter through KeyboardChecks.SaveSyntheticMessage (MainWindow.cs), the run's compiled closure.
public sealed partial class MainWindow : Window
{
 string CacheOlder(MailAccount account,string uid)=>store.CacheNew(new(account.Id,"Inbox",uid,"<"+uid+"@keyboard.qa.invalid>","Friend","Tester",new DateTimeOffset(2026,7,25,10,0,0,TimeSpan.Zero),"Delete selected letter "+uid,"A synthetic letter for keyboard deletion.",false,false,0));
}
