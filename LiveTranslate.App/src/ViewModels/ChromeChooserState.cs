namespace LiveTranslate.App.ViewModels;

/// <summary>What the Chrome source chooser shows, as MainViewModel.ChromeSourceChooserState derives it.</summary>
public enum ChromeChooserState
{
    /// <summary>The extension is not connected.</summary>
    Disconnected,
    /// <summary>Connected, but no tab is shared.</summary>
    ConnectedNoSharedTab,
    /// <summary>The shared tab's capture failed or went stale.</summary>
    CaptureError,
    /// <summary>A tab is shared but its audio clock has not been seen yet.</summary>
    PendingMediaClock,
    /// <summary>A tab is shared and delivers frames, but nothing audible.</summary>
    Silent,
    /// <summary>A tab is shared and audible.</summary>
    Ready
}
