/*
 * Holds the bridge's tunable limits with their allowed ranges, the protocol error type that
 * carries a machine-readable code, and the decoded audio packet that
 * LiveTranslateChromeBridgeProtocol.DecodeAudio builds and callers turn into audio frames.
 */
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed record ChromeBridgeOptions(int Port = 17891, int MaximumConnections = 2, int MaximumPairingAttempts = 5, TimeSpan? PairingLifetime = null, TimeSpan? AuthenticationTimeout = null)
{
    /// <summary>
    /// Null lifetimes fall back to defaults: two minutes for a pairing code, five seconds for the
    /// handshake.
    /// </summary>
    public TimeSpan PairingTimeout => PairingLifetime ?? TimeSpan.FromMinutes(2);
    public TimeSpan HandshakeTimeout => AuthenticationTimeout ?? TimeSpan.FromSeconds(5);

    public void Validate()
    {
        // Checks the derived timeouts, so the defaults are checked too; ChromeBridgePairing calls
        // this in its constructor. Port 0 is within range.
        if (Port is < 0 or > 65535 || MaximumConnections is < 1 or > 4 || MaximumPairingAttempts is < 1 or > 10 ||
            PairingTimeout < TimeSpan.FromSeconds(1) || PairingTimeout > TimeSpan.FromMinutes(5) ||
            HandshakeTimeout < TimeSpan.FromMilliseconds(100) || HandshakeTimeout > TimeSpan.FromSeconds(30))
            throw new ArgumentException("Cấu hình Chrome bridge không hợp lệ.");
    }
}

public sealed class ChromeBridgeProtocolException(string code) : System.IO.IOException(code)
{
    /// <summary>
    /// The code string is also the exception message.
    /// </summary>
    public string Code { get; } = code;
}

public sealed class ChromeBridgeAudioPacket
{
    /// <summary>
    /// Kept private; callers get copies through CopyPcm or CopyPcmTo, while CreateFrame passes this
    /// array itself to AudioFrame.
    /// </summary>
    private readonly byte[] pcm;
    public Guid StreamId { get; }
    public long Sequence { get; }
    public long SourceSampleIndex { get; }
    public double BrowserTimestampSeconds { get; }
    public PcmFormat Format { get; }
    public int SampleCount { get; }
    public int ByteCount => pcm.Length;
    internal double MeasureRms()
    {
        double sum = 0;
        // Int16 samples are scaled to -1..1 so both encodings give the same level scale.
        if (Format.Encoding == PcmEncoding.Signed16LittleEndian)
        {
            // Reinterprets the bytes in place; for example a sample of 16384 scales to 0.5 and
            // adds 0.25 to the sum.
            var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(pcm.AsSpan());
            for (var index = 0; index < samples.Length; index++) { var value = samples[index] / 32768.0; sum += value * value; }
            return Math.Sqrt(sum / samples.Length);
        }
        var values = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.AsSpan());
        for (var index = 0; index < values.Length; index++) { var value = values[index]; sum += (double)value * value; }
        // pcm.Length / 4 equals values.Length; DecodeAudio rejects packets shorter than 19 ms, so
        // the divisor is nonzero for decoded packets.
        return Math.Sqrt(sum / (pcm.Length / sizeof(float)));
    }
    public byte[] CopyPcm() => (byte[])pcm.Clone();
    /// <summary>
    /// Throws if destination is shorter than ByteCount.
    /// </summary>
    public void CopyPcmTo(Span<byte> destination) => pcm.AsSpan().CopyTo(destination);
    internal AudioFrame CreateFrame(Guid streamId, AudioGeneration generation, long sequence, long timestamp, long sampleIndex, AudioCaptureObservation observation, AudioSourceFrameMetadata metadata)
        => new AudioFrame(streamId, generation, sequence, timestamp, sampleIndex, Format, pcm, observation).WithSourceMetadata(metadata);
    internal ChromeBridgeAudioPacket(Guid streamId, long sequence, long sampleIndex, double timestamp, PcmFormat format, int count, byte[] pcm)
    { StreamId = streamId; Sequence = sequence; SourceSampleIndex = sampleIndex; BrowserTimestampSeconds = timestamp; Format = format; SampleCount = count; this.pcm = pcm; }
    /// <summary>
    /// Keeps sample data out of logs and debugger views.
    /// </summary>
    public override string ToString() => "Chrome audio packet (PCM omitted)";
}
