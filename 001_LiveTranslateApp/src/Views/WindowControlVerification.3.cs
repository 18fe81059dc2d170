namespace LiveTranslate.App.Views;

internal static partial class WindowControlVerification
{
}
