/*
 * Avalonia application that builds the visual setup and then creates the main window for the
 * profile resolved from the process arguments. Initialize applies a light Fluent theme, DataGrid
 * styles, a default window font and the brand styles. OnFrameworkInitializationCompleted installs
 * the macOS hooks only after the main window exists.
 */
using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed class NativeApp : Application
{
    public override void Initialize()
    {
        MacReferenceFonts.RegisterNative();
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://TORTERIX.Native/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
        });
        // Sets the default font and 13-point size for every Window; BrandTheme.axaml is added
        // after this, so its styles can override it.
        Styles.Add(new Style(s => s.OfType<Window>()) { Setters = { new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty, new Avalonia.Media.FontFamily("Segoe UI")), new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, 13d) } });
        Styles.Add(new StyleInclude(new Uri("avares://TORTERIX.Native/"))
        {
            Source = new Uri("avares://TORTERIX.Native/BrandTheme.axaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The handler only logs and leaves the exception unhandled.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            DiagnosticLog.Event("ui.unhandled", exception: e.Exception);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing the main window alone does not end the process; shutdown has to be requested
            // explicitly.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            lifetime.MainWindow = new MainWindow(Profile.Resolve(Program.Args));
        }
        // The hooks are macOS system events and activation; other systems have none of them.
        if (OperatingSystem.IsMacOS() && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classicLifetime &&
            classicLifetime.MainWindow is MainWindow main)
        {
            // This runs after MainWindow is assigned, because the hooks subscribe to that window's
            // events.
            MacApplicationHooks.Install(this, main);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
