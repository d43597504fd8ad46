/*
 * The real main window, created from the composed container in Avalonia's headless platform,
 * against a faked release server and an empty install.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Launcher.Desktop;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(Launcher.Tests.HeadlessApp))]

namespace Launcher.Tests;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure(() => new App(new ServiceCollection().BuildServiceProvider()))
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void Opening_shows_the_players_online_and_the_update_button()
    {
        using ServiceProvider services = TestSupport.Compose(TestSupport.TempDirectory(), request =>
            request.RequestUri!.AbsoluteUri == TestSupport.ManifestUrl
                ? TestSupport.Json(TestSupport.ManifestJson(players: 42))
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        MainWindow window = ActivatorUtilities.CreateInstance<MainWindow>(services);

        window.Show();
        Button button = window.GetVisualDescendants().OfType<Button>().Single();
        for (int attempt = 0; attempt < 200 && button.Content is null; attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }

        Assert.Equal("Aktualizuj", button.Content);
        Assert.True(button.IsEnabled);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Graczy online: 42");
    }
}
