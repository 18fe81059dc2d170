using System.Runtime.InteropServices;
using LiveTranslate.Core;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// A captured packet with the capture clock evidence: Position is the stream's own sample position
/// (used for continuity), DevicePosition only the position the device reported.
/// </summary>
public sealed class ClockedWaveInEventArgs(byte[] buffer, int bytes, long? position, long timestamp,
    bool discontinuity, bool timestampError, AudioTimestampSource source, long? devicePosition = null)
    : WaveInEventArgs(buffer, bytes)
{
    public long? Position { get; } = position;
    public long Timestamp { get; } = timestamp;
    public bool Discontinuity { get; } = discontinuity;
    public bool TimestampError { get; } = timestampError;
    public AudioTimestampSource TimestampSource { get; } = source;
    public long? DevicePosition { get; } = devicePosition;

    internal AudioCaptureObservation Observation =>
        new(TimestampSource, Position, Discontinuity, TimestampError, DevicePosition);
}

/// <summary>
/// IAgileObject marker: lets the COM activation callback run on any thread without marshalling.
/// </summary>
[ComImport]
[Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ILoopbackAgileObject
{
}

/// <summary>A single item seen as a sequence, without allocating an array.</summary>
internal sealed class OneItemEnumerable<T>(T item) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() { yield return item; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
