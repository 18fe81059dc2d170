/*
 * Gives minimize, maximize/restore and close buttons that act on the hosting Window. Attaching
 * captures that window and subscribes to its property changes, and detaching undoes both. Each
 * WindowState change refreshes the maximize icon, tooltip, accessible name and the window's
 * "ShellFrame" corners.
 */
using Avalonia.Controls;
namespace LiveTranslate.App.Controls;
public partial class WindowButtons:UserControl
{
    public static readonly Avalonia.StyledProperty<bool> ShowMaximizeProperty =
        Avalonia.AvaloniaProperty.Register<WindowButtons,bool>(nameof(ShowMaximize), true);
    /// <summary>
    /// Null while detached or when the top level is not a Window, so every handler checks it first.
    /// </summary>
    private Window owner;
    public bool ShowMaximize { get=>GetValue(ShowMaximizeProperty); set=>SetValue(ShowMaximizeProperty,value); }
    public WindowButtons() => InitializeComponent();
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    { base.OnAttachedToVisualTree(e); owner=TopLevel.GetTopLevel(this) as Window; if(owner!=null) owner.PropertyChanged+=WindowChanged; UpdateMaximizeIcon(); }
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    { if(owner!=null) owner.PropertyChanged-=WindowChanged; owner=null; base.OnDetachedFromVisualTree(e); }
    private void WindowChanged(object sender, Avalonia.AvaloniaPropertyChangedEventArgs e) { if(e.Property==Window.WindowStateProperty) UpdateMaximizeIcon(); }
    private void UpdateMaximizeIcon()
    {
        MaximizeIcon.Kind=owner?.WindowState==WindowState.Maximized?"restore":"maximize";
        // Square corners when maximized, 16 otherwise. Skipped if the window has no such Border.
        if(owner?.FindControl<Border>("ShellFrame") is {} frame) frame.CornerRadius=owner.WindowState==WindowState.Maximized?new Avalonia.CornerRadius(0):new Avalonia.CornerRadius(16);
        ToolTip.SetTip(MaximizeButton,owner?.WindowState==WindowState.Maximized?"Khôi phục kích thước":"Phóng to cửa sổ");
        Avalonia.Automation.AutomationProperties.SetName(MaximizeButton,owner?.WindowState==WindowState.Maximized?"Khôi phục kích thước":"Phóng to cửa sổ");
    }
    private void Minimize(object sender, Avalonia.Interactivity.RoutedEventArgs e) { if(owner!=null) owner.WindowState=WindowState.Minimized; }
    private void MaximizeRestore(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    { if(owner!=null) owner.WindowState=owner.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized; }
    private void CloseWindow(object sender, Avalonia.Interactivity.RoutedEventArgs e) => owner?.Close();
}
