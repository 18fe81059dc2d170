using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace LiveTranslate.App.Views;

public partial class LiveView : UserControl
{
    /// <summary>
    /// Shared by every item; the binding resolves "CaptionText" on each item's data context, so
    /// items lacking that property show empty text.
    /// </summary>
    private static readonly FuncDataTemplate<object> CaptionItemTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("CaptionText")
    });

    /// <summary>
    /// One column stacks captions vertically, each row getting equal height.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CaptionItemsPanel = new(() => new UniformGrid
    {
        Columns = 1
    });
}
