/*
 * Exercises the Chrome audio bridge end to end, with FakeExtension acting as the browser
 * extension. A host listens on a port the system chooses (Port 0) and issues a pairing code; a
 * paired extension shares a tab, whose audio arrives as frames of a ChromeTabAudioInputCatalog
 * session. The other tests cover the protocol's packet-length rule, handshake refusals, revoking a
 * pairing, the stop handshake when a share closes, and how ChromeBridgePairing stores and checks
 * its credential. The last tests cover the named-pipe and native-host route that gives the
 * extension the port and a token without any pairing code.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using static LiveTranslate.Tests.ChromeBridge.FakeExtension;

namespace LiveTranslate.Tests.ChromeBridge;

// One class, so the tests that share the per-user bootstrap pipe never run at the same time; in the
// App tests' collection, since the signed-in App opens that pipe too.
[Collection("App service roots")]
public sealed class ChromeBridgeTests
{
    /// <summary>
    /// Both pipe tests send this CONNECT message, with protocol version 1 and the extension version
    /// the pairing tests accept.
    /// </summary>
    private static readonly object Connect = new { type = "CONNECT", protocolVersion = 1, extensionVersion = "1.0.30" };

    /// <summary>
    /// Each host gets its own MemorySecretStore and a predicate that always returns true.
    /// stopTimeout is optional.
    /// </summary>
    private static ChromeAudioBridgeHost NewHost(TimeSpan? stopTimeout = null) =>
        new(_ => new MemorySecretStore(), _ => true, new ChromeBridgeOptions(Port: 0), stopTimeout);

    private static string? Type(JsonElement message) => message.GetProperty("type").GetString();

    /// <summary>
    /// Pairing must follow this order: start the host, begin pairing, connect, and hand over the
    /// code. The extension then receives PAIRED followed by AUTH_OK.
    /// </summary>
    private static async Task<FakeExtension> PairedExtensionAsync(ChromeAudioBridgeHost host)
    {
        await host.StartAsync("owner");
        var code = await host.BeginPairingAsync();
        var extension = await FakeExtension.ConnectAsync(host.ListeningPort!.Value);
        Assert.Equal("PAIRED", Type(await extension.HandshakeAsync(code.Code)));
        Assert.Equal("AUTH_OK", Type(await extension.ReceiveAsync()));
        return extension;
    }

    [Theory]
    [InlineData(1)] // Float32
    [InlineData(2)] // Int16
    public async Task Paired_extension_tab_audio_is_delivered_as_a_catalog_input_source(int encoding)
    {
        await using var host = NewHost();
        await using var extension = await PairedExtensionAsync(host);
        var streamId = await extension.ShareTabAsync(encoding);
        // Once the tab is shared, the catalog over the hub finds exactly one Chrome-tab source,
        // and it is available.
        var catalog = new ChromeTabAudioInputCatalog(host.Hub);
        var descriptor = Assert.Single(catalog.Discover(AudioInputSourceType.ChromeTab));
        Assert.True(descriptor.Capabilities.Available);

        // Starting the session makes the host tell the extension CONSUMER_STARTED.
        var session = await catalog.Create(descriptor).StartAsync(new AudioGeneration(1, 1), Timeout());
        Assert.Equal("CONSUMER_STARTED", Type(await extension.ReceiveAsync()));
        // Half-scale constant audio, so the measured level is 0.5 in either encoding.
        var pcm = encoding == 1
            ? MemoryMarshal.AsBytes(Enumerable.Repeat(0.5f, 960).ToArray().AsSpan()).ToArray()
            : MemoryMarshal.AsBytes(Enumerable.Repeat((short)16384, 960).ToArray().AsSpan()).ToArray();
        // Two 960-sample packets arrive with browser sequences 4 and 5. The session numbers its
        // frames from 0 and places samples contiguously, so the second frame starts at 960, while
        // its metadata keeps the browser's 5.
        await extension.SendAudioAsync(streamId, (byte)encoding, 4, pcm, 960);
        await extension.SendAudioAsync(streamId, (byte)encoding, 5, pcm, 960);
        var first = await session.Frames.ReadAsync(Timeout());
        var second = await session.Frames.ReadAsync(Timeout());

        Assert.Equal((0L, 1L, 960L, 960), (first!.Sequence, second!.Sequence, second.SourceSampleIndex, second.SampleCount));
        Assert.Equal((5L, AudioInputSourceType.ChromeTab), (second.SourceMetadata!.BrowserSequence, second.SourceMetadata.SourceType));
        // The hub's level is compared with 0.5 to three decimal places.
        Assert.Equal(0.5, host.Hub.SharePresentation!.Level, 3);
        // Disposal waits for the extension to confirm the stop. It is therefore started before the
        // confirmation and awaited after it.
        var stopping = session.DisposeAsync();
        await extension.ConfirmStopAsync();
        await stopping;
    }

    [Fact]
    public void Audio_packets_of_20_to_40_ms_decode_with_one_millisecond_of_slack()
    {
        var streamId = Guid.NewGuid();
        var format = new PcmFormat(48_000, 1, PcmEncoding.Signed16LittleEndian);
        ChromeBridgeAudioPacket Decode(int count) => LiveTranslateChromeBridgeProtocol.DecodeAudio(
            AudioMessage(streamId, 2, 0, new byte[count * 2], count), streamId, format);

        Assert.Equal((912, 1968), (Decode(912).SampleCount, Decode(1968).SampleCount));
        Assert.All(new[] { 911, 1969 }, count =>
            Assert.Equal("AUDIO_FORMAT_INVALID", Assert.Throws<ChromeBridgeProtocolException>(() => Decode(count)).Code));
    }

    [Theory]
    [InlineData("2.0.0", """{"type":"AUTH","token":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"}""", "VERSION_UNSUPPORTED")]
    [InlineData("1.0.30", """{"type":"AUTH","token":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"}""", "AUTH_FAILED")]
    [InlineData("1.0.30", """{"type":"PAIR","code":"12345"}""", "AUTH_FAILED")]
    [InlineData("1.0.30", """{"type":"GET_SOURCE_STATE"}""", "AUTH_REQUIRED")]
    public async Task Handshake_refusals_are_sent_as_wire_errors(string version, string second, string code)
    {
        await using var host = NewHost();
        await host.StartAsync("owner");
        await host.BeginPairingAsync();
        await using var extension = await FakeExtension.ConnectAsync(host.ListeningPort!.Value);
        // After HELLO, the second message decides the refusal. Version 2.0.0 gives
        // VERSION_UNSUPPORTED; the listed token or pair code gives AUTH_FAILED; GET_SOURCE_STATE
        // before authenticating gives AUTH_REQUIRED.
        await extension.SendAsync(new { type = "HELLO", protocolVersion = 1, extensionVersion = version });
        await extension.SendAsync(JsonDocument.Parse(second).RootElement);

        var error = await extension.ReceiveAsync();
        Assert.Equal(("ERROR", code), (Type(error), error.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Resetting_the_pairing_ends_an_open_session_as_revoked()
    {
        await using var host = NewHost();
        await using var extension = await PairedExtensionAsync(host);
        // The pairing is reset while the session is open. The next request is answered with
        // AUTH_REVOKED, and the host is no longer paired.
        await host.ResetPairingAsync();
        await extension.SendAsync(new { type = "GET_SOURCE_STATE" });

        Assert.Equal("AUTH_REVOKED", (await extension.ReceiveAsync()).GetProperty("code").GetString());
        Assert.False(host.IsPaired);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Closing_an_idle_share_waits_for_chrome_to_confirm_the_stop(bool confirm)
    {
        // The stop waits at most 300 ms. The host is not in a using block because disposing it
        // throws in the unconfirmed case.
        var host = NewHost(TimeSpan.FromMilliseconds(300));
        await using var extension = await PairedExtensionAsync(host);
        var streamId = await extension.ShareTabAsync(1);
        // The close starts before the extension answers. ConfirmStopAsync returns the stream id
        // the stop was sent for, and confirm sets whether the fake acknowledges it.
        var closing = host.Hub.CloseProducerAsync();
        Assert.Equal(streamId, await extension.ConfirmStopAsync(confirm));

        if (confirm)
        {
            await closing;
            Assert.Equal(AudioInputSourceState.Unavailable, host.Hub.Snapshot!.State);
            await host.DisposeAsync();
        }
        else
        {
            // If the stop is not confirmed, the close throws cleanup-uncertain, the host asks for
            // a restart, and disposing the host throws the same exception.
            await Assert.ThrowsAsync<AudioInputCleanupUncertainException>(() => closing);
            Assert.True(host.RequiresRestart);
            await Assert.ThrowsAsync<AudioInputCleanupUncertainException>(() => host.DisposeAsync().AsTask());
        }
    }

    [Fact]
    public async Task Pairing_stores_a_credential_that_only_its_owner_can_load()
    {
        var store = new MemorySecretStore();
        await using var pairing = new ChromeBridgePairing(store, "owner");
        await pairing.InitializeAsync();
        // Pairing with the freshly issued code yields a grant whose token is checked after
        // reloading from the same store.
        var grant = await pairing.PairAsync(Origin, 1, "1.0.30", (await pairing.BeginPairingAsync()).Code);

        await using var reloaded = new ChromeBridgePairing(store, "owner");
        await reloaded.InitializeAsync();
        // The reloaded pairing accepts the token from Origin. With ExtensionOrigin, the same token
        // is refused.
        Assert.True(await reloaded.AuthenticateAsync(Origin, 1, "1.0.30", grant!.Token));
        Assert.False(await reloaded.AuthenticateAsync(ChromeNativeMessaging.ExtensionOrigin, 1, "1.0.30", grant.Token));
        await using var otherOwner = new ChromeBridgePairing(store, "other");
        // A different owner name cannot load the credential stored for "owner".
        await Assert.ThrowsAsync<SecretStoreException>(() => otherOwner.InitializeAsync());
        await reloaded.ResetAsync();
        // Resetting the pairing clears the value in the store.
        Assert.Null(store.Value);
    }

    [Theory]
    [InlineData("chrome-extension://not-an-extension", "1.0.30", 0)]
    [InlineData(Origin, "2.0.0", 0)]
    [InlineData(Origin, "1.0.30", 2)]
    public async Task Pairing_refuses_foreign_origins_other_versions_and_spent_codes(string origin, string version, int wrongGuesses)
    {
        // The limit allows two pairing attempts.
        await using var pairing = new ChromeBridgePairing(new MemorySecretStore(), "owner", new ChromeBridgeOptions(MaximumPairingAttempts: 2));
        await pairing.InitializeAsync();
        var code = await pairing.BeginPairingAsync();
        for (var guess = 0; guess < wrongGuesses; guess++)
            await pairing.PairAsync(Origin, 1, "1.0.30", code.Code == "000000" ? "000001" : "000000");

        // In each case, pairing with the issued code returns null and leaves the pairing unpaired.
        Assert.Null(await pairing.PairAsync(origin, 1, version, code.Code));
        Assert.False(pairing.IsPaired);
    }

    [Fact]
    public async Task Bootstrap_pipe_answers_connected_with_a_token_the_extension_authenticates_with()
    {
        await using var host = NewHost();
        await host.StartAsync("owner");
        // This opens the per-user bootstrap pipe. The client connects with CurrentUserOnly.
        await host.EnableNativeConnectionAsync();
        await using var pipe = new NamedPipeClientStream(".", ChromeNativeMessaging.PipeName, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(Timeout());
        await ChromeNativeMessaging.WriteMessageAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(Connect));
        var reply = JsonDocument.Parse((await ChromeNativeMessaging.ReadMessageAsync(pipe, Timeout()))!).RootElement;
        // The pipe answers CONNECTED with the host's listening port and a token.
        Assert.Equal(("CONNECTED", host.ListeningPort), (Type(reply), reply.GetProperty("port").GetInt32()));

        await using var extension = await FakeExtension.ConnectAsync(host.ListeningPort!.Value, ChromeNativeMessaging.ExtensionOrigin);
        // Connecting from ExtensionOrigin with that token and no code is enough to get AUTH_OK.
        Assert.Equal("AUTH_OK", Type(await extension.HandshakeAsync(null, reply.GetProperty("token").GetString())));
    }

    [Fact]
    public async Task Native_host_relays_connect_to_the_app_and_its_answer_back()
    {
        await using var host = NewHost();
        await host.StartAsync("owner");
        await host.EnableNativeConnectionAsync();
        // The native host runs with the extension origin plus a trailing slash as its caller. It
        // exits with 0, relays CONNECTED, and the host becomes paired.
        var (exitCode, reply) = await NativeHost.RunAsync(ChromeNativeMessaging.ExtensionOrigin + "/", Connect);

        var answer = JsonDocument.Parse(reply!).RootElement;
        Assert.Equal((0, "CONNECTED", host.ListeningPort), (exitCode, Type(answer), answer.GetProperty("port").GetInt32()));
        Assert.True(host.IsPaired);
    }

    [Theory]
    [InlineData("chrome-extension://ponmlkjihgfedcbaponmlkjihgfedcba/", 1, null)]
    [InlineData(ChromeNativeMessaging.ExtensionOrigin + "/", 0, """{"type":"UNAVAILABLE"}""")]
    public async Task Native_host_refuses_other_callers_and_answers_unavailable_without_the_app(string origin, int exitCode, string? reply) =>
        Assert.Equal((exitCode, reply), await NativeHost.RunAsync(origin, Connect));
}
