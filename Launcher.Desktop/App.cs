/*
 * The Avalonia application: the Fluent theme in its dark variant, and the main window created
 * from the container when the desktop lifetime starts.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.Desktop;

public sealed class App : Avalonia.Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        _services = services;
    }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = ActivatorUtilities.CreateInstance<MainWindow>(_services);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
