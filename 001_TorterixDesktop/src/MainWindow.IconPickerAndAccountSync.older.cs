/*
 * Builds two parts of the main window's settings UI: a modal buddy-icon picker and per-account
 * sync toggles, plus handlers that refresh installation status and apply a language choice. The
 * picker keeps the current choice in one local that the preview, the grid buttons and the action
 * buttons all share. It returns that choice only when confirmed. Each sync toggle listens to the
 * window's accountSyncChanged event only while it is in the visual tree, and writes user changes
 * back through SetAccountSync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
    private async Task<string?> IconPicker(string address, TextBlock caption, Border preview, string? initial) {
        var chosen = initial ?? "";
        // Stays null unless "Use this image" is pressed, so Cancel or closing the window makes the
        // method return null.
        string? result = null;
        Window? dialog = null;
        var wrap = new WrapPanel{HorizontalAlignment=HorizontalAlignment.Center, MaxWidth=430};
        var categories=new ComboBox{MinWidth=170,ItemsSource=new[]{Localization.T("All"),Localization.T("Companies"),Localization.T("Places"),Localization.T("Animals"),Localization.T("People"),Localization.T("Objects"),Localization.T("Shapes")},SelectedIndex=0};
        AutomationProperties.SetName(categories,"Buddy category");
        string Caption(string id) => string.IsNullOrEmpty(id)?Localization.Format("Automatic · {0}",ServiceBrands.ForAddress(address)?.Name ?? Localization.T("their initials")):Localization.T(BuddyIcons.Find(id)?.Name ?? "Use their initials");
        // Swaps in the new badge before disposing the old one, then highlights whichever grid
        // button's Tag equals id.
        void Preview(string id) { chosen=id; var old=preview.Child as IDisposable; preview.Child=new BuddyBadge(BuddyIcons.Resolve(id,address),"Your person",64); old?.Dispose(); caption.Text=Caption(id); foreach(var b in wrap.Children.OfType<Button>()) b.BorderBrush=Equals(b.Tag,id)?Ui.Coral:Ui.Line; }
        // Index 0 shows every icon; any other index keeps icons whose Group equals the selected
        // item's text. Old badges are disposed before the children are cleared so none leak on
        // each category change.
        void Fill() { foreach(var d in wrap.Children.OfType<Button>().Select(b=>b.Content).OfType<IDisposable>()) d.Dispose(); wrap.Children.Clear(); foreach(var icon in BuddyIcons.All.Where(i=>categories.SelectedIndex==0 || i.Group==categories.SelectedItem as string)) { var choice=Ui.Button("",()=>Preview(icon.Id),false); choice.Tag=icon.Id; choice.Content=new BuddyBadge(icon.Id, icon.Name,36); choice.Width=58; choice.Height=58; choice.Padding=new Thickness(6); choice.Margin=new Thickness(3); choice.BorderBrush=icon.Id==chosen?Ui.Coral:Ui.Line; ToolTip.SetTip(choice,Localization.T(icon.Name)); AutomationProperties.SetName(choice,Localization.Format("Choose buddy {0}",icon.Id)); wrap.Children.Add(choice); } }
        categories.SelectionChanged+=(_,_)=>Fill();
        // Runs before the grid is filled, so it only sets the preview and caption; Fill later
        // highlights the button matching chosen.
        Preview(chosen);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right,Children={Ui.Button("Automatic",()=>Preview(""),false),Ui.Button("Choose initials",()=>Preview("initials"),false),Ui.Button("Cancel",()=>dialog!.Close(),false),Ui.Button("Use this image",()=>{result=chosen;dialog!.Close();},true)}};
        dialog = new Window{Title=Localization.T("Her buddy"),SizeToContent=SizeToContent.WidthAndHeight,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new StackPanel{Margin=new Thickness(24),Spacing=12,Children={preview,caption,categories,wrap,buttons}}};
        Fill();
        await dialog.ShowDialog(this);
        return result;
    }
    private void BindAccountSync(MailAccount account, ToggleSwitch toggle, TextBlock detail) {
        var updating=false;
        void Refresh() {
            // Makes the IsCheckedChanged handler ignore the IsChecked assignment below, so a
            // refresh never calls SetAccountSync.
            updating=true;
            try {
                toggle.IsChecked=AccountChecks.CanReceive(account);
                toggle.IsEnabled=!account.LocalOnly && !changingAccountSync.Contains(account.Id);
                // For a named account this gives the email, a newline, then the status, for
                // example "Sync on" on the second line.
                detail.Text=account.LocalOnly?Localization.T("Offline archive"):(!string.IsNullOrWhiteSpace(account.Name)?account.Email+"\n":"")+(AccountChecks.CanReceive(account)?"Sync on":"Sync paused · saved mail available");
            } finally { updating=false; }
        }
        toggle.IsCheckedChanged+=async (_,_)=>{ if(updating) return; await SetAccountSync(account,toggle.IsChecked==true); };
        // Refreshing right after subscribing gives the toggle its current state as soon as it
        // appears.
        toggle.AttachedToVisualTree+=(_,_)=>{ accountSyncChanged+=Refresh; Refresh(); };
        toggle.DetachedFromVisualTree+=(_,_)=>accountSyncChanged-=Refresh;
    }
    private async void RefreshInstallationState(TextBlock state) {
        await CheckInstallation(true);
        // Prefers a configuration error, then the access detail, and otherwise shows "Not
        // configured.".
        state.Text=installationConfigurationError ?? installationAccess?.Detail ?? Localization.T("Not configured.");
    }
    private async void ApplyLanguageChoice(ComboBox choice, Window dialog) {
        // With nothing selected the code falls back to "en". An unchanged language only closes the
        // dialog, with no save or restart offer.
        var code=(choice.SelectedItem as AppLanguage)?.Code ?? "en";
        if(code==settings.Language) { dialog.Close(); return; }
        settings.Language=code;
        store.Settings=settings;
        dialog.Close();
        await OfferLanguageRestart();
    }
}
