/*
 * Builds the main window by loading its controls from markup.
 */
using Avalonia.Controls;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Named controls stay null until this runs.
        InitializeComponent();
    }
}
