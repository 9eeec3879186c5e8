/*
 * Code-behind for the domain lookup page. It validates the typed URL through the view model, runs
 * the lookup through the command sender, and then shows a scanning, blocked or safe card together
 * with a matching goose picture and speech bubble. One cancellation source tracks the lookup in
 * flight. A new lookup, a text edit or unloading the control cancels it, and a result that arrives
 * after cancellation is dropped. The current state also decides which false-result feedback email
 * the review button composes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using LordaNia.App.Common;
using LordaNia.App.Common.Environment;
using LordaNia.App.Common.Ipc;
using LordaNia.App.Common.Layout;
using LordaNia.Common.Ipc.Models;
using Windows.System;
using Windows.UI;


namespace LordaNia.App.Features.DomainLookup
{
    public sealed partial class DomainLookupView : UserControl
    {
        private static readonly Color NormalBorderColor = Color.FromArgb(255, 201, 201, 201); // #FFC9C9C9
        private static readonly Color ErrorBorderColor = Color.FromArgb(255, 193, 0, 3);      // #FFC10003

        private readonly DomainLookupViewModel _viewModel;

        private readonly IAppEnvUseCase _env;

        /// <summary>
        /// Replaced on each lookup and cleared on edit or unload, so only the newest lookup can
        /// apply its result.
        /// </summary>
        private CancellationTokenSource? _inflight;
        private LookupState _state = LookupState.Idle;

        public DomainLookupView(DomainLookupViewModel viewModel, IAppEnvUseCase env)
        {
            _viewModel = viewModel;
            _env = env;
            this.InitializeComponent();

            SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
            Loaded += (_, _) => ApplyLayout(ActualWidth);
            Unloaded += OnUnloaded;
            // Sets padding for width 0 before the first layout pass, so it is never unset; Loaded
            // and SizeChanged then replace it using the real width.
            ApplyLayout(0d);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _inflight?.Cancel();
            _inflight?.Dispose();
            _inflight = null;
        }

        private void ApplyLayout(double width) => RootGrid.Padding = LayoutBreakpoints.ContentPadding(width);

        private async void OnCheckClicked(object sender, RoutedEventArgs e) => await RunLookupAsync();

        private async void OnSubmitForReviewClicked(object sender, RoutedEventArgs e)
        {
            // Only a shown result can be reported: Blocked and Safe each pick their own subject
            // and body keys, while Idle or Scanning return without opening mail.
            var (subjectKey, bodyKey) = _state switch
            {
                LookupState.Blocked => ("FEEDBACK_FALSE_LOOKUP_BLOCKED_SUBJECT", "FEEDBACK_FALSE_LOOKUP_BLOCKED_BODY"),
                LookupState.Safe => ("FEEDBACK_FALSE_LOOKUP_CLEAR_SUBJECT", "FEEDBACK_FALSE_LOOKUP_CLEAR_BODY"),
                _ => (null, null),
            };
            if (subjectKey is null || bodyKey is null) return;

            // Escaping keeps spaces, ampersands and line breaks in the localized text from
            // breaking the mailto query; the body's format placeholder receives the last looked-up
            // domain.
            var subject = Uri.EscapeDataString(Loc.Get(subjectKey));
            var body = Uri.EscapeDataString(string.Format(Loc.Get(bodyKey), _resultDomain));
            await Launcher.LaunchUriAsync(new Uri($"mailto:{_env.ContactEmail}?subject={subject}&body={body}"));
        }

        private void OnUrlTextChanged(object sender, TextChangedEventArgs e)
        {
            HideValidationError();
            _inflight?.Cancel();
            _inflight?.Dispose();
            _inflight = null;
            // Editing hides any displayed result, so a card never describes text other than what
            // was checked.
            if (_state != LookupState.Idle) SetState(LookupState.Idle);
        }

        /// <summary>
        /// The domain as returned by the last lookup, used in the feedback email; it keeps its old
        /// value until a new result arrives.
        /// </summary>
        private string _resultDomain = string.Empty;

        private async void OnUrlKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            await RunLookupAsync();
        }

        private async Task RunLookupAsync()
        {
            // The view model trims again, so validation and lookup see the same string.
            var url = UrlInput.Text?.Trim() ?? string.Empty;

            var validation = _viewModel.ValidateUrl(url);
            if (!validation.IsValid)
            {
                ShowValidationError(validation.ErrorKey);
                return;
            }
            HideValidationError();

            // Cancelling first stops an earlier, slower response from overwriting this one.
            _inflight?.Cancel();
            _inflight?.Dispose();
            _inflight = new CancellationTokenSource();
            var ct = _inflight.Token;

            SetState(LookupState.Scanning);

            try
            {
                DomainLookupResult result = await _viewModel.LookupAsync(url, ct);
                // The awaited call can still complete after the token was cancelled, so this check
                // drops a stale result.
                if (ct.IsCancellationRequested) return;

                _resultDomain = result.Domain;
                BlockedUrlText.Text = result.Domain;
                SafeUrlText.Text = result.Domain;
                // Only the first category is shown; for example, a first slug of
                // soltenor-protect-phishing shows the phishing label, and an empty list falls back
                // to a generic blocked label.
                BlockedCategoryText.Text =
                    result.Categories.Count > 0
                        ? DomainCategoryDisplay.ForSlug(result.Categories[0])
                        : Loc.Get("DOMAIN_CATEGORY_BLOCKED");

                SetState(result.IsBlocked ? LookupState.Blocked : LookupState.Safe);
            }
            catch (OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
                SetState(LookupState.Idle);
            }
            catch (Exception)
            {
                SetState(LookupState.Idle);
            }
        }

        private void ShowValidationError(string? errorKey)
        {
            // A null key still shows the error area and red border, only with empty text.
            ValidationError.Text = errorKey is null ? string.Empty : Loc.Get(errorKey);
            ValidationError.Visibility = Visibility.Visible;
            UrlInput.BorderBrush = new SolidColorBrush(ErrorBorderColor);
        }

        private void HideValidationError()
        {
            // The early return avoids allocating a new brush on every keystroke when no error is
            // shown.
            if (ValidationError.Visibility == Visibility.Collapsed) return;
            ValidationError.Visibility = Visibility.Collapsed;
            UrlInput.BorderBrush = new SolidColorBrush(NormalBorderColor);
        }

        private void SetState(LookupState next)
        {
            _state = next;

            // At most one card is visible, and none in Idle.
            ScanningCard.Visibility = next == LookupState.Scanning ? Visibility.Visible : Visibility.Collapsed;
            BlockedCard.Visibility = next == LookupState.Blocked ? Visibility.Visible : Visibility.Collapsed;
            SafeCard.Visibility = next == LookupState.Safe ? Visibility.Visible : Visibility.Collapsed;

            UpdateGoose(next);
        }

        private void UpdateGoose(LookupState next)
        {
            // The default goose stays through Idle and Scanning; the speech bubble appears only
            // with a result.
            var showGoose = next is LookupState.Idle or LookupState.Scanning;
            GooseDefault.Visibility = showGoose ? Visibility.Visible : Visibility.Collapsed;
            GooseBlocked.Visibility = next == LookupState.Blocked ? Visibility.Visible : Visibility.Collapsed;
            GooseSafe.Visibility = next == LookupState.Safe ? Visibility.Visible : Visibility.Collapsed;

            switch (next)
            {
                case LookupState.Blocked:
                    GooseBubbleText.Text = Loc.Get("DOMAIN_LOOKUP_GOOSE_BLOCKED_MESSAGE");
                    GooseBubble.Visibility = Visibility.Visible;
                    break;
                case LookupState.Safe:
                    GooseBubbleText.Text = Loc.Get("DOMAIN_LOOKUP_GOOSE_SAFE_MESSAGE");
                    GooseBubble.Visibility = Visibility.Visible;
                    break;
                default:
                    GooseBubble.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private enum LookupState { Idle, Scanning, Blocked, Safe }
    }
}
