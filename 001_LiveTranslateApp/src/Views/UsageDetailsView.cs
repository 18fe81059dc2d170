using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LiveTranslate.App.Views;

public class UsageDetailsView : UserControl
{
    public UsageDetailsView()
    {
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true) {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load((object)this);
        }
    }
}
