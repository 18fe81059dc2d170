using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LiveTranslate.App.Views;

public partial class UsageDetailsView : UserControl
{
    public UsageDetailsView()
    {
        InitializeComponent();
    }
}
