/*
 * Builds the notification-area icon and its menu in Initialize, and keeps the protection toggle's
 * label in step with the app-state stream. Every menu and mouse action that touches the window,
 * the commands or the process reaches them through OnUi on the window's dispatcher. The toggle
 * reads the last state seen to decide between stopping and starting the proxy. It reports a
 * failure as an error key on the event stream rather than throwing. Initialize must run before the
 * icon exists, and Dispose removes both the state subscription and the icon.
 */
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using LordaNia.App.Common.Ipc;
using LordaNia.Common.Ipc.Models;
using Microsoft.UI.Windowing;

namespace LordaNia.App.Common.Window;

/// <summary>
/// The tray icon: a click opens the window; its menu opens the window, turns protection on or
/// off as the current state says, goes to a page, or exits the app. Closing the window only
/// hides it here.
/// </summary>
public sealed class TrayService : IDisposable
{
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x10;

    private readonly IUiCommandSender _commands;
    private readonly ICoreEventStream _events;
    private readonly Microsoft.UI.Xaml.Window _window;
    private readonly Action<string> _navigateTo;

    private TrayIconWithContextMenu? _trayIcon;
    private PopupMenuItem? _toggleItem;
    private IDisposable? _stateSubscription;
    /// <summary>
    /// Starts as Unknown, which IsActive treats as inactive, so until a state arrives the toggle
    /// offers to turn protection on.
    /// </summary>
    private AppState _state = new AppState.Unknown();

    public TrayService(IUiCommandSender commands, ICoreEventStream events, Microsoft.UI.Xaml.Window window, Action<string> navigateTo)
    {
        _commands = commands;
        _events = events;
        _window = window;
        _navigateTo = navigateTo;
    }

    public void Initialize()
    {
        // Created before the menu so that the state subscription below can relabel this same item.
        _toggleItem = new PopupMenuItem(Loc.Get("TRAY_TURN_PROTECTION_ON"), (_, _) => OnUi(ToggleProtection));

        _trayIcon = new TrayIconWithContextMenu
        {
            Icon = LoadAppIcon(),
            ToolTip = Loc.Get("APP_TITLE"),
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem(Loc.Get("TRAY_OPEN"), (_, _) => ShowWindow()),
                    _toggleItem,
                    new PopupMenuSeparator(),
                    new PopupMenuItem(Loc.Get("TRAY_HOME"), (_, _) => NavigateAndShow("home")),
                    new PopupMenuItem(Loc.Get("TRAY_BLOCKS"), (_, _) => NavigateAndShow("blocks")),
                    new PopupMenuItem(Loc.Get("TRAY_DOMAIN_LOOKUP"), (_, _) => NavigateAndShow("domain-lookup")),
                    new PopupMenuItem(Loc.Get("TRAY_SETTINGS"), (_, _) => NavigateAndShow("settings")),
                    new PopupMenuSeparator(),
                    new PopupMenuItem(Loc.Get("TRAY_EXIT"), (_, _) => OnUi(Exit)),
                },
            },
        };
        // A left click, counted on release, or a double click opens the window; other mouse events
        // are ignored here.
        _trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            if (args.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick)
            {
                ShowWindow();
            }
        };
        _trayIcon.Create();

        // Each state is stored for ToggleProtection and relabels the toggle. ProtectedByApp or
        // Connecting shows the off text; any other state shows the on text.
        _stateSubscription = _events.AppState.Subscribe(state =>
        {
            _state = state;
            _toggleItem.Text = IsActive(state) ? Loc.Get("TRAY_TURN_PROTECTION_OFF") : Loc.Get("TRAY_TURN_PROTECTION_ON");
        });
    }

    public void ShowWindow() => OnUi(() =>
    {
        // Restoring first brings a minimized window back to its normal size before it is shown and
        // activated.
        if (_window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
        {
            presenter.Restore();
        }
        _window.AppWindow.Show();
        _window.Activate();
    });

    public void HideToTray() => OnUi(() => _window.AppWindow.Hide());

    public void Dispose()
    {
        _stateSubscription?.Dispose();
        _trayIcon?.Dispose();
        _trayIcon = null;
    }

    private void NavigateAndShow(string tag)
    {
        OnUi(() => _navigateTo(tag));
        // ShowWindow enqueues its work after the navigation, so the page changes before the window
        // appears.
        ShowWindow();
    }

    private async void ToggleProtection()
    {
        try
        {
            // Connecting counts as active, so a click while a connection is still starting stops
            // the proxy.
            if (IsActive(_state))
                await _commands.StopProxyAsync();
            else
                await _commands.StartProxyAsync();
        }
        catch (Exception)
        {
            // The error key follows the state at the moment of failure: a stop error if the state
            // is still active, a start error otherwise.
            _events.RaiseError(IsActive(_state) ? MessageKeys.ErrorProxyStop : MessageKeys.ErrorProxyStart);
        }
    }

    // Closing the window only hides it, so exiting ends the process, as the session-end exit does.
    private void Exit()
    {
        Dispose();
        System.Environment.Exit(0);
    }

    // Menu callbacks arrive on the tray's message thread.
    private void OnUi(Action action) => _window.DispatcherQueue.TryEnqueue(() => action());

    private static bool IsActive(AppState state) => state is AppState.ProtectedByApp or AppState.Connecting;

    private static IntPtr LoadAppIcon()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "Icons", "AppIcon.ico");
        // Zero width and height load the icon at the size stored in the file.
        return LoadImage(IntPtr.Zero, path, IMAGE_ICON, 0, 0, LR_LOADFROMFILE);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint load);
}
