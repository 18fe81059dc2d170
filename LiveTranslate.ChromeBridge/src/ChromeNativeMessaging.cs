/*
 * Defines the identifiers and wire format shared by the native host and the bootstrap server. Each
 * message is a four-byte little-endian length followed by a JSON payload of 1 to 2048 bytes.
 * ReadMessageAsync and WriteMessageAsync enforce that bound in both directions. ParseRequest
 * accepts only an exact CONNECT object and turns it into a ChromeNativeRequest. PipeName derives a
 * per-user pipe name so each account reaches its own server, and ChromeNativeConnection carries
 * the port and token sent back.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace LiveTranslate.ChromeBridge;

public static class ChromeNativeMessaging
{
    public const string HostName = "com.rennezo.livetranslate";
    public const string ExtensionPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1l8Y/n4QhdUkMzdlZ1Ue3awm5I1/qqQz3IoMOhyVlgyEycq5rEJPDR+Zoo0MMycuP0aVRnyvgYrx+iMcPNz+kQnecWp8/DaTO9HhQBcTOA9yc/AYeNkhC3xnUruZvRCUONlq0Wz22y1GpNtvbwC7LAEoRYNHnpOXpgSoaYOGOOxikh9t6pr7xaBgSTA0a3xCubRwM6ht3MW0HuJj2KvP/XtjU/w1AErC7lwb8yb6uws3uLqpk+eO1r/QaQ+c20e0+yqwmLxw6WZKjhpFQRoNWfCOz0wKFI/MkTrMftoChwYl5NtDp3o6FDY+2P8d46zGD7sOg9hzqjgc4P8auJc7nQIDAQAB";
    public const string ExtensionId = "hghpmllnhoiglfbglimdafkbjfombiko";
    public const string ExtensionOrigin = $"chrome-extension://{ExtensionId}";
    public const int MaximumMessageBytes = 2048;

    public static string PipeName =>
        "livetranslate.chrome.bootstrap.v1." +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Environment.UserDomainName + "\\" + Environment.UserName)))[..24];

    /// <summary>
    /// An exact match against the origin with its trailing slash; null or any other string yields
    /// false.
    /// </summary>
    public static bool IsAllowedCaller(string? origin) => origin is ExtensionOrigin + "/";

    public static async Task<byte[]?> ReadMessageAsync(
        Stream stream, CancellationToken token = default)
    {
        var header = new byte[4];
        // The first byte is read alone so that a stream ending before any header returns null as a
        // clean end; ending partway through the header or the payload makes ReadExactlyAsync throw
        // EndOfStreamException instead.
        if (await stream.ReadAsync(header.AsMemory(0, 1), token).ConfigureAwait(false) == 0)
            return null;
        await stream.ReadExactlyAsync(header.AsMemory(1), token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // For example, header bytes 10 00 00 00 give a 16-byte payload; a zero length or one above
        // 2048 is rejected before any buffer is allocated.
        if (length is 0 or > MaximumMessageBytes) throw new InvalidDataException("Invalid native message length.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        return payload;
    }

    public static async Task WriteMessageAsync(
        Stream stream, ReadOnlyMemory<byte> payload, CancellationToken token = default)
    {
        // The same 1 to 2048 byte bound as reading, so the peer's reader never rejects a reply
        // this side produced.
        if (payload.Length is 0 or > MaximumMessageBytes)
            throw new InvalidDataException("Invalid native message length.");
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)payload.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(payload, token).ConfigureAwait(false);
        // Flushing after the header and payload makes the whole message visible to the peer
        // without waiting for further output.
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    internal static ChromeNativeRequest ParseRequest(ReadOnlyMemory<byte> payload)
    {
        // The expected request is a flat object, so a nesting depth of 4 is enough for it and
        // deeper input fails to parse.
        using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid native request.");
        var properties = root.EnumerateObject().ToArray();
        // The request must have exactly three properties with distinct names, so duplicates or
        // extra fields are rejected. type must be the string CONNECT, and protocolVersion a number
        // that fits an int, so 1.5 fails TryGetInt32. extensionVersion must be a string, and the
        // pair must pass the protocol compatibility check.
        if (properties.Length != 3 || properties.Select(static p => p.Name).Distinct(StringComparer.Ordinal).Count() != 3 ||
            !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "CONNECT" ||
            !root.TryGetProperty("protocolVersion", out var protocol) || protocol.ValueKind != JsonValueKind.Number ||
            !protocol.TryGetInt32(out var protocolVersion) ||
            !root.TryGetProperty("extensionVersion", out var extension) || extension.ValueKind != JsonValueKind.String ||
            !LiveTranslateChromeBridgeProtocol.Compatible(protocolVersion, extension.GetString()))
            throw new InvalidDataException("Invalid native request.");
        return new ChromeNativeRequest(protocolVersion, extension.GetString()!);
    }
}

internal sealed record ChromeNativeRequest(int ProtocolVersion, string ExtensionVersion);

public sealed class ChromeNativeConnection
{
    public ChromeNativeConnection(int port, string token) { Port = port; Token = token; }
    public int Port { get; }
    public string Token { get; }
    /// <summary>
    /// Keeps the token out of any log or string interpolation that calls ToString.
    /// </summary>
    public override string ToString() => "Chrome native connection (credential omitted)";
}
