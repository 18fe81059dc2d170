/*
 * Avalonia user control whose only code builds its layout from its paired XAML markup.
 */
using Avalonia.Controls;

namespace LiveTranslate.App.Views;

public partial class DevicesView : UserControl
{
    public DevicesView() => InitializeComponent();
}
