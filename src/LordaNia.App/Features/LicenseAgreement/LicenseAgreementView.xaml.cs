#pragma warning disable 105
#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using WinRT;

namespace LordaNia.App.Features.LicenseAgreement {

    /// <summary>
    /// LicenseAgreementView
    /// </summary>
    public sealed partial class LicenseAgreementView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        private readonly LordaNia.App.Common.Environment.IAppEnvUseCase _env;

        public event EventHandler Agreed;

        public LicenseAgreementView(LordaNia.App.Common.Environment.IAppEnvUseCase env)
        {
            _env = env ?? throw new ArgumentNullException(nameof(env));
            InitializeComponent();
        }

        private async void TermsLink_Click(global::Microsoft.UI.Xaml.Documents.Hyperlink sender, global::Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
        {
            await global::Windows.System.Launcher.LaunchUriAsync(_env.TermsOfServiceUrl);
        }

        private async void PrivacyLink_Click(global::Microsoft.UI.Xaml.Documents.Hyperlink sender, global::Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
        {
            await global::Windows.System.Launcher.LaunchUriAsync(_env.PrivacyPolicyUrl);
        }

        private void AgreeButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Agreed?.Invoke(this, EventArgs.Empty);
        }
    }
}
