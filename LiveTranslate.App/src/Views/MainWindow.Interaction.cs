using Avalonia.Controls;
using Avalonia.Input;

namespace LiveTranslate.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// While a dialog covers the main content (it is then not hit-testable), Tab is kept out of it
    /// as well, so keyboard users stay inside the dialog.
    /// </summary>
    private void ApplyUnderstandingGuidanceInteraction() =>
        KeyboardNavigation.SetTabNavigation(
            MainContent,
            MainContent.IsHitTestVisible ? KeyboardNavigationMode.Continue : KeyboardNavigationMode.None);
}
