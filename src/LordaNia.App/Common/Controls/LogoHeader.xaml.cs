/*
 * Copies the control's own Background onto the inner HeaderSurface element, once right after
 * InitializeComponent and again each time BackgroundProperty changes, so the header surface always
 * matches it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LordaNia.App.Common.Controls;

public sealed partial class LogoHeader : UserControl
{
    public LogoHeader()
    {
        InitializeComponent();
        HeaderSurface.Background = Background;
        RegisterPropertyChangedCallback(BackgroundProperty, OnBackgroundChanged);
    }

    private void OnBackgroundChanged(DependencyObject sender, DependencyProperty dp)
    {
        HeaderSurface.Background = Background;
    }

}
