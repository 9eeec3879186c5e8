/*
 * Startup and lifetime for a WinUI desktop client. The app loads environment settings, keeps a
 * single instance with a named mutex and a named event, builds the service container, and opens
 * the pipe IPC connection. It then creates the main window, tray and notification services.
 * Closing the window hides it to the tray, and the process exits through the session-end handler.
 * Version checks run on each IPC connect and each window activation. Protection is started in the
 * background only once the EULA has been agreed.
 */
using LordaNia.App.Common;
using LordaNia.App.Common.Environment;
using LordaNia.App.Common.Ipc;
using LordaNia.App.Common.Window;
using LordaNia.App.Features.DomainLookup;
using LordaNia.App.Features.Home;
using LordaNia.App.Features.Statistics;
using LordaNia.Common.Ipc.Client;
using Soltenor.Core.Platform.Configuration;
using H.Pipes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;

namespace LordaNia.App;

public partial class App : Application
{
    /// <summary>
    /// Passed to WindowSizing.Apply as the initial size followed by the minimum size.
    /// </summary>
    private const int DefaultWindowWidth = 1280;
    private const int DefaultWindowHeight = 820;
    private const int MinWindowWidth = 1150;
    private const int MinWindowHeight = 720;

    /// <summary>
    /// Kept in a static field so the mutex stays referenced while this first instance runs.
    /// </summary>
    private static Mutex? _mutex;

    private readonly IServiceProvider _services;
    public Window? MainWindow { get; private set; }

    private TrayService? _tray;
    private NotificationService? _notifications;
    private AppVersionCheckTrigger? _versionCheckTrigger;
    private IDisposable? _connectedSubscription;
    /// <summary>
    /// Named auto-reset event that a later launch sets, plus the thread-pool wait registered on it.
    /// </summary>
    private EventWaitHandle? _showWindowSignal;
    private RegisteredWaitHandle? _showWindowRegistration;

    /// <summary>
    /// Both names append EnvConstants.AppName, which is read only after InitializeEnvironmentConfig
    /// has run in OnLaunched.
    /// </summary>
    private static string MutexName =>
        $"LordaNia_SingleInstance_Mutex_{EnvConstants.AppName}";

    private static string ShowWindowEventName =>
        $"LordaNia_ShowWindow_Event_{EnvConstants.AppName}";

    /// <summary>
    /// Static access to the container; it throws if Application.Current is not yet this App.
    /// </summary>
    public static IServiceProvider Services
    {
        get
        {
            if (Current is not App app)
            {
                throw new InvalidOperationException("App.Services accessed before Application is initialized");
            }

            return app._services;
        }
    }

    public App()
    {
        InitializeComponent();
        // Built in the constructor so services exist before OnLaunched resolves any of them.
        _services = BuildServices();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {

        // Must come first, because the mutex and event names depend on EnvConstants.
        InitializeEnvironmentConfig();

        // createdNew is false when another process already holds this name; that launch only
        // signals the running instance and exits without creating a window.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            SignalExistingInstanceToShow();
            Exit();
            return;
        }

        // Crash logging and global handlers are set up before the IPC, page and window work that
        // could throw.
        CrashLogger.Initialize(EnvConstants.BaseLogDirectory);
        RegisterGlobalExceptionHandlers();
        CrashLogger.Breadcrumb("env + exception handlers ready");
        StartIpc();

        var mainPage = _services.GetRequiredService<MainPage>();
        CrashLogger.Breadcrumb("MainPage built");

        MainWindow = new Window { Content = mainPage };
        ConfigureTitleBar(MainWindow);
        WindowSizing.Apply(MainWindow, DefaultWindowWidth, DefaultWindowHeight, MinWindowWidth, MinWindowHeight);
        CrashLogger.Breadcrumb("window created");

        _tray = new TrayService(
            _services.GetRequiredService<IUiCommandSender>(),
            _services.GetRequiredService<ICoreEventStream>(),
            MainWindow,
            mainPage.NavigateTo
        );
        // Tray and notification failures are only logged, so startup continues without them.
        try { _tray.Initialize(); }
        catch (Exception ex) { CrashLogger.Log("TrayService.Initialize failed", ex); }
        CrashLogger.Breadcrumb("tray init done");

        // The notification click callback shows the window and navigates to the "blocks" page.
        _notifications = new NotificationService(
            _services.GetRequiredService<ICoreEventStream>(),
            _services.GetRequiredService<NotificationsEnabledStore>(),
            MainWindow.DispatcherQueue,
            () =>
            {
                _tray?.ShowWindow();
                mainPage.NavigateTo("blocks");
            });
        try { _notifications.Initialize(); }
        catch (Exception ex) { CrashLogger.Log("NotificationService.Initialize failed", ex); }
        CrashLogger.Breadcrumb("notifications init done");
        // OnWindowClosing cancels the close, so the title-bar close button never ends the process.
        MainWindow.AppWindow.Closing += OnWindowClosing;
        SessionEndExit.Attach(MainWindow, OnSessionEndExit);
        StartSecondInstanceListener();

        _versionCheckTrigger = _services.GetRequiredService<AppVersionCheckTrigger>();
        MainWindow.Activated += OnWindowActivated;
        // Only true values of IsConnected pass the filter, so each emitted connect triggers a
        // version check.
        _connectedSubscription = _services
            .GetRequiredService<IClientIpcTransport>()
            .IsConnected
            .Where(connected => connected)
            .Subscribe(_ => _versionCheckTrigger?.Trigger());
        // With --silent the window is created but not activated, leaving only the tray.
        if (!IsSilentLaunch())
        {
            CrashLogger.Breadcrumb("activating window");
            MainWindow.Activate();
            CrashLogger.Breadcrumb("window activated");
        }

        // Fire-and-forget; the method catches its own exceptions.
        _ = StartProtectionOnLaunchAsync();
    }

    /// <summary>
    /// Does nothing until the EULA is agreed; failures become a breadcrumb rather than an error
    /// dialog.
    /// </summary>
    private async Task StartProtectionOnLaunchAsync()
    {
        try
        {
            var eula = _services.GetRequiredService<EulaStore>();
            if (!eula.HasAgreed)
            {
                CrashLogger.Breadcrumb("start-protection-on-launch skipped: EULA not agreed");
                return;
            }
            await _services.GetRequiredService<IUiCommandSender>().StartProxyAsync(true);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("start-protection-on-launch failed: " + ex.Message);
        }
    }

    private void OnWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Cancelling keeps the window alive, so it can be restored from the tray or a second
        // launch.
        args.Cancel = true;
        _tray?.HideToTray();
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any activation state except Deactivated triggers both a version check and a UI resync.
        if (args.WindowActivationState == WindowActivationState.Deactivated) return;
        _versionCheckTrigger?.Trigger();
        _ = ResyncOnOpenAsync();
    }

    private async Task ResyncOnOpenAsync()
    {
        try
        {
            await _services.GetRequiredService<IUiCommandSender>().ResyncUiAsync();
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("resync-on-open failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Errors during cleanup are swallowed so that Environment.Exit(0) always runs and ends the
    /// process immediately.
    /// </summary>
    private void OnSessionEndExit()
    {
        try
        {
            _tray?.Dispose();
            _showWindowRegistration?.Unregister(null);
            _showWindowSignal?.Dispose();
        }
        catch { }

        Environment.Exit(0);
    }

    /// <summary>
    /// If the running instance never created its event, TryOpenExisting fails and this launch
    /// simply exits.
    /// </summary>
    private static void SignalExistingInstanceToShow()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var existing))
            {
                using (existing)
                {
                    existing.Set();
                }
            }
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    private void StartSecondInstanceListener()
    {
        try
        {
            // With AutoReset, each Set releases the wait once; a timeout of -1 and executeOnlyOnce
            // false keep the wait re-arming indefinitely.
            _showWindowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
            _showWindowRegistration = ThreadPool.RegisterWaitForSingleObject(
                waitObject: _showWindowSignal,
                callBack: (_, _) => BringWindowToForeground(),
                state: null,
                millisecondsTimeOutInterval: -1,
                executeOnlyOnce: false);
        }
        catch (Exception ex)
        {
            // If this fails, later launches still exit but can no longer bring this window
            // forward.
            CrashLogger.Log("StartSecondInstanceListener failed", ex);
        }
    }

    /// <summary>
    /// The callback arrives on a thread-pool thread, so window work is queued onto the UI
    /// dispatcher.
    /// </summary>
    private void BringWindowToForeground()
    {
        var window = MainWindow;
        if (window == null) return;

        window.DispatcherQueue.TryEnqueue(() =>
        {
            var appWindow = window.AppWindow;
            if (appWindow == null) return;
            // A minimized window is restored first, because Show alone would leave it minimized.
            if (appWindow.Presenter is OverlappedPresenter presenter
                && presenter.State == OverlappedPresenterState.Minimized)
            {
                presenter.Restore();
            }
            appWindow.Show();
            window.Activate();
        });
    }

    private static bool IsSilentLaunch()
    {
        // Every argument is checked case-insensitively, including the executable path, so
        // "--SILENT" also matches.
        foreach (var arg in System.Environment.GetCommandLineArgs())
        {
            if (string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Marking XAML exceptions handled keeps the app running; the AppDomain handler can only
        // log before the process ends.
        UnhandledException += (_, e) =>
        {
            CrashLogger.Log("App.UnhandledException: " + e.Message, e.Exception);
            e.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            CrashLogger.Log("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLogger.Log("UnobservedTaskException", e.Exception);
            // SetObserved stops an unobserved task fault from being escalated.
            e.SetObserved();
        };
    }

    private static void ConfigureTitleBar(Window window)
    {
        // The same localized title is set on the XAML window and the AppWindow; the icon is set
        // only if the file exists beside the executable.
        window.Title = Loc.Get("APP_TITLE");

        var appWindow = window.AppWindow;
        if (appWindow == null) return;

        appWindow.Title = Loc.Get("APP_TITLE");
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Icons", "AppIcon.ico");
        if (File.Exists(iconPath))
        {
            appWindow.SetIcon(iconPath);
        }
    }

    private void StartIpc()
    {
        // The event stream singleton is constructed before the connection starts. ConnectAsync is
        // not awaited, so launch continues while the pipe connects.
        _services.GetRequiredService<ICoreEventStream>();
        _services.GetRequiredService<IClientIpcTransport>().ConnectAsync();
    }

    /// <summary>
    /// Transport, event stream, sender and stores are singletons that share one pipe client. The
    /// view models and MainPage are transient, so each resolve builds a new instance.
    /// </summary>
    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IAppEnvUseCase, AppEnvUseCase>();
        services.AddSingleton<PipeClient<string>>(_ =>
            new PipeClient<string>(EnvConstants.PipeName, "."));
        services.AddSingleton<IClientIpcTransport>(sp => new ClientIpcTransport(
            sp.GetRequiredService<PipeClient<string>>(),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<ClientIpcTransport>()));
        services.AddSingleton<ICoreEventStream, CoreEventStream>();
        services.AddSingleton<IUiCommandSender, UiCommandSender>();
        services.AddSingleton<AppVersionCheckTrigger>(sp =>
            new AppVersionCheckTrigger(sp.GetRequiredService<IUiCommandSender>()));
        // Both stores are rooted in the same per-user LocalApplicationData folder named after the
        // app.
        services.AddSingleton(_ =>
            new EulaStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EnvConstants.AppName)));
        services.AddSingleton(_ =>
            new NotificationsEnabledStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EnvConstants.AppName)));
        services.AddTransient<HomeViewModel>();
        services.AddTransient<DomainLookupViewModel>();
        services.AddTransient<StatisticsViewModel>();
        services.AddTransient<MainPage>();
        return services.BuildServiceProvider();
    }

    private static void InitializeEnvironmentConfig()
    {
        // For a resolved name such as "Dev", appsettings.Dev.json is required and overrides values
        // from the optional appsettings.json. If the file is missing, Build throws before the
        // mutex is taken.
        var env = BuildEnvironment.ResolveName(typeof(App).Assembly);
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile($"appsettings.{env}.json", optional: false, reloadOnChange: false)
            .Build();
        var settings = new EnvSettings();
        // Only the EnvSettings section is bound, and the result is stored statically through
        // EnvConstants.Initialize.
        configuration.GetSection("EnvSettings").Bind(settings);
        EnvConstants.Initialize(settings);
    }
}
