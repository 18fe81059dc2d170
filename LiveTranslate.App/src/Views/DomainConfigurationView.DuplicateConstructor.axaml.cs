/*
 * Avalonia user control whose parameterless constructor builds the control's content from its
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Text.Json;
using LiveTranslate.Core.Configuration;

namespace LiveTranslate.App.Views;

public partial class DomainConfigurationView : UserControl
{
    public DomainConfigurationView()
    {
        // Named child controls are unavailable until this loads the markup.
        InitializeComponent();
    }
}
