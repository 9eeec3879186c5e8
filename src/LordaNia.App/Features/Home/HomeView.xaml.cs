/*
 * Drives a home screen that shows connection state and lets the user pick a protection level. On
 * Loaded it subscribes to two observables on the view model and posts each value to the UI thread
 * through the captured dispatcher queue. From there it either sets element properties at once or
 * builds storyboards to animate them. The connection flag, last status, current level, picker flag
 * and running pulse storyboard are fields that every handler reads and writes, and one brush is
 * shared by three backgrounds so a single color change repaints them all. The constructor draws a
 * disconnected, collapsed, Family-level start before any value arrives, Unloaded drops the
 * subscriptions and stops the pulse, and taps are passed to the view model's async methods without
 * being awaited.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LordaNia.App.Common;
using LordaNia.App.Common.Layout;
using LordaNia.Common.Ipc.Models;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;

namespace LordaNia.App.Features.Home;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Length of the surface color and on/off opacity crossfade that runs when the connection flips
    /// between connected and not connected.
    /// </summary>
    private const double AnimationDurationMs = 320;
    /// <summary>
    /// The visible map layer is shown at this opacity, not full opacity, and the hidden one at 0,
    /// in both the instant and the animated paths.
    /// </summary>
    private const double MapOpacity = 0.9;
    /// <summary>
    /// Shared by the picker's height and opacity animation and the chevron rotation, so all three
    /// finish together.
    /// </summary>
    private const double PickerAnimationMs = 220;

    private readonly HomeViewModel _viewModel;
    private readonly DispatcherQueue _dispatcher;
    private readonly CompositeDisposable _subscriptions = new();

    /// <summary>
    /// One brush instance is set as the background of three elements, so setting or animating its
    /// Color updates all of them at once.
    /// </summary>
    private readonly SolidColorBrush _rootBrush;
    private readonly Color _disconnectedSurfaceColor;
    private readonly Color _connectedSurfaceColor;
    /// <summary>
    /// True only for the Connected status. Connecting and Disconnecting leave it as it was, so the
    /// on/off visuals keep showing the last stable state.
    /// </summary>
    private bool _isConnected;
    /// <summary>
    /// Stays false until the first status that is not Connecting or Disconnecting; that first
    /// status is drawn without animation.
    /// </summary>
    private bool _hasInitialized;
    private bool _isPickerExpanded;
    /// <summary>
    /// Starts as Family to match what the constructor draws. OnProtectionLevelChanged skips values
    /// equal to this, so a first published Family causes no redraw.
    /// </summary>
    private ProtectionLevel _level = ProtectionLevel.Family;
    /// <summary>
    /// Holds the enum's default value until the first status arrives.
    /// </summary>
    private HomeConnectionStatus _status;
    /// <summary>
    /// Non-null exactly while the pulse runs. Start uses it to avoid stacking a second pulse, and
    /// Stop uses it so a repeated call does nothing.
    /// </summary>
    private Storyboard? _breathingStoryboard;

    public HomeView(HomeViewModel viewModel)
    {
        _viewModel = viewModel;
        // Captured on the thread that builds the view. Both subscription callbacks post their UI
        // work to this queue.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        InitializeComponent();

        // Brush lookups throw InvalidOperationException when the key is missing or is not a
        // SolidColorBrush, so construction fails if either theme resource is absent.
        _disconnectedSurfaceColor = BrushColor("DisconnectedSurfaceBrush");
        _connectedSurfaceColor = BrushColor("ConnectedSurfaceBrush");
        _rootBrush = new SolidColorBrush(_disconnectedSurfaceColor);
        RootScroll.Background = _rootBrush;
        RootGrid.Background = _rootBrush;
        LogoHeaderControl.Background = _rootBrush;
        // Each resize recomputes the padding and the minimum height.
        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width, e.NewSize.Height);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Gives a starting padding from a zero width until the real size is known. Loaded and
        // SizeChanged replace it.
        ApplyLayout(0, 0);
        ApplyConnectionStateInstant();
        ApplyPickerState(animate: false);
        ApplyLevelState();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Layout is reapplied here because subscriptions and real sizes only exist once the view
        // is in the tree.
        ApplyLayout(ActualWidth, ActualHeight);
        // Subscriptions are added on each Loaded and cleared on Unloaded, so a view that is loaded
        // again subscribes again without doubling handlers.
        _subscriptions.Add(_viewModel.ConnectionStatus.Subscribe(OnConnectionStatusChanged));
        _subscriptions.Add(_viewModel.ProtectionLevel.Subscribe(OnProtectionLevelChanged));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Clear disposes the subscriptions but leaves the CompositeDisposable usable. Dispose
        // would make later Adds dispose at once, which would break the next Loaded.
        _subscriptions.Clear();
        // Leaves no pulse running after unload. The next Connecting or Disconnecting status starts
        // a fresh one.
        StopBreathingPulse();
    }

    private void OnConnectionStatusChanged(HomeConnectionStatus status)
    {
        // The bool result of TryEnqueue is discarded. If the queue refuses the work, that status
        // is dropped and the fields keep their old values.
        _ = _dispatcher.TryEnqueue(() =>
        {
            _status = status;
            switch (status)
            {
                // Transitional states change only the texts and the pulse. The surface, maps,
                // discs and icons stay on their last stable side.
                case HomeConnectionStatus.Connecting:
                case HomeConnectionStatus.Disconnecting:
                    ApplyStatusText();
                    StartBreathingPulse();
                    break;
                default:
                    // Any stable status ends the pulse before the connected visuals are updated.
                    StopBreathingPulse();
                    var wasConnected = _isConnected;
                    _isConnected = status == HomeConnectionStatus.Connected;
                    if (!_hasInitialized)
                    {
                        // The first stable status snaps into place. For example, opening the view
                        // while already connected shows the connected look with no crossfade and
                        // no ring.
                        ApplyConnectionStateInstant();
                        _hasInitialized = true;
                    }
                    else if (wasConnected != _isConnected)
                    {
                        // Animates only on a real flip. The ring and bounce play only for not
                        // connected → connected. Connected → Connecting → Connected leaves
                        // wasConnected and _isConnected both true, so it goes to the instant
                        // branch below and the ring does not play again.
                        AnimateConnectionState();
                        if (_isConnected)
                        {
                            PlayEstablishedAnimation();
                        }
                    }
                    else
                    {
                        // The status changed but stayed on the same side, for example between two
                        // failure states. Snapping re-applies the visuals and refreshes the texts
                        // for the new status.
                        ApplyConnectionStateInstant();
                    }

                    break;
            }
        });
    }

    private void StartBreathingPulse()
    {
        if (_breathingStoryboard is not null)
        {
            return;
        }

        // Fades from 1.0 to 0.55 over one second and back again, so one full breath takes two
        // seconds and repeats until stopped.
        var pulse = new DoubleAnimation
        {
            From = 1.0,
            To = 0.55,
            Duration = TimeSpan.FromSeconds(1),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EnableDependentAnimation = true,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTarget(pulse, BadgeRoot);
        Storyboard.SetTargetProperty(pulse, "Opacity");

        _breathingStoryboard = new Storyboard();
        _breathingStoryboard.Children.Add(pulse);
        _breathingStoryboard.Begin();
    }

    private void StopBreathingPulse()
    {
        if (_breathingStoryboard is null)
        {
            return;
        }

        // After Stop the animated value is released, and opacity is set back to 1 so the badge is
        // not left partly faded.
        _breathingStoryboard.Stop();
        _breathingStoryboard = null;
        BadgeRoot.Opacity = 1;
    }

    /// <summary>
    /// Starts two independent storyboards together. The ring grows from scale 1 to 1.4 while fading
    /// from 0.65 to 0 over 1.4 seconds, and the badge bounces over 520 ms. Neither is kept in a
    /// field, so each runs to its end on its own.
    /// </summary>
    private void PlayEstablishedAnimation()
    {
        var ringDuration = TimeSpan.FromSeconds(1.4);
        var ringEase = new QuadraticEase { EasingMode = EasingMode.EaseOut };

        var ring = new Storyboard();
        ring.Children.Add(BuildScaleAnim(PulseWaveScale, "ScaleX", 1, 1.4, ringDuration, ringEase));
        ring.Children.Add(BuildScaleAnim(PulseWaveScale, "ScaleY", 1, 1.4, ringDuration, ringEase));
        var fade = new DoubleAnimation
        {
            From = 0.65,
            To = 0,
            Duration = ringDuration,
            EasingFunction = ringEase,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(fade, PulseWave);
        Storyboard.SetTargetProperty(fade, "Opacity");
        ring.Children.Add(fade);
        ring.Begin();

        var bounce = new Storyboard();
        bounce.Children.Add(BuildBounceAnim(BadgeScale, "ScaleX"));
        bounce.Children.Add(BuildBounceAnim(BadgeScale, "ScaleY"));
        bounce.Begin();
    }

    /// <summary>
    /// Builds an animation with an explicit From, so the scale restarts from the given value each
    /// time instead of from wherever it was.
    /// </summary>
    private static DoubleAnimation BuildScaleAnim(ScaleTransform target, string property, double from, double to, TimeSpan duration, EasingFunctionBase easing)
    {
        var anim = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = duration,
            EasingFunction = easing,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        return anim;
    }

    /// <summary>
    /// Key frames are 1.0 at 0 ms, then 1.08 at 180 ms with an ease-out, then 1.0 at 520 ms. The
    /// BackEase with amplitude 0.4 on the last segment dips slightly below 1.0 before it settles.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames BuildBounceAnim(ScaleTransform target, string property)
    {
        var anim = new DoubleAnimationUsingKeyFrames
        {
            EnableDependentAnimation = true,
            KeyFrames =
            {
                new EasingDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = 1.0 },
                new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)),
                    Value = 1.08,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                },
                new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)),
                    Value = 1.0,
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }
                }
            }
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        return anim;
    }

    private void ApplyLayout(double width, double height)
    {
        // Padding is derived from the width by LayoutBreakpoints. MinHeight equals the viewport
        // height, so the grid fills the scroll area and can still grow taller than it.
        RootGrid.Padding = LayoutBreakpoints.ContentPadding(width, 48, 48, 48);
        RootGrid.MinHeight = height;
    }

    private void OnConnectTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // The returned task is not awaited. The view changes only when the view model publishes on
        // ConnectionStatus.
        _ = _viewModel.ToggleProtectionAsync();
    }

    private void OnLevelHeaderTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // The picker is purely local state. It flips at once, and each tap starts a new animation
        // from the current values.
        _isPickerExpanded = !_isPickerExpanded;
        ApplyPickerState(animate: true);
    }

    /// <summary>
    /// Nothing is selected locally. The radios update only when the view model publishes the new
    /// level through ProtectionLevel.
    /// </summary>
    private void OnProtectedOptionTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => _ = _viewModel.ChangeProtectionLevelAsync(ProtectionLevel.Protected);

    private void OnFamilyOptionTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => _ = _viewModel.ChangeProtectionLevelAsync(ProtectionLevel.Family);

    private void OnProtectionLevelChanged(ProtectionLevel level)
    {
        _ = _dispatcher.TryEnqueue(() =>
        {
            // A value equal to the current one is ignored, so repeated publications do not rewrite
            // the radios or texts.
            if (_level != level)
            {
                _level = level;
                ApplyLevelState();
            }
        });
    }

    /// <summary>
    /// Sets every element to its target value for the current flag. It covers the same elements as
    /// AnimateConnectionState, so a change to one of the two should be mirrored in the other.
    /// </summary>
    private void ApplyConnectionStateInstant()
    {
        var surface = _isConnected ? _connectedSurfaceColor : _disconnectedSurfaceColor;
        var offOpacity = _isConnected ? 0.0 : 1.0;
        var onOpacity = _isConnected ? 1.0 : 0.0;

        _rootBrush.Color = surface;
        MapOff.Opacity = _isConnected ? 0.0 : MapOpacity;
        MapOn.Opacity = _isConnected ? MapOpacity : 0.0;
        OuterDiscOff.Opacity = offOpacity;
        OuterDiscOn.Opacity = onOpacity;
        BadgeShieldOff.Opacity = offOpacity;
        BadgeShieldOn.Opacity = onOpacity;
        StatusIconOff.Opacity = offOpacity;
        StatusIconOn.Opacity = onOpacity;
        ApplyStatusText();
    }

    /// <summary>
    /// Each animation has only a To value and starts from the current value. If a flip happens
    /// mid-crossfade, it continues from wherever the elements are. The texts switch at the start,
    /// not at the end.
    /// </summary>
    private void AnimateConnectionState()
    {
        var surface = _isConnected ? _connectedSurfaceColor : _disconnectedSurfaceColor;
        var offOpacity = _isConnected ? 0.0 : 1.0;
        var onOpacity = _isConnected ? 1.0 : 0.0;
        var duration = TimeSpan.FromMilliseconds(AnimationDurationMs);
        var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

        var animations = new Storyboard();
        animations.Children.Add(BuildColorAnim(_rootBrush, surface, duration, easing));
        animations.Children.Add(BuildOpacityAnim(MapOff, _isConnected ? 0.0 : MapOpacity, duration, easing));
        animations.Children.Add(BuildOpacityAnim(MapOn, _isConnected ? MapOpacity : 0.0, duration, easing));
        animations.Children.Add(BuildOpacityAnim(OuterDiscOff, offOpacity, duration, easing));
        animations.Children.Add(BuildOpacityAnim(OuterDiscOn, onOpacity, duration, easing));
        animations.Children.Add(BuildOpacityAnim(BadgeShieldOff, offOpacity, duration, easing));
        animations.Children.Add(BuildOpacityAnim(BadgeShieldOn, onOpacity, duration, easing));
        animations.Children.Add(BuildOpacityAnim(StatusIconOff, offOpacity, duration, easing));
        animations.Children.Add(BuildOpacityAnim(StatusIconOn, onOpacity, duration, easing));
        ApplyStatusText();
        animations.Begin();
    }

    private void ApplyStatusText()
    {
        // Connecting and Disconnecting use the same key for badge and title. The four failure
        // states share the retry badge and the unavailable title and differ only in the subtitle.
        // Any other status falls to the not-connected texts.
        switch (_status)
        {
            case HomeConnectionStatus.Connecting:
                BadgeCaption.Text = Loc.Get("HOME_STATUS_CONNECTING");
                StatusTitle.Text = Loc.Get("HOME_STATUS_CONNECTING");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_ACTIVATING");
                break;
            case HomeConnectionStatus.Disconnecting:
                BadgeCaption.Text = Loc.Get("HOME_STATUS_DISCONNECTING");
                StatusTitle.Text = Loc.Get("HOME_STATUS_DISCONNECTING");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_DEACTIVATING");
                break;
            case HomeConnectionStatus.Connected:
                BadgeCaption.Text = Loc.Get("HOME_BADGE_TAP_DISCONNECT");
                StatusTitle.Text = Loc.Get("HOME_STATUS_CONNECTED");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_ACTIVATED");
                break;
            case HomeConnectionStatus.ServiceFilesMissing:
                BadgeCaption.Text = Loc.Get("HOME_BADGE_TAP_RETRY");
                StatusTitle.Text = Loc.Get("HOME_STATUS_UNAVAILABLE");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_DRIVER_MISSING");
                break;
            case HomeConnectionStatus.CoreServiceStopped:
                BadgeCaption.Text = Loc.Get("HOME_BADGE_TAP_RETRY");
                StatusTitle.Text = Loc.Get("HOME_STATUS_UNAVAILABLE");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_SERVICE_STOPPED");
                break;
            case HomeConnectionStatus.NotRunningAsAdmin:
                BadgeCaption.Text = Loc.Get("HOME_BADGE_TAP_RETRY");
                StatusTitle.Text = Loc.Get("HOME_STATUS_UNAVAILABLE");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_NOT_ADMIN");
                break;
            case HomeConnectionStatus.ServiceUnreachable:
                BadgeCaption.Text = Loc.Get("HOME_BADGE_TAP_RETRY");
                StatusTitle.Text = Loc.Get("HOME_STATUS_UNAVAILABLE");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_SERVICE_UNREACHABLE");
                break;
            default:
                BadgeCaption.Text = Loc.Get("HOME_BADGE_TAP_CONNECT");
                StatusTitle.Text = Loc.Get("HOME_STATUS_NOT_CONNECTED");
                StatusSubtitle.Text = Loc.Get("HOME_SUBTITLE_NOT_ACTIVATED");
                break;
        }
    }
    private void ApplyPickerState(bool animate)
    {
        if (!animate)
        {
            // The instant path used at construction, with Height NaN meaning automatic size.
            LevelOptionsHost.Visibility = _isPickerExpanded ? Visibility.Visible : Visibility.Collapsed;
            LevelOptionsHost.Height = double.NaN;
            LevelOptionsHost.Opacity = _isPickerExpanded ? 1.0 : 0.0;
            LevelChevronRotate.Angle = _isPickerExpanded ? 180 : 0;
            return;
        }

        AnimateChevron(_isPickerExpanded ? 180 : 0);
        if (_isPickerExpanded)
        {
            // When expanding, the host is made visible at opacity 0 with automatic height. Layout
            // is then forced so ActualHeight gives the natural height to animate to. On completion
            // the height returns to NaN, so the host follows later content size changes.
            LevelOptionsHost.Opacity = 0;
            LevelOptionsHost.Visibility = Visibility.Visible;
            LevelOptionsHost.Height = double.NaN;
            LevelOptionsHost.UpdateLayout();
            var measuredHeight = LevelOptionsHost.ActualHeight;
            AnimateLevelOptions(
                fromHeight: 0,
                toHeight: measuredHeight,
                fromOpacity: 0,
                toOpacity: 1,
                onCompleted: () => LevelOptionsHost.Height = double.NaN);
        }
        else
        {
            // Collapses from the current height. Visibility is set to Collapsed only when the
            // storyboard completes, so the options stay drawn while they shrink.
            AnimateLevelOptions(
                fromHeight: LevelOptionsHost.ActualHeight,
                toHeight: 0,
                fromOpacity: 1,
                toOpacity: 0,
                onCompleted: () => LevelOptionsHost.Visibility = Visibility.Collapsed);
        }
    }

    private void AnimateLevelOptions(double fromHeight, double toHeight, double fromOpacity, double toOpacity, Action onCompleted)
    {
        var duration = TimeSpan.FromMilliseconds(PickerAnimationMs);
        var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        var storyboard = new Storyboard();

        // FillBehavior.Stop makes Height return to its local value when the animation ends, while
        // opacity keeps its end value under the default hold behavior.
        var heightAnim = new DoubleAnimation
        {
            From = fromHeight,
            To = toHeight,
            Duration = duration,
            EasingFunction = easing,
            EnableDependentAnimation = true,
            FillBehavior = FillBehavior.Stop
        };
        Storyboard.SetTarget(heightAnim, LevelOptionsHost);
        Storyboard.SetTargetProperty(heightAnim, "Height");
        storyboard.Children.Add(heightAnim);

        var opacityAnim = new DoubleAnimation
        {
            From = fromOpacity,
            To = toOpacity,
            Duration = duration,
            EasingFunction = easing,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(opacityAnim, LevelOptionsHost);
        Storyboard.SetTargetProperty(opacityAnim, "Opacity");
        storyboard.Children.Add(opacityAnim);

        // Each storyboard gets its own Completed handler, which runs the caller's final step once
        // the height and opacity animations end.
        storyboard.Completed += (_, _) => onCompleted();
        storyboard.Begin();
    }

    /// <summary>
    /// There is no From value, so rotation starts at the current angle. A tap during a rotation
    /// reverses smoothly instead of jumping.
    /// </summary>
    private void AnimateChevron(double toAngle)
    {
        var anim = new DoubleAnimation
        {
            To = toAngle,
            Duration = TimeSpan.FromMilliseconds(PickerAnimationMs),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
            EnableDependentAnimation = true
        };
        var storyboard = new Storyboard();
        Storyboard.SetTarget(anim, LevelChevronRotate);
        Storyboard.SetTargetProperty(anim, "Angle");
        storyboard.Children.Add(anim);
        storyboard.Begin();
    }

    private void OnLevelOptionsHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clipping to the host's own size keeps the options from drawing outside it while the
        // height animates.
        LevelOptionsHost.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height)
        };
    }

    private void ApplyLevelState()
    {
        // A level that is neither Protected nor Family leaves both radios empty while the texts
        // fall to the Family branch.
        var isProtected = _level == ProtectionLevel.Protected;
        var isFamily = _level == ProtectionLevel.Family;
        ProtectedRadioFill.Visibility = isProtected ? Visibility.Visible : Visibility.Collapsed;
        ProtectedRadioGlyph.Visibility = isProtected ? Visibility.Visible : Visibility.Collapsed;
        FamilyRadioFill.Visibility = isFamily ? Visibility.Visible : Visibility.Collapsed;
        FamilyRadioGlyph.Visibility = isFamily ? Visibility.Visible : Visibility.Collapsed;

        if (isProtected)
        {
            LevelTitle.Text = Loc.Get("HOME_LEVEL_PROTECTED_NAME");
            LevelDescription.Text = Loc.Get("HOME_LEVEL_PROTECTED_DESC");
        }
        else
        {
            LevelTitle.Text = Loc.Get("HOME_LEVEL_FAMILY_NAME");
            LevelDescription.Text = Loc.Get("HOME_LEVEL_FAMILY_DESC");
        }
    }

    /// <summary>
    /// There is no From value, so the color fades from whatever the shared brush shows at the
    /// moment.
    /// </summary>
    private static ColorAnimation BuildColorAnim(SolidColorBrush brush, Color to, TimeSpan duration, EasingFunctionBase easing)
    {
        var anim = new ColorAnimation
        {
            To = to,
            Duration = duration,
            EasingFunction = easing,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(anim, brush);
        Storyboard.SetTargetProperty(anim, "Color");
        return anim;
    }

    private static DoubleAnimation BuildOpacityAnim(UIElement target, double to, TimeSpan duration, EasingFunctionBase easing)
    {
        var anim = new DoubleAnimation
        {
            To = to,
            Duration = duration,
            EasingFunction = easing,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, "Opacity");
        return anim;
    }

    private Color BrushColor(string key) => Brush(key).Color;

    /// <summary>
    /// Looks the key up in application resources. A missing or non-solid brush throws instead of
    /// returning null.
    /// </summary>
    private SolidColorBrush Brush(string key)
        => (Application.Current.Resources[key] as SolidColorBrush) ?? throw new InvalidOperationException($"Resource '{key}' is not a SolidColorBrush");
}
