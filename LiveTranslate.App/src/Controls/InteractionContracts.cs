using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.Controls;

// The desktop services the view-model reaches through these; the Desktop* classes here implement
// them.

public interface IClipboardInteraction
{
    Task SetTextAsync(string text);
}

public interface ILogFolderInteraction
{
    /// <summary>Opens the folder in the shell; false when it cannot be opened.</summary>
    bool Open(string folder);
}

public interface IRecordingFolderPicker
{
    /// <summary>The chosen local folder, or null when the user cancels.</summary>
    Task<string?> PickAsync(CancellationToken cancellationToken);
}

public interface IWaveRecoveryInteraction
{
    /// <summary>Lets the user pick a partial recording and recovers it; null when cancelled.</summary>
    Task<WaveRecoveryResult?> RecoverAsync(CancellationToken cancellationToken);
}
