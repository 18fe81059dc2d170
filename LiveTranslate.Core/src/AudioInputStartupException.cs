namespace LiveTranslate.Core;

/// <summary>
/// Start failure from a non-microphone source. It preserves source identity and whether session
/// cleanup is uncertain.
/// </summary>
public sealed class AudioInputStartupException : IOException
{
    public AudioInputSourceType SourceType { get; }
    public string SourceDisplayName { get; }
    /// <summary>
    /// True when a failed start may have left session resources only partly released.
    /// </summary>
    public bool SessionCleanupUncertain { get; }
    public bool SourceUnsupported { get; }
    public bool SourceFormatUnsupported { get; }

    public AudioInputStartupException(AudioInputSourceType sourceType, string sourceDisplayName,
        Exception innerException, bool sessionCleanupUncertain)
        : base($"Không thể bắt đầu nguồn âm thanh {sourceDisplayName}.", innerException)
    {
        SourceType = sourceType;
        SourceDisplayName = sourceDisplayName;
        SessionCleanupUncertain = sessionCleanupUncertain;
        SourceUnsupported = innerException is AudioInputUnsupportedException
            or AudioInputStartupException { SourceUnsupported: true };
        SourceFormatUnsupported = innerException is AudioInputFormatUnsupportedException
            or AudioInputStartupException { SourceFormatUnsupported: true };
    }
}

/// <summary>The current source/build cannot provide a frame in the exact requested format.</summary>
public sealed class AudioInputFormatUnsupportedException : NotSupportedException
{
    /// <summary>
    /// The inner exception is optional, so this can be raised with no underlying cause.
    /// </summary>
    public AudioInputFormatUnsupportedException(Exception? innerException = null)
        : base("Định dạng âm thanh đầu vào chưa được hỗ trợ.", innerException) { }
}

/// <summary>The selected current source cannot be created on this OS/build (for example, WASAPI
/// per-process capture on an older Windows build).</summary>
public sealed class AudioInputUnsupportedException : IOException
{
    /// <summary>
    /// Keeps the requested source type so the caller can report which kind of source this OS/build
    /// cannot create.
    /// </summary>
    public AudioInputUnsupportedException(AudioInputSourceType sourceType, string message, Exception innerException)
        : base(message, innerException) => SourceType = sourceType;

    public AudioInputSourceType SourceType { get; }
}

/// <summary>Stopping/disposing a source may leave device/COM/Media Foundation state unsafe to reuse.</summary>
public sealed class AudioInputCleanupUncertainException : IOException
{
    /// <summary>
    /// After this, the device state should not be reused for a new session.
    /// </summary>
    public AudioInputCleanupUncertainException(string message, Exception innerException)
        : base(message, innerException) { }
}
