/*
 * Copies text to whatever clipboard the delegate returns at call time, and throws
 * InvalidOperationException when the delegate returns null.
 */
using Avalonia.Input.Platform;

namespace LiveTranslate.App.Controls;

public sealed class DesktopClipboard(Func<IClipboard?> clipboard) : IClipboardInteraction
{
    public async Task SetTextAsync(string text) =>
        await (clipboard() ?? throw new InvalidOperationException("Clipboard chưa sẵn sàng.")).SetTextAsync(text);
}
