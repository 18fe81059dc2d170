/*
 * Encodes an ASIO driver channel or stereo pair as a string id, parses such ids back strictly, and
 * tests whether two device ids claim overlapping channels. Parsing rebuilds the id and requires an
 * exact match with the input.
 */
using System.Globalization;

namespace LiveTranslate.Core;

public sealed record AsioChannelEndpoint(string Driver, bool IsInput, int Channel, int ChannelCount = 1)
{
    public const string Prefix = "asio-channel:";

    /// <summary>
    /// Driver "My Card", input, channel 0, count 2 gives asio-channel:My%20Card:in:0:2; the count
    /// suffix is omitted when it is 1.
    /// </summary>
    public string Id => Prefix + Uri.EscapeDataString(Driver)
        + ":" + (IsInput ? "in:" : "out:") + Channel.ToString(CultureInfo.InvariantCulture)
        + (ChannelCount == 1 ? "" : ":" + ChannelCount.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Labels are one-based, so a pair starting at channel 2 reads "3/4".
    /// </summary>
    public string ChannelLabel => ChannelCount == 1
        ? (Channel + 1).ToString(CultureInfo.InvariantCulture)
        : $"{Channel + 1}/{Channel + 2}";

    /// <summary>
    /// Half-open range test: channels 0–1 overlap channel 1 but not channel 2.
    /// </summary>
    public bool Overlaps(AsioChannelEndpoint other)
        => Driver == other.Driver && IsInput == other.IsInput
        && Channel < other.Channel + other.ChannelCount && other.Channel < Channel + ChannelCount;

    /// <summary>
    /// Blank ids never conflict. Two parseable ASIO ids conflict when their ranges overlap;
    /// otherwise the ids conflict only when the strings are equal.
    /// </summary>
    public static bool Conflicts(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;
        return TryParse(first, out var firstChannel) && TryParse(second, out var secondChannel) ? firstChannel!.Overlaps(secondChannel!) : first == second;
    }
    public static bool TryParse(string? id, out AsioChannelEndpoint? endpoint)
    {
        endpoint = null;
        if (id?.StartsWith(Prefix, StringComparison.Ordinal) != true) return false;
        var parts = id[Prefix.Length..].Split(':');
        // Channel must be 0–255, and a pair needs suffix 2 and a start below 255, so both channels
        // stay under 256.
        if (parts.Length is not (3 or 4) || parts[1] is not ("in" or "out")
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var channel) || channel is < 0 or >= 256
            || parts.Length == 4 && (parts[3] != "2" || channel >= 255)) return false;
        try
        {
            var driver = Uri.UnescapeDataString(parts[0]);
            if (string.IsNullOrWhiteSpace(driver) || driver.Length > 512) return false;
            var parsed = new AsioChannelEndpoint(driver, parts[1] == "in", channel, parts.Length == 4 ? 2 : 1);
            // This round-trip comparison rejects non-canonical ids, such as leading zeros or a
            // differently escaped driver name.
            if (parsed.Id != id) return false;
            endpoint = parsed;
            return true;
        }
        catch (UriFormatException) { return false; }
    }
}
