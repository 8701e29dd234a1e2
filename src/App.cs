/*
 * Sets up the Avalonia application with the simple theme in its dark variant, loads Look, then
 * opens one fixed-size LauncherWindow that joins an Updater to a LauncherView. The window
 * refreshes the view whenever the updater changes, closes once the view reports it has played, and
 * starts a background check on first opening unless told not to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Simple;

namespace LorraNix;

internal sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new SimpleTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Look.Load();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.MainWindow = new LauncherWindow(new Updater());
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>The window for a launcher: the critical path, without the website's header or footer.</summary>
internal sealed class LauncherWindow : Window
{
    public LauncherWindow(Updater updater, bool check = true)
    {
        Title = "CYNOREL";
        Width = 980; Height = 600;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Look.Brush(Look.Background);
        try
        {
            using var icon = Avalonia.Platform.AssetLoader.Open(new Uri("avares://LorraNix/Assets/AppIcon.ico"));
            Icon = new WindowIcon(icon);
        }
        catch (Exception) { }

        var view = new LauncherView(updater);
        Content = view;
        view.Played += Close;
        // Changed can be raised from the background check's thread, so Refresh is posted to the UI
        // thread.
        updater.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(view.Refresh);
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) view.Play(); };

        // Snapshot passes false so a pretended updater state is painted without a real check
        // overwriting it.
        if (check) Opened += (_, _) => Task.Run(updater.Check);
    }
}
