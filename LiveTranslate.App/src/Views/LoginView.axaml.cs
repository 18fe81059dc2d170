/*
 * Login control code-behind: pressing its header drags the window, and a click handler opens a web
 * page in the default browser.
 */
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace LiveTranslate.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void HeaderPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        // Dragging starts only in a normal-state window on a single left click, so maximized
        // windows and double clicks are ignored.
        if (TopLevel.GetTopLevel(this) is not Window window
            || window.WindowState != WindowState.Normal
            || args.ClickCount != 1
            || !args.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var source = args.Source as Visual;
        // Presses on a button or inside one are skipped so that the button still receives its
        // click.
        if (source is Button
            || source?.GetVisualAncestors().Any(visual => visual is Button) == true)
        {
            return;
        }

        window.BeginMoveDrag(args);
        args.Handled = true;
    }

    private void OpenCompanyWebsite(object? sender, RoutedEventArgs args)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler; any exception is
            // ignored.
            Process.Start(new ProcessStartInfo("https://rennezo.example/") { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
