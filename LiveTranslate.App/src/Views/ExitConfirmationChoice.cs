namespace LiveTranslate.App.Views;

/// <summary>The button picked in the exit confirmation; closing the dialog counts as Cancel.</summary>
internal enum ExitConfirmationChoice
{
    Upload,
    Save,
    Cancel
}
