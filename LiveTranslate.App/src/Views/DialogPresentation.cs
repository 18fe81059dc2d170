using Avalonia.Controls;
using Avalonia.VisualTree;

namespace LiveTranslate.App.Views;

internal static class DialogPresentation
{
    /// <summary>
    /// Moves focus into a dialog that has just opened: to its button marked with the
    /// "primaryAction" class, else to its first Close… button (the safe way out, such as Hủy),
    /// else to its first focusable control. Nothing happens while the dialog is not shown.
    /// </summary>
    public static void PresentPrimaryAction(this Control dialog)
    {
        if (!dialog.IsEffectivelyVisible) return;
        var candidates = dialog.GetVisualDescendants().OfType<Control>().ToList();
        static bool Ready(Control control) => control.IsEffectivelyVisible && control.IsEffectivelyEnabled && control.Focusable;
        var target = candidates.OfType<Button>().FirstOrDefault(button => button.Classes.Contains("primaryAction") && Ready(button))
            ?? candidates.OfType<Button>().FirstOrDefault(button => button.Name?.StartsWith("Close", StringComparison.Ordinal) == true && Ready(button))
            ?? (Control?)candidates.FirstOrDefault(Ready);
        target?.BringIntoView();
        target?.Focus();
    }
}
