namespace LiveTranslate.App.Views;

/// <summary>
/// The --capture-ui stage that shows the start-error alert with a sample cause.
/// </summary>
internal static class StartErrorPreview
{
    internal const string Stage = "Lỗi khởi động";

    internal static bool IsFor(string stage) => stage == Stage;
}
