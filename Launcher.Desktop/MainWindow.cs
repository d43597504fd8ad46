/*
 * The launcher window, built in code on the cyber-grid background: banner, players online, a
 * status line, a progress bar and one action button. On opening it reads the launcher snapshot;
 * the button then updates the game ('Aktualizuj') or starts it ('Graj'). A successful update closes
 * the launcher so that the updater can replace the files and start it again. Failures show the
 * workflow's Polish message.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FluentResults;
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;
using Launcher.UI.Controls;
using Microsoft.Extensions.Logging;

namespace Launcher.Desktop;

/// <summary>
/// The window is built in code with no markup. Snapshot data from the workflow fills the controls,
/// and the single button picks its job from _requiresUpdate.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Divisor that turns byte counts into mebibytes for the status text; for example, 5,242,880
    /// bytes shows as 5.0.
    /// </summary>
    private const double BytesPerMegabyte = 1024d * 1024d;

    private readonly ILauncherWorkflow _workflow;
    private readonly IBannerImageClient _bannerImageClient;
    private readonly ILogger<MainWindow> _logger;
    private readonly Image _banner = new() { Height = 200, Stretch = Stretch.Uniform };
    private readonly TextBlock _playersOnline = new() { FontSize = 16 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 100, Height = 8 };
    /// <summary>
    /// Starts disabled and is enabled only after a snapshot loads, so a failed snapshot leaves
    /// nothing to click.
    /// </summary>
    private readonly Button _action = new() { IsEnabled = false, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Taken from the last snapshot; it decides whether a click runs UpdateAsync or PlayAsync.
    /// </summary>
    private bool _requiresUpdate;

    public MainWindow(ILauncherWorkflow workflow, IBannerImageClient bannerImageClient, ILogger<MainWindow> logger)
    {
        _workflow = workflow;
        _bannerImageClient = bannerImageClient;
        _logger = logger;

        Title = "Launcher";
        Width = 800;
        Height = 480;
        // The flag is read when the button is clicked, not when the handler is attached.
        _action.Click += async (_, _) => await (_requiresUpdate ? UpdateAsync() : PlayAsync());
        Opened += async (_, _) => await LoadSnapshotAsync();

        // The background is the Grid's first child, so the StackPanel in the same cell draws over
        // it.
        Content = new Grid
        {
            Children =
            {
                new CyberGridBackground(),
                new StackPanel
                {
                    Margin = new Avalonia.Thickness(24),
                    Spacing = 12,
                    Children = { _banner, _playersOnline, _status, _progress, _action },
                },
            },
        };
    }

    private async Task LoadSnapshotAsync()
    {
        _status.Text = "Wczytywanie stanu launchera...";
        Result<LauncherSnapshot> result = await _workflow.GetSnapshotAsync(CancellationToken.None);
        if (result.IsFailed)
        {
            _status.Text = Message(result);
            return;
        }

        LauncherSnapshot snapshot = result.Value;
        _requiresUpdate = snapshot.RequiresUpdate;
        _playersOnline.Text = $"Graczy online: {snapshot.Manifest.PlayersOnline}";
        _status.Text = _requiresUpdate ? "Dostępna jest aktualizacja gry." : "Gra jest gotowa do uruchomienia.";
        _action.Content = _requiresUpdate ? "Aktualizuj" : "Graj";
        _action.IsEnabled = true;

        // The banner loads last, so a slow or failing banner request never delays the status and
        // button set above.
        await LoadBannerAsync(snapshot.Manifest.BannerUri);
    }

    /// <summary>
    /// A banner that cannot be loaded or decoded leaves its place empty.
    /// </summary>
    private async Task LoadBannerAsync(Uri bannerUri)
    {
        try
        {
            await using Stream stream = await _bannerImageClient.OpenReadAsync(bannerUri, CancellationToken.None);
            using MemoryStream image = new();
            // The whole response is copied into memory asynchronously, then rewound to position 0
            // so the Bitmap decodes from the start without reading the network.
            await stream.CopyToAsync(image);
            image.Position = 0;
            _banner.Source = new Bitmap(image);
        }
        catch (Exception exception)
        {
            // The failure is only logged; the status line and button stay as they are.
            _logger.LogWarning(exception, "Banner image could not be loaded.");
        }
    }

    private async Task UpdateAsync()
    {
        // The button stays disabled for the whole update so a second click cannot start another
        // one; it is enabled again only on failure.
        _action.IsEnabled = false;
        // The Progress<T> is created here on the UI thread, so ShowProgress runs through its
        // captured context, where the controls may be touched.
        Result result = await _workflow.UpdateGameAsync(new Progress<UpdateProgress>(ShowProgress), CancellationToken.None);
        if (result.IsSuccess)
        {
            // The updater waits for this process to exit before it replaces the files.
            Close();
            return;
        }

        _status.Text = Message(result);
        _action.IsEnabled = true;
    }

    private async Task PlayAsync()
    {
        Result result = await _workflow.LaunchGameAsync(CancellationToken.None);
        // The button stays enabled, so the game can be started again after a launch.
        _status.Text = result.IsSuccess ? "Gra została uruchomiona." : Message(result);
    }

    private void ShowProgress(UpdateProgress progress)
    {
        // Any stage other than the three named ones shows the completion label.
        string text = progress.Stage switch
        {
            UpdateStage.Downloading => "Pobieranie",
            UpdateStage.Extracting => "Rozpakowywanie",
            UpdateStage.Installing => "Instalowanie",
            _ => "Zakończono",
        };
        // Byte counts appear only while downloading or extracting. For example, 5,242,880 of
        // 10,485,760 bytes at 50% and 1,048,576 B/s reads "Pobieranie: 5.0 / 10.0 MB (50%), 1.0
        // MB/s", using the current culture's decimal separator.
        if (progress.Stage is UpdateStage.Downloading or UpdateStage.Extracting)
        {
            text += $": {progress.BytesReceived / BytesPerMegabyte:0.0}";
            // Without a known total only the received size is shown, as in "5.0 MB".
            text += progress.TotalBytes is { } total ? $" / {total / BytesPerMegabyte:0.0} MB" : " MB";
        }

        text += progress.Percent is { } percent ? $" ({percent:0}%)" : string.Empty;
        text += progress.BytesPerSecond is { } speed ? $", {speed / BytesPerMegabyte:0.0} MB/s" : string.Empty;

        _status.Text = text;
        // An unknown percent switches the bar to indeterminate and sets its value to 0.
        _progress.IsIndeterminate = progress.Percent is null;
        _progress.Value = progress.Percent ?? 0;
    }

    /// <summary>
    /// Only the first error's message is shown.
    /// </summary>
    private static string Message(IResultBase result) => result.Errors[0].Message;
}
