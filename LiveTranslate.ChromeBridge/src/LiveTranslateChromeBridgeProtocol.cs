/*
 * Defines the bridge's wire rules: a fixed 56-byte little-endian header before raw PCM for audio,
 * size- and shape-checked JSON for control messages, and checks on extension origins and versions.
 * The decoders throw ChromeBridgeProtocolException with a short code on any deviation rather than
 * returning partial data. ChromeBridgePairing uses Compatible and ExtensionId to gate pairing and
 * authentication.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public static class LiveTranslateChromeBridgeProtocol
{
    public const int Version = 1;
    public const string WebSocketSubprotocol = "livetranslate.chrome.v1";
    public const int AudioHeaderBytes = 56;
    public const int MaximumAudioMessageBytes = 65_536;
    public const int MaximumControlMessageBytes = 8_192;
    public const uint AudioMagic = 0x4143_544C;

    public static ChromeBridgeAudioPacket DecodeAudio(ReadOnlySpan<byte> message, Guid expectedStreamId, PcmFormat expectedFormat)
    {
        if (message.Length < AudioHeaderBytes || message.Length > MaximumAudioMessageBytes) throw new ChromeBridgeProtocolException("AUDIO_SIZE_INVALID");
        // Header layout: bytes 0–3 magic, 4 version, 5 encoding, 6–7 channels, 8–11 sample rate,
        // 12–15 frame count, 16–23 sequence, 24–31 sample index, 32–39 browser timestamp, 40–55
        // big-endian stream GUID.
        if (BinaryPrimitives.ReadUInt32LittleEndian(message) != AudioMagic || message[4] != Version) throw new ChromeBridgeProtocolException("AUDIO_PROTOCOL_INVALID");
        var encoding = message[5] switch { 1 => PcmEncoding.Float32LittleEndian, 2 => PcmEncoding.Signed16LittleEndian, _ => throw new ChromeBridgeProtocolException("AUDIO_ENCODING_INVALID") };
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(message[6..]);
        var sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(message[8..]);
        var count = BinaryPrimitives.ReadUInt32LittleEndian(message[12..]);
        var sequence = BinaryPrimitives.ReadInt64LittleEndian(message[16..]);
        var sampleIndex = BinaryPrimitives.ReadInt64LittleEndian(message[24..]);
        var browserTimestamp = BinaryPrimitives.ReadDoubleLittleEndian(message[32..]);
        var streamId = new Guid(message.Slice(40, 16), bigEndian: true);
        // count > sampleRate caps a packet at one second before the duration products below are
        // formed.
        if (sampleRate is < 8_000 or > 96_000 || channels is < 1 or > 2 || count > sampleRate || sequence < 0 ||
            sampleIndex < 0 || !double.IsFinite(browserTimestamp) || browserTimestamp < 0 || streamId == Guid.Empty || streamId != expectedStreamId)
            throw new ChromeBridgeProtocolException("AUDIO_HEADER_INVALID");
        var format = new PcmFormat((int)sampleRate, channels, encoding);
        // Products are taken in 64 bits so none overflow. Duration must be 19–41 ms: at 48000 Hz,
        // count must lie in 912..1968, so a 20 ms packet of 960 frames passes. The payload must be
        // exactly count frames of BlockAlign bytes, and sampleIndex + count must fit in a long.
        if (format != expectedFormat || count * 1000UL < sampleRate * 19UL || count * 1000UL > sampleRate * 41UL ||
            sampleIndex > long.MaxValue - count || message.Length != AudioHeaderBytes + (long)count * format.BlockAlign)
            throw new ChromeBridgeProtocolException("AUDIO_FORMAT_INVALID");
        var data = message[AudioHeaderBytes..];
        // Float samples are checked for NaN and infinity; Int16 samples need no such check.
        if (encoding == PcmEncoding.Float32LittleEndian)
            for (var index = 0; index < data.Length; index += 4)
                if (!float.IsFinite(BinaryPrimitives.ReadSingleLittleEndian(data[index..]))) throw new ChromeBridgeProtocolException("AUDIO_NONFINITE");
        // The payload is copied so the packet does not depend on the caller's buffer.
        return new(streamId, sequence, sampleIndex, browserTimestamp, format, checked((int)count), data.ToArray());
    }

    public static bool Compatible(int protocolVersion, string? extensionVersion)
        => protocolVersion == Version && extensionVersion is not null && extensionVersion.Length <= 32 &&
           System.Version.TryParse(extensionVersion, out var parsed) && parsed.Major == 1 && parsed.Minor >= 0 && parsed.Build >= 0;

    public static string? ExtensionId(string? origin)
    {
        const string prefix = "chrome-extension://";
        if (origin is null || !origin.StartsWith(prefix, StringComparison.Ordinal) || origin.Length != prefix.Length + 32) return null;
        var id = origin[prefix.Length..];
        return id.All(character => character is >= 'a' and <= 'p') ? id : null;
    }

    internal static JsonDocument ReadControl(ReadOnlyMemory<byte> bytes)
    {
        // Empty and oversized bodies are rejected before parsing.
        if (bytes.Length is <= 0 or > MaximumControlMessageBytes) throw new ChromeBridgeProtocolException("CONTROL_SIZE_INVALID");
        try
        {
            // The caller owns the returned document and must dispose it; each rejection path here
            // disposes it first.
            var document = JsonDocument.Parse(bytes, new() { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) { document.Dispose(); throw new ChromeBridgeProtocolException("CONTROL_INVALID"); }
            try { ValidateProperties(document.RootElement); }
            catch { document.Dispose(); throw; }
            return document;
        }
        catch (JsonException) { throw new ChromeBridgeProtocolException("CONTROL_INVALID"); }
    }
    /// <summary>
    /// Walks the whole tree and rejects any object, at any depth, that repeats a property name;
    /// names are compared ordinally, so names that differ only in case count as distinct.
    /// </summary>
    private static void ValidateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new ChromeBridgeProtocolException("CONTROL_DUPLICATE_FIELD");
                ValidateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var child in element.EnumerateArray()) ValidateProperties(child);
    }
}
