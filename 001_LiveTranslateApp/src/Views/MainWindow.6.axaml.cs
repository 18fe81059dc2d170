using Avalonia.Controls;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
}
