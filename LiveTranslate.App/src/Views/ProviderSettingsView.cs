/*
 * Polls once a second, while the view is attached to the visual tree, to refresh the Chrome
 * extension presentation on the main view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class ProviderSettingsView : UserControl
{
    private readonly DispatcherTimer chromePresentationTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    public ProviderSettingsView()
    {
        InitializeComponent();
        chromePresentationTimer.Tick += (_, _) => RefreshChromePresentation();
        AttachedToVisualTree += (_, _) =>
        {
            // Refreshes immediately so attaching does not wait a full interval for the first
            // update.
            RefreshChromePresentation();
            chromePresentationTimer.Start();
        };
        DetachedFromVisualTree += (_, _) => chromePresentationTimer.Stop();
    }

    private void RefreshChromePresentation()
    {
        // Ticks do nothing unless the data context is a MainViewModel with the settings modal
        // open.
        if (DataContext is MainViewModel viewModel && viewModel.IsSettingsModalOpen)
        {
            viewModel.RefreshChromeExtensionPresentation(null);
        }
    }
}
