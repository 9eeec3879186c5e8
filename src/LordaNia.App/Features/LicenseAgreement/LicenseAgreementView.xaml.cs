/*
 * Presents a license agreement: two links open addresses taken from the injected environment
 * object, and the agree button raises Agreed for whoever hosts the view.
 */
using System;
using LordaNia.App.Common.Environment;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Windows.System;

namespace LordaNia.App.Features.LicenseAgreement {

    public sealed partial class LicenseAgreementView : UserControl
    {
        private readonly IAppEnvUseCase _env;

        public event EventHandler Agreed;

        public LicenseAgreementView(IAppEnvUseCase env)
        {
            // Rejecting null here lets both link handlers read their URLs without further checks.
            _env = env ?? throw new ArgumentNullException(nameof(env));
            InitializeComponent();
        }

        private async void TermsLink_Click(Hyperlink sender, HyperlinkClickEventArgs args)
        {
            await Launcher.LaunchUriAsync(_env.TermsOfServiceUrl);
        }

        private async void PrivacyLink_Click(Hyperlink sender, HyperlinkClickEventArgs args)
        {
            await Launcher.LaunchUriAsync(_env.PrivacyPolicyUrl);
        }

        private void AgreeButton_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber attached, clicking agree does nothing.
            Agreed?.Invoke(this, EventArgs.Empty);
        }
    }
}
