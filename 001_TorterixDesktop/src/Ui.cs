using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Torterix.Desktop;

internal static class Ui
{
    public static void Theme(string theme)
    {
        // Any value other than "dark" selects the light palette. The brushes are mutated in place,
        // so every control already holding one of them repaints without being rebuilt.
        bool dark=theme=="dark";
        Ink.Color=Color.Parse(dark?"#E1EBF4":"#25435A"); Muted.Color=Color.Parse(dark?"#A1B4C5":"#688298"); Line.Color=Color.Parse(dark?"#3E5264":"#CEDDE9");
        Pale.Color=Color.Parse(dark?"#213342":"#F0F6FC"); Canvas.Color=Color.Parse(dark?"#172734":"#FFFFFF");
    }
    /// <summary>
    /// These brush instances are identities, not just colours: LetterPalette matches by reference,
    /// so replacing a field with a new brush would stop it being recoloured.
    /// </summary>
    public static readonly SolidColorBrush Ink=new(Color.Parse("#25435A")), Muted=new(Color.Parse("#688298")), Line=new(Color.Parse("#CEDDE9")), Blue=new(Color.Parse("#137CB8")), Pale=new(Color.Parse("#F0F6FC")), Coral=new(Color.Parse("#EA6549")), Canvas=new(Colors.White);
    /// <summary>
    /// Green marks a success and Bad a problem. Teal, Cream and Paper are the quieter surfaces
    /// and accents of dialogs. Accent and Border are the selected and plain outlines of a choice;
    /// they and MagpieMuted are the shared brushes above under their other names, so they follow
    /// the theme.
    /// </summary>
    public static readonly SolidColorBrush Green=new(Color.Parse("#2E7D4F")), Bad=new(Color.Parse("#B03D30")), Teal=new(Color.Parse("#236B61")), Cream=new(Color.Parse("#FFF7E6")), Paper=new(Color.Parse("#FFFDF1")), Accent=Blue, Border=Line, MagpieMuted=Muted;
    /// <summary>
    /// The platform's command key: Command on macOS and Control elsewhere. Other modifiers, such
    /// as Shift for "reply all", may be held too unless exact is set.
    /// </summary>
    public static bool Command(Avalonia.Input.KeyModifiers modifiers,bool exact=false){var command=OperatingSystem.IsMacOS()?Avalonia.Input.KeyModifiers.Meta:Avalonia.Input.KeyModifiers.Control;return exact?modifiers==command:modifiers.HasFlag(command);}
    /// <summary>
    /// A label named by its key, for example "DisplayName": the key's words, localized.
    /// </summary>
    public static string L(string key)=>Torterix.Core.Localization.T(System.Text.RegularExpressions.Regex.Replace(key,"(?<=[a-z])(?=[A-Z])"," ").ToLowerInvariant() is var words&&words.Length>0?char.ToUpperInvariant(words[0])+words[1..]:words);
    /// <summary>Text made safe to place inside HTML.</summary>
    public static string E(string text)=>System.Net.WebUtility.HtmlEncode(text);
    public static TextBlock Bold(string text)=>new(){Text=text,FontSize=12,FontWeight=FontWeight.Bold,Foreground=Ink};
    public static CheckBox Check(string caption,bool value=false)=>new(){Content=caption,IsChecked=value,Foreground=Ink};
    public static StackPanel Row(params Control[] children){var panel=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};foreach(var child in children)panel.Children.Add(child);return panel;}
    /// <summary>
    /// A captioned text box; every edit hands the new text to changed.
    /// </summary>
    public static StackPanel Field(string caption,string? value,Action<string> changed){var box=Input(caption,value??"");box.TextChanged+=(_,_)=>changed(box.Text??"");var panel=new StackPanel{Spacing=4};panel.Children.Add(Text(caption,12,Muted));panel.Children.Add(box);return panel;}
    /// <summary>
    /// A captioned choice among fixed values; picking one hands it to changed. A value that is not
    /// among the choices leaves nothing selected.
    /// </summary>
    public static StackPanel Combo(string caption,string? value,string[] choices,Action<string> changed){var box=new ComboBox{ItemsSource=choices,SelectedItem=choices.FirstOrDefault(c=>c==value),MinHeight=38,HorizontalAlignment=HorizontalAlignment.Stretch};box.SelectionChanged+=(_,_)=>{if(box.SelectedItem is string choice)changed(choice);};var panel=new StackPanel{Spacing=4};panel.Children.Add(Text(caption,12,Muted));panel.Children.Add(box);return panel;}
    /// <summary>
    /// An icon drawn like Icon. With autoSizing it takes the size of its container (a Viewbox)
    /// instead of a fixed size.
    /// </summary>
    public static PathIcon IconGlyph(string name,double size=23,bool autoSizing=false){var icon=Icon(name,size);if(autoSizing){icon.Width=double.NaN;icon.Height=double.NaN;}return icon;}
    /// <summary>
    /// A flat icon button that opens the given web address.
    /// </summary>
    public static Button IconButton(string url,double size=23){var b=Flat("",()=>WindowsDesktop.Open(url));b.Content=Icon("settings",size);ToolTip.SetTip(b,url);Avalonia.Automation.AutomationProperties.SetName(b,url);return b;}
    /// <summary>
    /// Makes any control act as a button: a click (press and release on it) runs action.
    /// </summary>
    public static T Clickable<T>(T control,Action action) where T:Control{control.Cursor=new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);control.PointerReleased+=(_,e)=>{if(e.InitialPressMouseButton==Avalonia.Input.MouseButton.Left)action();};return control;}
    public static Image Logo()=>new(){Source=new Avalonia.Media.Imaging.Bitmap(Path.Combine(AppContext.BaseDirectory,"assets","logo.png")),Width=39,Height=39,HorizontalAlignment=HorizontalAlignment.Left};
    public enum MessageButtons{Ok,OkCancel}
    /// <summary>
    /// A modal message over owner. OK gives true; Cancel or closing the window gives false.
    /// </summary>
    public static async Task<bool> MessageAsync(Window owner,string message,string title,MessageButtons buttons=MessageButtons.Ok)
    {
        var dialog=new Window{Title=title,Width=460,Height=220,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Canvas,Foreground=Ink};
        var text=Text(message);text.TextWrapping=TextWrapping.Wrap;
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right};
        if(buttons==MessageButtons.OkCancel)actions.Children.Add(Button(Torterix.Core.Localization.T("Cancel"),()=>dialog.Close(false)));
        actions.Children.Add(Button(Torterix.Core.Localization.T("OK"),()=>dialog.Close(true),true));
        var content=Column(Text(title,18),text,actions);content.Margin=new Thickness(22);dialog.Content=content;
        return await dialog.ShowDialog<bool>(owner);
    }
    /// <summary>
    /// A modal question over the active window (else the main window) with one button per choice
    /// plus a cancel button.
    /// Gives the chosen value, or null for cancel or a closed window.
    /// </summary>
    public static async Task<string?> Choose(string title,string message,string cancel,IEnumerable<(string Label,string Value)> choices)
    {
        var lifetime=Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        var owner=lifetime?.Windows.FirstOrDefault(w=>w.IsActive)??lifetime?.MainWindow;
        var dialog=new Window{Title=title,Width=460,Height=220,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Canvas,Foreground=Ink};
        var text=Text(message);text.TextWrapping=TextWrapping.Wrap;
        var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
        actions.Children.Add(Button(cancel,()=>dialog.Close(null)));
        foreach(var (label,value) in choices)actions.Children.Add(Button(label,()=>dialog.Close(value),actions.Children.Count==1));
        var content=Column(Text(title,18),text,actions);content.Margin=new Thickness(22);dialog.Content=content;
        return await dialog.ShowDialog<string?>(owner!);
    }
    /// <summary>
    /// A null choice is localized as the empty string. Text sizes of 20 and above are drawn
    /// semibold unless a weight is given.
    /// </summary>
    public static readonly FuncDataTemplate<string> LocalizedChoice=new((value,_)=>Text(Torterix.Core.Localization.T(value ?? ""))); public static TextBlock Text(string text,double size=13,IBrush? color=null,FontWeight? weight=null)=>new(){Text=text,FontSize=size,FontWeight=weight??(size>=20?FontWeight.SemiBold:FontWeight.Regular),Foreground=color??Ink};
    public static IBrush Toolbar(string theme)=>new LinearGradientBrush{StartPoint=new RelativePoint(0,0,RelativeUnit.Relative),EndPoint=new RelativePoint(0,1,RelativeUnit.Relative),GradientStops={new(Color.Parse(theme=="dark"?"#263A4A":"#FFFFFF"),0),new(Color.Parse(theme=="dark"?"#1B2E3D":"#E9F2FA"),1)}};
    /// <summary>
    /// A null character as PasswordChar means the text is shown unmasked.
    /// </summary>
    public static TextBox Input(string placeholder,string text="",bool secret=false)=>new(){PlaceholderText=placeholder,Text=text,PasswordChar=secret?'●':'\0',MinHeight=38,HorizontalAlignment=HorizontalAlignment.Stretch};
    public static StackPanel Column(params Control[] children){var panel=new StackPanel{Spacing=12}; foreach(var child in children)panel.Children.Add(child);return panel;}
    public static TabItem ShelfTab(string kind,Control content)
    {
        var tab=new TabItem{Header=Torterix.Core.Localization.T(kind),Content=content};
        // English headers keep the plain string header and default padding.
        if(Torterix.Core.Localization.Language!="en")
        {
            // The horizontal shelf has room for words, but not for three translated words at full UI size.
            tab.Header=new TextBlock{Text=Torterix.Core.Localization.T(kind),FontSize=9,MaxWidth=46,MaxLines=2,TextWrapping=TextWrapping.Wrap,TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center};
            tab.Padding=new Avalonia.Thickness(4,7);
        }
        // The tooltip always carries the full translated word, since the compact header may be
        // trimmed with an ellipsis.
        ToolTip.SetTip(tab,Torterix.Core.Localization.T(kind));return tab;
    }
    /// <summary>
    /// Primary buttons take the coral fill and white text. They also get the "primary" class so
    /// styles can target them.
    /// </summary>
    public static Button Button(string caption,Action action,bool primary=false){var b=new Button{Content=caption,MinHeight=32,Padding=new Avalonia.Thickness(13,6),CornerRadius=new Avalonia.CornerRadius(6),Background=Canvas,BorderBrush=Line,BorderThickness=new Avalonia.Thickness(1),Foreground=Ink,FontSize=12}; if(primary){b.Classes.Add("primary");b.Background=Coral;b.BorderBrush=Coral;b.Foreground=Brushes.White;} b.Click+=(_,_)=>action(); return b;}
    public static PathIcon Icon(string name,double size=23,IBrush? brush=null)
    {
        // Aliases are resolved before lookup. An unknown name falls back to a built-in folder
        // outline for "folder" and to the "mail" path otherwise, so a missing "mail" entry throws.
        name=name switch{"write"=>"edit","delete"=>"trash","contacts"=>"users","stop"=>"close",_=>name}; var geometry=Geometry.Parse(iconPaths.GetValueOrDefault(name,name=="folder"?"M2 5h8l2 3h10v13H2V5Z":iconPaths["mail"]));
        // The outline is widened into a filled shape so PathIcon, which fills geometry, draws it
        // as a stroke of about 1.65 units with rounded ends.
        var pen=new Pen{Brush=brush??Blue,Thickness=1.65,LineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};geometry=geometry.GetWidenedGeometry(pen);
        return new PathIcon{Data=geometry,Width=size,Height=size,Foreground=brush??Blue};
    }
    // Native controls draw host-native outlines that ignore transparent Avalonia borders
    // in the command bar. Flat preserves the original icon/label commands without chrome.
    public static Button Flat(string caption,Action action){var b=Button(caption,action);b.Classes.Add("flat");b.Background=Brushes.Transparent;b.BorderThickness=new Avalonia.Thickness(0);return b;}
    /// <summary>Recolours a subtree with the letter palette. Only the shared Ui brushes are
    /// swapped, so framework brushes on comboboxes, tabs, selected rows and popup chrome
    /// stay as they are.</summary>
    public static void LetterPalette(Control root)
    {
        var letter=(Ink:Brush.Parse("#294D3E"),Muted:Brush.Parse("#748472"),Line:Brush.Parse("#D9E2D5"));
        // The seen set stops a control that is reachable twice, for example as both content and
        // item, from being remapped again.
        var stack=new Stack<Control>();var seen=new HashSet<Control>();stack.Push(root);
        while(stack.TryPop(out var control))
        {
            if(!seen.Add(control))continue;
            if(control is TextBlock text)Remap(text.Foreground,v=>text.Foreground=v,letter);
            if(control is TemplatedControl tc){Remap(tc.Foreground,v=>tc.Foreground=v,letter);Remap(tc.Background,v=>tc.Background=v,letter);Remap(tc.BorderBrush,v=>tc.BorderBrush=v,letter);}
            if(control is Avalonia.Controls.Border b){Remap(b.Background,v=>b.Background=v,letter);Remap(b.BorderBrush,v=>b.BorderBrush=v,letter);}
            // Templated visual children are not walked. Only logical children reachable through
            // Children, Child, Content or Items are visited.
            if(control is Panel panel)foreach(var child in panel.Children)stack.Push(child);
            if(control is Decorator d&&d.Child is not null)stack.Push(d.Child);
            if(control is ContentControl cc&&cc.Content is Control content)stack.Push(content);
            if(control is ItemsControl items)foreach(var child in items.Items.OfType<Control>())stack.Push(child);
        }
    }
    /// <summary>
    /// Canvas maps to plain white whatever the current theme is, so letters stay on a light page in
    /// dark mode.
    /// </summary>
    static IBrush? Map(IBrush? value,(IBrush Ink,IBrush Muted,IBrush Line)p)=>value==Ink?p.Ink:value==Muted?p.Muted:value==Line?p.Line:value==Canvas?Brushes.White:value;
    /// <summary>
    /// The setter is called only when the brush actually changes, so locally unset values are never
    /// overwritten with an explicit value.
    /// </summary>
    static void Remap(IBrush? value,Action<IBrush?> apply,(IBrush Ink,IBrush Muted,IBrush Line)p){var mapped=Map(value,p);if(value!=mapped)apply(mapped);}
    /// <summary>Surface separators are part of the palette, not a control style. Sharing one
    /// constant keeps such lines consistent while still letting controls opt in locally.</summary>
    public static Avalonia.Controls.Border LineBorder(Control child,IBrush? background=null)=>new Avalonia.Controls.Border{Child=child,BorderBrush=Line,BorderThickness=new Thickness(0,0,0,1),Background=background??Canvas};
    /// <summary>
    /// This is read once at type initialization. A missing or malformed icons.json fails the first
    /// use of Ui.
    /// </summary>
    static readonly Dictionary<string,string> iconPaths=Torterix.Core.Json.Read<Dictionary<string,string>>(System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"assets","icons.json")));
    public static async Task<string?> File(Window owner,bool save,string title,string extension)
    {
        var type=new FilePickerFileType(extension){Patterns=new[]{"*."+extension}};
        if(save)
        {
            // The suggested name uses today's local date, for example "TORTERIX-2024-03-09.eml"
            // when the extension is "eml".
            var file=await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions{Title=title,DefaultExtension=extension,SuggestedFileName="TORTERIX-"+DateTime.Now.ToString("yyyy-MM-dd")+"."+extension,FileTypeChoices=new[]{type}});
            // A cancelled dialog returns null.
            return file?.Path.LocalPath;
        }
        var picked=(await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{Title=title,AllowMultiple=false,FileTypeFilter=new[]{type}})).FirstOrDefault();
        return picked?.Path.LocalPath;
    }
}
