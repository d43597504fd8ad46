/*
 * Starts the launcher: builds the host with the launcher's own folder as content root (so that
 * appsettings.json beside the executable and Launcher__* environment variables configure it, and
 * logs go to the console), joins the application and infrastructure layers, then runs Avalonia's
 * classic desktop lifetime.
 */
using Avalonia;
using Launcher.Application.Composition;
using Launcher.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Launcher.Desktop;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.AddApplication();
        builder.Services.AddInfrastructure(builder.Configuration);

        using IHost host = builder.Build();
        return AppBuilder.Configure(() => new App(host.Services))
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }
}
