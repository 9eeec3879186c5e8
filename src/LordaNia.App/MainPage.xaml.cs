/*
 * MainPage is the app shell. A NavigationView selects one of several feature views, which are
 * built once, and places it in ContentHost. Navigation stays blocked until the license agreement
 * is accepted. The page subscribes to the core event streams for error keys, success keys and the
 * app version. Each callback is moved onto the UI thread before it shows a toast or an update
 * notice, and the toast and the soft-update banner hide themselves on their own timers.
 */
namespace LordaNia.App;

using System;
using LordaNia.App.Common;
using LordaNia.App.Common.Environment;
using LordaNia.App.Common.Ipc;
using LordaNia.App.Features.DomainLookup;
using LordaNia.App.Features.Home;
using LordaNia.App.Features.LicenseAgreement;
using LordaNia.App.Features.Settings;
using LordaNia.App.Features.Statistics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Windows.UI;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Icon glyphs for the shared toast, one per message kind; ShowToast receives one together with
    /// the matching background brush key.
    /// </summary>
    private const string ErrorToastGlyph = "\uEA39";
    private const string SuccessToastGlyph = "\uE946";

    private readonly IAppEnvUseCase _env;
    private readonly IUiCommandSender _commands;
    private readonly EulaStore _eula;
    private readonly HomeView _homeView;
    private readonly StatisticsView _statisticsView;
    private readonly DomainLookupView _domainLookupView;
    private readonly SettingsView _settingsView;
    private readonly LicenseAgreementView _licenseAgreementView;
    private readonly IDisposable _appVersionSubscription;
    private readonly IDisposable _errorSubscription;
    private readonly IDisposable _successSubscription;
    private readonly DispatcherTimer _toastDismissTimer;
    private readonly DispatcherTimer _softUpdateDismissTimer;
    /// <summary>
    /// Gates every navigation path; it starts from the stored agreement and is only set to true in
    /// OnLicenseAgreed.
    /// </summary>
    private bool _hasAgreed;

    public MainPage(
        IAppEnvUseCase env,
        ICoreEventStream events,
        IUiCommandSender commands,
        EulaStore eula,
        HomeViewModel homeViewModel,
        DomainLookupViewModel domainLookupViewModel,
        StatisticsViewModel statisticsViewModel)
    {
        this._env = env;
        this._commands = commands;
        this._eula = eula;
        this._hasAgreed = eula.HasAgreed;
        this.InitializeComponent();

        // Each view is created once here and reused on every selection, not rebuilt per
        // navigation.
        this._homeView = new HomeView(homeViewModel);
        this._statisticsView = new StatisticsView(statisticsViewModel, env, events);
        this._domainLookupView = new DomainLookupView(domainLookupViewModel, env);
        this._settingsView = new SettingsView(env, events);
        this._licenseAgreementView = new LicenseAgreementView(env);
        this._licenseAgreementView.Agreed += this.OnLicenseAgreed;

        this._toastDismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(6),
        };
        this._toastDismissTimer.Tick += this.OnToastDismissTick;

        // The subscription handles are kept in fields; the callbacks can arrive off the UI thread,
        // so each one marshals before touching controls.
        this._errorSubscription = events.ErrorMessageKey.Subscribe(this.OnErrorMessage);
        this._successSubscription = events.SuccessMessageKey.Subscribe(this.OnSuccessMessage);

        this._softUpdateDismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        this._softUpdateDismissTimer.Tick += this.OnSoftUpdateDismissTick;
        AutomationProperties.SetName(this.SoftUpdateDismissButton, Loc.Get("SOFT_UPDATE_DISMISS"));

        // Subscribed after _softUpdateDismissTimer exists, because ApplyAppVersion starts or stops
        // that timer through ShowSoftUpdate and HideSoftUpdate.
        this._appVersionSubscription = events.AppVersion.Subscribe(this.OnAppVersionChanged);
    }

    private void OnErrorMessage(string key)
    {
        this.RunOnUi(() =>
        {
            // Every error key produces a toast, whereas success keys can be skipped below.
            this.ShowToast(UiMessages.ForErrorKey(key), "ToastErrorBrush", ErrorToastGlyph);
        });
    }

    private void OnSuccessMessage(string key)
    {
        this.RunOnUi(() =>
        {
            var text = UiMessages.ForSuccessKey(key);
            // A null text means the success key has no message to show, so no toast appears.
            if (text is null)
            {
                return;
            }

            this.ShowToast(text, "ToastSuccessBrush", SuccessToastGlyph);
        });
    }

    private void RunOnUi(Action action)
    {
        // Runs the action inline when already on the UI thread; otherwise it is queued and runs
        // later, after this method returns.
        if (this.DispatcherQueue.HasThreadAccess)
        {
            action();
        }
        else
        {
            this.DispatcherQueue.TryEnqueue(() => action());
        }
    }

    /// <summary>
    /// One toast element serves both errors and successes, so a new message replaces the text, icon
    /// and background of any toast still visible.
    /// </summary>
    private void ShowToast(string text, string backgroundBrushKey, string glyph)
    {
        this.ErrorToastText.Text = text;
        this.ToastIcon.Glyph = glyph;
        this.ErrorToast.Background = (Brush)Application.Current.Resources[backgroundBrushKey];
        this.ErrorToast.Visibility = Visibility.Visible;

        if (this.Resources["ErrorToastEnter"] is Storyboard enter)
        {
            enter.Begin();
        }

        // Stopping before starting restarts the countdown, so each new toast stays for a full 6
        // seconds, not the remainder of the previous one.
        this._toastDismissTimer.Stop();
        this._toastDismissTimer.Start();
    }

    private void OnToastDismissTick(object? sender, object e)
    {
        // Stopping makes the timer one-shot; otherwise it would keep ticking every 6 seconds after
        // the toast is hidden.
        this._toastDismissTimer.Stop();
        this.ErrorToast.Visibility = Visibility.Collapsed;
    }

    private void OnAppVersionChanged(AppVersionInfo info)
    {
        // Same thread check as RunOnUi, applied to version updates.
        if (this.DispatcherQueue.HasThreadAccess)
        {
            this.ApplyAppVersion(info);
        }
        else
        {
            this.DispatcherQueue.TryEnqueue(() => this.ApplyAppVersion(info));
        }
    }

    private void ApplyAppVersion(AppVersionInfo info)
    {
        var hardUpdate = info.Kind == AppUpdateKind.HardUpdate;
        this.HardUpdateOverlay.Visibility = hardUpdate ? Visibility.Visible : Visibility.Collapsed;

        // A hard update shows the blocking overlay and hides the banner. The banner appears only
        // for a soft update that has a non-blank recommended version; any other case hides it.
        if (!hardUpdate && info.Kind == AppUpdateKind.SoftUpdate && !string.IsNullOrWhiteSpace(info.RecommendedVersion))
        {
            this.ShowSoftUpdate(info.RecommendedVersion!);
        }
        else
        {
            this.HideSoftUpdate();
        }
    }

    private void ShowSoftUpdate(string recommendedVersion)
    {
        this.BuildSoftUpdateMessage(recommendedVersion);
        this.SoftUpdateBanner.Visibility = Visibility.Visible;

        if (this.Resources["SoftUpdateEnter"] is Storyboard enter)
        {
            enter.Begin();
        }

        this._softUpdateDismissTimer.Stop();
        this._softUpdateDismissTimer.Start();
    }

    private void HideSoftUpdate()
    {
        this._softUpdateDismissTimer.Stop();
        this.SoftUpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Splits the message at the first occurrence of the version text so that only the version is
    /// underlined and coloured. For example, with fullText "New v2 ready" and versionText "v2",
    /// index is 4 and afterIndex is 6, giving the runs "New ", an underlined "v2" and " ready".
    /// </summary>
    private void BuildSoftUpdateMessage(string recommendedVersion)
    {
        var versionText = string.Format(Loc.Get("SOFT_UPDATE_VERSION_PREFIX"), recommendedVersion);
        var fullText = string.Format(Loc.Get("SOFT_UPDATE_MESSAGE"), versionText);

        // Cleared first because the banner can be shown again for a newer version.
        this.SoftUpdateText.Inlines.Clear();

        var index = fullText.IndexOf(versionText, StringComparison.Ordinal);
        // If the localized template does not contain the version text, the whole message is shown
        // unstyled.
        if (index < 0)
        {
            this.SoftUpdateText.Inlines.Add(new Run { Text = fullText });
            return;
        }

        // Skips an empty leading run when the version starts the message.
        if (index > 0)
        {
            this.SoftUpdateText.Inlines.Add(new Run { Text = fullText[..index] });
        }

        var versionUnderline = new Underline();
        versionUnderline.Inlines.Add(new Run
        {
            Text = versionText,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["BrandMapleLeafRedBrush"],
        });
        this.SoftUpdateText.Inlines.Add(versionUnderline);

        var afterIndex = index + versionText.Length;
        // Skips an empty trailing run when the version ends the message.
        if (afterIndex < fullText.Length)
        {
            this.SoftUpdateText.Inlines.Add(new Run { Text = fullText[afterIndex..] });
        }
    }

    private void OnSoftUpdateDismissTick(object? sender, object e) => this.HideSoftUpdate();

    private void OnSoftUpdateDismiss(object sender, RoutedEventArgs e) => this.HideSoftUpdate();

    private async void OnSoftUpdateOpenClicked(object sender, RoutedEventArgs e)
    {
        // The banner is hidden before the launch is awaited, so it closes at once whatever the
        // launcher does.
        this.HideSoftUpdate();
        await Launcher.LaunchUriAsync(this._env.WebsiteUrl);
    }

    private async void OnUpdateClicked(object sender, RoutedEventArgs e)
    {
        await Launcher.LaunchUriAsync(this._env.WebsiteUrl);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Disable NavigationView system text scaling
        if (this.Nav.SettingsItem is NavigationViewItem settingsItem)
        {
            settingsItem.IsTextScaleFactorEnabled = false;
        }

        // Before agreement, the license view is placed directly in the content host, because
        // selection changes are ignored until then.
        if (!this._hasAgreed)
        {
            this.ContentHost.Content = this._licenseAgreementView;
        }
        else
        {
            // Setting SelectedItem raises OnNavSelectionChanged, which places the home view.
            this.Nav.SelectedItem = this.HomeNavItem;
        }
    }

    private async void OnLicenseAgreed(object? sender, EventArgs e)
    {
        // The flag must be true before the selection below; otherwise OnNavSelectionChanged would
        // ignore it and the license view would stay.
        this._hasAgreed = true;
        this._eula.SetAgreed();
        this.Nav.SelectedItem = this.HomeNavItem;
        try
        {
            // Agreement is saved locally first. If sending the command fails, the error is only
            // logged and the local agreement and navigation remain in place.
            await this._commands.SetEulaAgreedAsync(true);
        }
        catch (Exception ex)
        {
            CrashLogger.Log("SetEulaAgreed failed", ex);
        }
    }

    public void NavigateTo(string tag)
    {
        // Requests made before agreement are dropped, not deferred.
        if (!this._hasAgreed)
        {
            return;
        }

        // The settings item is the NavigationView's built-in item and is not covered by the tag
        // table below.
        if (tag == "settings")
        {
            this.Nav.SelectedItem = this.Nav.SettingsItem;
            return;
        }

        var item = tag switch
        {
            "home" => this.HomeNavItem,
            "blocks" => this.BlocksNavItem,
            "domain-lookup" => this.DomainLookupNavItem,
            _ => (NavigationViewItem?)null,
        };

        // Unknown tags leave the current selection unchanged.
        if (item is not null)
        {
            this.Nav.SelectedItem = item;
        }
    }

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (!this._hasAgreed)
        {
            return;
        }

        // Settings is checked first because its built-in item carries no tag from the table below.
        if (args.IsSettingsSelected)
        {
            this.ContentHost.Content = this._settingsView;
            return;
        }

        if (args.SelectedItemContainer is not NavigationViewItem item)
        {
            return;
        }

        // An unknown tag maps to null, which empties the content host.
        var view = item.Tag switch
        {
            "home" => (UserControl)this._homeView,
            "blocks" => this._statisticsView,
            "domain-lookup" => this._domainLookupView,
            _ => null,
        };

        this.ContentHost.Content = view;
    }
}
