using System;
using System.Reflection;
using LordaNia.App.Common;
using LordaNia.App.Common.Environment;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LordaNia.App.Features.Settings;

/// <summary>Read-only dialog showing the app name, version, copyright and device id.</summary>
public sealed partial class VersionDialog : ContentDialog
{
    public VersionDialog(IAppEnvUseCase env)
    {
        InitializeComponent();

        VersionText.Text = FormatMarketingVersion();
        CopyrightText.Text = Loc.Get("VERSION_COPYRIGHT");
        // A null or empty device id shows the unknown text rather than a blank.
        DeviceIdText.Text = string.IsNullOrEmpty(env.DeviceId) ? Loc.Get("VERSION_UNKNOWN") : env.DeviceId!;
    }

    private static string FormatMarketingVersion()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? Loc.Get("VERSION_UNKNOWN") : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
        => Hide();
}
