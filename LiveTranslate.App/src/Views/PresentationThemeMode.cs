namespace LiveTranslate.App.Views;

/// <summary>
/// The presentation colour scheme as SavedPresentationPreferences.Theme stores it (0 is the
/// default dark scheme).
/// </summary>
internal enum PresentationThemeMode
{
    Dark = 0,
    Light = 1,
    Custom = 2
}
