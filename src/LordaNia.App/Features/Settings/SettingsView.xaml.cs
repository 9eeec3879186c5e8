/*
 * Backs a settings page that sets its padding from the current width, opens a version dialog,
 * launches links and a mailto address taken from the environment, and exports a diagnostics zip.
 * The export first asks where to save. It then fills a uniquely named temp folder with an info
 * file, a network-request report and copies of the .log files, zips that folder into a file beside
 * it, copies the zip to the chosen path, and removes the temp zip and folder. A failure anywhere
 * in the export body is reported through the event stream instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using LordaNia.App.Common;
using LordaNia.App.Common.Environment;
using LordaNia.App.Common.Ipc;
using LordaNia.App.Common.Layout;
using LordaNia.Common.Ipc.Models;
using Soltenor.Core.Platform.Configuration;
using Soltenor.Core.Storage.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace LordaNia.App.Features.Settings;

/// <summary>
/// Settings landing page with About actions and log export.
/// </summary>
public sealed partial class SettingsView : UserControl
{
    private readonly IAppEnvUseCase _env;
    private readonly ICoreEventStream _events;

    public SettingsView(IAppEnvUseCase env, ICoreEventStream events)
    {
        _env = env;
        _events = events;
        InitializeComponent();

        // Responsive: the content padding follows the current width.
        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
        Loaded += (_, _) => ApplyLayout(ActualWidth);
        // Padding is set once with width 0 so the page has a value before Loaded or SizeChanged
        // fire; Loaded then applies the real ActualWidth.
        ApplyLayout(0);
    }

    private void ApplyLayout(double width) => RootGrid.Padding = LayoutBreakpoints.ContentPadding(width);

    private async void OnVersionClicked(object sender, EventArgs e)
    {
        var dialog = new VersionDialog(_env) { XamlRoot = XamlRoot };
        await dialog.ShowAsync();
    }

    private async void OnFaqClicked(object sender, EventArgs e)
        => await Launcher.LaunchUriAsync(_env.FaqUrl);

    private async void OnWebsiteClicked(object sender, EventArgs e)
        => await Launcher.LaunchUriAsync(_env.WebsiteUrl);

    private async void OnPrivacyClicked(object sender, EventArgs e)
        => await Launcher.LaunchUriAsync(_env.PrivacyPolicyUrl);

    private async void OnTermsClicked(object sender, EventArgs e)
        => await Launcher.LaunchUriAsync(_env.TermsOfServiceUrl);

    /// <summary>
    /// The bare contact address becomes a mailto URI so the system's mail handler opens it.
    /// </summary>
    private async void OnContactClicked(object sender, EventArgs e)
        => await Launcher.LaunchUriAsync(new Uri("mailto:" + _env.ContactEmail));

    /// <summary>
    /// Asks the user where to save, then writes a zip with the app logs, the
    /// network-request report and a system info file.
    /// </summary>
    private async void OnGenerateLogClicked(object sender, EventArgs e)
    {
        // The picker needs the main window's handle, so without an App that has a MainWindow the
        // export does nothing.
        if (Application.Current is not App { MainWindow: not null } app)
        {
            return;
        }

        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.Desktop,
            SuggestedFileName = "LordaNia-diagnostics"
        };
        picker.FileTypeChoices.Add(Loc.Get("SETTINGS_DIAGNOSTICS_FILE_TYPE"), new List<string> { ".zip" });
        // A desktop WinUI picker has to be bound to a window handle before it is shown, or
        // PickSaveFileAsync fails.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(app.MainWindow));

        var saveFile = await picker.PickSaveFileAsync();
        // Null means the user cancelled the picker, so nothing is written.
        if (saveFile is null)
        {
            return;
        }
        try
        {
            // The GUID in N format (32 hex digits, no dashes) gives each export its own folder.
            var diagnosticsDirectory = Path.Combine(Path.GetTempPath(), $"lordania-diag-{Guid.NewGuid():N}");
            Directory.CreateDirectory(diagnosticsDirectory);
            try
            {
                File.WriteAllText(Path.Combine(diagnosticsDirectory, "info.txt"), BuildDiagnosticsInfo());
                File.WriteAllText(Path.Combine(diagnosticsDirectory, "network-requests.txt"),
                    NetworkLogExporter.BuildNetworkLogReport(
                        EnvConstants.AppName,
                        EnvConstants.ServiceOptionsDbFileName));
                CopyLogs(diagnosticsDirectory);

                // The zip is placed next to the folder rather than inside it, so the archive does
                // not try to include itself. An existing file is deleted first because
                // CreateFromDirectory throws when its target already exists.
                var zipPath = diagnosticsDirectory + ".zip";
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                ZipFile.CreateFromDirectory(diagnosticsDirectory, zipPath);
                File.Copy(zipPath, saveFile.Path, overwrite: true);
                File.Delete(zipPath);
            }
            finally
            {
                // This runs even when writing or zipping throws, so the temp folder is removed
                // before the outer catch raises the error.
                TryDeleteDirectory(diagnosticsDirectory);
            }
        }
        catch (Exception)
        {
            // Diagnostics export failed; not fatal, but the user is told.
            _events.RaiseError(MessageKeys.ErrorDiagnosticsExport);
        }
    }

    private static string BuildDiagnosticsInfo()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // Each field becomes one line. The Generated stamp uses round-trip format o, which is
        // local time with its UTC offset.
        return string.Join(Environment.NewLine,
        [
            $"App: {EnvConstants.AppName}",
            $"Version: {version}",
            $"OS: {Environment.OSVersion}",
            $"Machine: {Environment.MachineName}",
            $"Generated: {DateTime.Now:o}"
        ]);
    }

    /// <summary>Copies every log file from the base log directory (and subfolders).</summary>
    private static void CopyLogs(string destination)
    {
        var source = EnvConstants.BaseLogDirectory;
        if (!Directory.Exists(source))
        {
            return;
        }
        foreach (var file in Directory.EnumerateFiles(source, "*.log", SearchOption.AllDirectories))
        {
            try
            {
                // The subfolder layout is kept: base/sub/a.log is copied to destination/sub/a.log.
                var target = Path.Combine(destination, Path.GetRelativePath(source, file));
                // Target always sits under destination, so its directory name is never null.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
            catch (Exception)
            {
                // Skip logs that are in use or unreadable.
            }
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception)
        {
            // Temp cleanup is best-effort.
        }
    }
}
