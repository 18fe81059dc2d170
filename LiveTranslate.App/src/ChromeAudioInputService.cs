/*
 * Wraps a Chrome audio bridge host and exposes its pairing, tab listing, capture and sharing state
 * to the app, along with a tab-audio source catalog built on the same hub. The constructor creates
 * the host and the catalog together. ConnectAsync starts the host before any reset, automatic
 * connection or pairing, and the other members forward to the host or its hub. When no secret
 * store factory is given, each verified owner gets its own DPAPI-protected secret file.
 */
using System.Security.Cryptography;
using System.Text;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App;

/// <summary>
/// Bridges the native audio-source catalog and the browser-owned Chrome bridge.
/// </summary>
internal sealed class ChromeAudioInputService
{
    private readonly ChromeAudioBridgeHost host;

    internal ChromeAudioBridgeHost HostForTests => host;
    public IAudioInputSourceCatalog Catalog { get; }

    public int? ListeningPort => host.ListeningPort;
    public bool IsPaired => host.IsPaired;
    public bool HasPendingClosure => host.HasPendingClosure;
    public bool RequiresRestart => host.RequiresRestart;
    public bool HasProducer => host.Hub.HasProducer;
    public string? ConnectedExtensionVersion => host.ConnectedExtensionVersion;
    public AudioInputSourceDescriptor? PopupSharedSource => host.Hub.PopupSharedSource;
    public AudioInputSourceDescriptor? SharedSource => host.Hub.SharedSource;
    public ChromeSharePresentationSnapshot SharePresentation => host.Hub.SharePresentation;

    /// <summary>
    /// Returns a message only when the hub reports the selected tab as closed, and null otherwise.
    /// </summary>
    public string? ClosedTabMessage(AudioInputSelection selection) =>
        host.Hub.IsTabClosed(selection) ? "Tab Chrome đang sử dụng đã đóng." : null;

    public ChromeAudioInputService(
        Func<string, ISecretStore>? secrets,
        Func<AudioInputSelection, bool> canShare,
        ChromeBridgeOptions options,
        Func<AudioInputSelection, IAudioInputProducerLease> reserveProducer,
        bool requireDesktopCaptureRequest = true)
    {
        host = new ChromeAudioBridgeHost(
            secrets ?? CreateSecretStore, canShare, options, reserveProducer: reserveProducer,
            requireDesktopCaptureRequest: requireDesktopCaptureRequest);
        Catalog = new ChromeTabAudioInputCatalog(host.Hub);
    }

    /// <summary>
    /// Returns a pairing code only in manual mode while the host is not paired; automatic
    /// connection and an already paired host return null. A requested reset runs before the
    /// IsPaired check.
    /// </summary>
    public async Task<ChromePairingCode?> ConnectAsync(
        string verifiedOwner, bool reset, bool automaticConnection, CancellationToken token)
    {
        await host.StartAsync(verifiedOwner, token);
        if (reset)
            await host.ResetPairingAsync(token);
        // Cancellation is checked again after the start and reset, so a cancelled connect neither
        // enables the native connection nor begins pairing.
        token.ThrowIfCancellationRequested();
        if (automaticConnection)
        {
            await host.EnableNativeConnectionAsync(token);
            return null;
        }
        return host.IsPaired ? null : await host.BeginPairingAsync(token);
    }

    public void SetTranslationSessionActive(bool active) =>
        host.Hub.SetTranslationSessionActive(active);

    public Task RefreshDirectoryAsync() =>
        host.Hub.RefreshDirectoryAsync();

    public bool IsTabListed(AudioInputSelection selection) =>
        host.Hub.IsTabListed(selection);

    public async Task PrepareCaptureAsync(
        AudioInputSelection selection, bool continueOriginalAudio, CancellationToken token)
    {
        var descriptor = await host.Hub.RequestTabCaptureAsync(selection, continueOriginalAudio, token);
        if (continueOriginalAudio)
            token.ThrowIfCancellationRequested();
    }

    public async Task ClosePreparedCaptureAsync() =>
        await host.Hub.CloseProducerAsync();

    public async Task SetOriginalAudioAsync(
        AudioInputSelection selection, Guid streamId, bool enabled) =>
        await host.Hub.SetOriginalAudioAsync(selection, streamId, enabled);

    public void AllowSharingAfterConfirmedClosure() =>
        host.Hub.EnableSharing();

    public Task StopAsync() =>
        host.StopAsync();

    public Task UnlinkAsync(string verifiedOwner, CancellationToken token) =>
        host.UnlinkAsync(verifiedOwner, token);

    /// <summary>
    /// The owner text is hashed with SHA-256 into a hex fingerprint that names both the file and
    /// the protection context. The owner text therefore never appears in the path, and different
    /// owners use separate stores.
    /// </summary>
    internal static ISecretStore CreateSecretStore(string owner)
    {
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner)));
        var path = Path.Combine(
            AppRuntime.Paths.Secrets, $"chrome-{fingerprint}.dpapi");
        return new DpapiSecretStore(path, $"chrome.bridge.v1:{fingerprint}");
    }
}
