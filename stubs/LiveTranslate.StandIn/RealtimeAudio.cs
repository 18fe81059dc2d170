// Stand-in for the OpenAI realtime and Gemini Live WebSocket services: the audio they answer with.
// Translated audio is the received 16-bit mono PCM resampled to the output rate; spoken text is
// one tone per received word. All PCM here is 16-bit little-endian mono.
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json.Nodes;

namespace LiveTranslate.StandIn;

internal static class RealtimeAudio
{
    /// <summary>Linear-interpolation resampling; equal rates return the samples unchanged.</summary>
    public static byte[] Resample(ReadOnlySpan<byte> pcm, int fromRate, int toRate)
    {
        var count = pcm.Length / 2;
        if (count == 0) return [];
        if (fromRate == toRate) return pcm[..(count * 2)].ToArray();
        var outputCount = (int)((long)count * toRate / fromRate);
        var output = new byte[outputCount * 2];
        for (var index = 0; index < outputCount; index++)
        {
            var position = (double)index * fromRate / toRate;
            var left = (int)position;
            var right = Math.Min(left + 1, count - 1);
            var fraction = position - left;
            var value = Sample(pcm, left) * (1 - fraction) + Sample(pcm, right) * fraction;
            BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(index * 2), (short)Math.Round(value));
        }
        return output;
    }

    /// <summary>
    /// One tone per word, its pitch taken from the word's characters and its length from the
    /// word's length, then a short gap; speed above 1 shortens both.
    /// </summary>
    public static byte[] Speak(IReadOnlyList<string> words, int rate, double speed)
    {
        speed = double.IsFinite(speed) && speed > 0 ? Math.Clamp(speed, 0.25, 4) : 1;
        using var output = new MemoryStream();
        Span<byte> sample = stackalloc byte[2];
        foreach (var word in words)
        {
            var frequency = 200 + word.Sum(character => (int)character) % 400;
            var toneSamples = (int)(rate * (0.05 + 0.06 * word.Length) / speed);
            var gapSamples = (int)(rate * 0.05 / speed);
            for (var index = 0; index < toneSamples + gapSamples; index++)
            {
                var value = index < toneSamples ? 6000 * Math.Sin(2 * Math.PI * frequency * index / rate) : 0;
                BinaryPrimitives.WriteInt16LittleEndian(sample, (short)value);
                output.Write(sample);
            }
        }
        return output.ToArray();
    }

    /// <summary>Splits PCM into pieces of at most the given duration, each whole samples.</summary>
    public static IEnumerable<byte[]> Chunks(byte[] pcm, int rate, int milliseconds)
    {
        var size = Math.Max(2, rate * milliseconds / 1000 * 2);
        for (var offset = 0; offset < pcm.Length; offset += size)
            yield return pcm[offset..Math.Min(pcm.Length, offset + size)];
    }

    public static string Seconds(long samples, int rate) =>
        (samples / (double)rate).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Reads "rate=N" from a MIME type such as "audio/pcm;rate=16000".</summary>
    public static int? RateFromMimeType(string? mimeType)
    {
        foreach (var part in (mimeType ?? "").Split(';', StringSplitOptions.TrimEntries))
            if (part.StartsWith("rate=", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(part[5..], NumberStyles.None, CultureInfo.InvariantCulture, out var rate) && rate > 0)
                return rate;
        return null;
    }

    private static double Sample(ReadOnlySpan<byte> pcm, int index) =>
        BinaryPrimitives.ReadInt16LittleEndian(pcm[(index * 2)..]);
}

/// <summary>
/// Decodes base64 PCM chunks into whole 16-bit samples, holding back a trailing odd byte until
/// the next chunk.
/// </summary>
internal sealed class RealtimePcmInput
{
    private byte? carry;

    public bool HoldsHalfSample => carry is not null;

    public void Clear() => carry = null;

    /// <summary>Null when the text is not valid base64.</summary>
    public byte[]? Take(string? base64)
    {
        byte[] decoded;
        try { decoded = Convert.FromBase64String(base64 ?? ""); }
        catch (FormatException) { return null; }
        var joined = carry is { } held ? [held, .. decoded] : decoded;
        carry = joined.Length % 2 == 1 ? joined[^1] : null;
        return joined[..(joined.Length - joined.Length % 2)];
    }
}

/// <summary>Small helpers for reading the JSON events the clients send.</summary>
internal static class RealtimeJson
{
    public static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>The first item of a JSON array, or null for an empty array or any other value.</summary>
    public static JsonNode? First(JsonNode? node) => node is JsonArray { Count: > 0 } array ? array[0] : null;

    public static double? Number(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<double>(out var number) ? number : null;

    /// <summary>Copies every field of the update into the target, merging nested objects.</summary>
    public static void Merge(JsonObject target, JsonObject update)
    {
        foreach (var (name, value) in update)
        {
            if (value is JsonObject nested && target[name] is JsonObject existing) Merge(existing, nested);
            else target[name] = value?.DeepClone();
        }
    }

    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..20];
}
