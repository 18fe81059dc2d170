/*
 * Builds a uniform grid whose column count tracks the enclosing user control's RouteColumns value.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace LiveTranslate.App.Views;

public partial class HomeView : UserControl
{
    private static UniformGrid CreateRoutePanel()
    {
        var panel = new UniformGrid();
        // The binding resolves only once the panel sits inside a UserControl ancestor in the tree.
        panel.Bind(UniformGrid.ColumnsProperty, new ReflectionBinding("$parent[UserControl].RouteColumns"));
        return panel;
    }
}
