/*
 * Avalonia user control whose constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls;

namespace LiveTranslate.App.Views;

public partial class LanguagesView : UserControl
{
    public LanguagesView()
    {
        InitializeComponent();
    }
}
