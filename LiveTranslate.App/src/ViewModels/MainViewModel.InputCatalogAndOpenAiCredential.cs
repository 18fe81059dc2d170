/*
 * Builds the audio-health metric rows for a source snapshot, refreshes the audio input chooser's
 * catalog, and supplies an OpenAI provider credential for the active backend session. The catalog
 * refresh runs discovery off the UI thread. It applies the result only if the discovery version,
 * the open chooser and the selected group are still the same when discovery finishes; otherwise it
 * disposes the new choices. The credential path holds one semaphore for the whole call. In
 * non-quick mode it also keeps per-session claim bookkeeping, which lets it hand out the current
 * secret, defer preview claims and space refreshes at least 5.1 seconds apart.
 */
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Security.Windows;
using LiveTranslate.ChromeBridge;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Lazy row sequence over the captured snapshot values, evaluated again on each enumeration.
    /// With a null source only the type, ID and method rows appear, each showing the "Chưa xác
    /// định" fallback.
    /// </summary>
    private sealed class AudioSnapshotMetricEnumerable(
        AudioInputSourceDescriptor? source,
        AudioSourceProcessingSnapshot? processing,
        PcmFormat? captureFormat) : IEnumerable<AudioHealthMetricRow>
    {
        public IEnumerator<AudioHealthMetricRow> GetEnumerator()
        {
            yield return new AudioHealthMetricRow("Loại nguồn", source?.Selection.Type.ToString() ?? "Chưa xác định");
            yield return new AudioHealthMetricRow("Source ID", source?.Selection.SourceId ?? "Chưa xác định");
            // The ASIO arm comes first, so a device whose SourceId parses as an ASIO endpoint is
            // labelled ASIO and any other device falls through to WASAPI. A ChannelCount of 2
            // reads "stereo" and any other count reads "mono". A null source makes the switch
            // value null, which reaches the default arm.
            string method = source?.Selection.Type switch
            {
                AudioInputSourceType.PhysicalInputDevice or AudioInputSourceType.Microphone
                    when AsioChannelEndpoint.TryParse(source.Selection.SourceId, out AsioChannelEndpoint endpoint)
                        => $"ASIO · {endpoint.Driver} · Đầu vào {endpoint.ChannelLabel} ({(endpoint.ChannelCount == 2 ? "stereo" : "mono")})",
                AudioInputSourceType.PhysicalInputDevice or AudioInputSourceType.Microphone => "WASAPI endpoint capture",
                AudioInputSourceType.ApplicationLoopback or AudioInputSourceType.SystemLoopback => "WASAPI process loopback",
                AudioInputSourceType.ChromeTab => "Chrome tabCapture → local bridge",
                _ => "Chưa xác định"
            };
            yield return new AudioHealthMetricRow("Capture method", method, "Phương thức của nguồn trong snapshot; không xác nhận chất lượng âm thanh hoặc tình trạng phần cứng hiện tại.");
            // Downmix and resample rows appear only when the snapshot names a source. Their
            // values are shown only when the snapshot belongs to this source and format.
            if (source?.Selection is not null)
            {
                // When the snapshot does not match, both rows show the fallback, and processing is
                // dereferenced only on the matching branch.
                bool matches = ConversionSnapshotMatches(source, processing, captureFormat);
                // Downmixed shows native → canonical channel counts; otherwise only the canonical
                // count, marked as not needed.
                yield return new AudioHealthMetricRow("Downmix", !matches ? "Chưa xác định" : processing!.Downmixed ? $"{FormatChannels(processing.NativeFormat.Channels)} → {FormatChannels(processing.CanonicalFormat.Channels)}" : $"Không cần · {FormatChannels(processing.CanonicalFormat.Channels)}", "Theo định dạng snapshot xử lý của đúng nguồn đã mở; không chứng minh waveform, chất lượng hoặc độ trễ âm học.");
                yield return new AudioHealthMetricRow("Resample", !matches ? "Chưa xác định" : processing!.Resampled ? $"{FormatSample(processing.NativeFormat.SampleRate)} → {FormatSample(processing.CanonicalFormat.SampleRate)}" : $"Không cần · {FormatSample(processing.CanonicalFormat.SampleRate)}", "Theo định dạng snapshot xử lý của đúng nguồn đã mở; không chứng minh waveform, chất lượng hoặc độ trễ âm học.");
            }
            if (source?.Selection.Type == AudioInputSourceType.ApplicationLoopback)
            {
                // The PID is shown only for an ID of exactly three colon-separated parts shaped
                // "process:<pid>:<creation>". NumberStyles.None rejects signs and whitespace, the
                // PID must be 1..int.MaxValue and the creation value must be positive. So
                // "process:1234:5678" shows 1234, while "process:0:5" or "process:1234" shows the
                // fallback.
                string[] parts = source.Selection.SourceId.Split(':');
                string processId = parts.Length == 3 && parts[0] == "process"
                    && uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint parsedPid) && parsedPid > 0 && parsedPid <= int.MaxValue
                    && long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long parsedCreation) && parsedCreation > 0
                    ? parsedPid.ToString(CultureInfo.InvariantCulture) : "Chưa xác định";
                yield return new AudioHealthMetricRow("Application · PID", processId, "PID trong định danh nguồn đã mở; không tra cứu hoặc chọn lại process hiện tại.");
                // This row is a constant, not read from the snapshot.
                yield return new AudioHealthMetricRow("Application · Loopback mode", "IncludeTargetProcessTree");
            }
            if (source?.Selection.Type == AudioInputSourceType.SystemLoopback)
            {
                // Read only from the source's SelfOutputExcluded capability flag.
                yield return new AudioHealthMetricRow("System · Self-exclusion", source.Capabilities.SelfOutputExcluded ? "Đã yêu cầu ExcludeTargetProcessTree của ZenleLor" : "Chưa xác nhận cấu hình loại âm thanh ZenleLor", "Cấu hình nguồn trong snapshot; không phải phép đo độc lập về feedback, loa hoặc chất lượng âm thanh.");
            }
        }
        /// <summary>
        /// The non-generic enumerator forwards to the generic iterator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The version and owner arguments let a newer refresh supersede this one. A late finish can
    /// neither overwrite the chooser nor clear a newer refresh's busy state.
    /// </summary>
    private async Task RefreshAudioInputCatalogAsync(AudioInputSourceType type, AudioEndpoint[] endpoints, AudioInputSelection? selected,
        string? expectedIdentity, bool requestChrome, long version, TaskCompletionSource owner)
    {
        try
        {
            // The Chrome tab directory is re-read only on request, for the Chrome group, and
            // outside the capture fixture.
            if (requestChrome && type == AudioInputSourceType.ChromeTab && !audioInputChooserCaptureFixture)
                await chromeInput.RefreshDirectoryAsync();
            // The router lists the type's sources (microphones and input devices from the device
            // list), and every group of the chooser gets its type's availability, in the order of
            // AudioInputGroups.
            var groupTypes = AudioInputGroups.Select(group => group.Type).ToArray();
            (AudioInputChoice[] choices, AudioInputSourceTypeAvailability[] availabilities) =
                await Task.Run(() => (
                    audioInputs.Discover(type, endpoints).Select(descriptor => new AudioInputChoice(descriptor)).ToArray(),
                    groupTypes.Select(ReadSourceTypeAvailability).ToArray()));
            // Discovery awaited off the UI thread, so the chooser may have moved on. The result is
            // dropped if the version was bumped, the chooser closed, another group was selected,
            // login appeared or shutdown began. The new choices are disposed because nothing else
            // holds them.
            if (version != audioInputDiscoveryVersion || !IsAudioInputChooserOpen || SelectedAudioInputGroup?.Type != type
                || IsLoginVisible || applicationShutdownTask is not null)
            {
                foreach (var stale in choices) stale.Dispose();
                return;
            }
            for (int i = 0; i < AudioInputGroups.Count; i++) AudioInputGroups[i].SetAvailability(availabilities[i]);
            ApplyLiveAudioInputChoices(choices.Select(choice => choice.Descriptor).ToArray(),
                type == AudioInputSourceType.ChromeTab ? ChromeEmptyDirectoryMessage : "Không có nguồn âm thanh khả dụng.", choices);
            // Choices that ApplyLiveAudioInputChoices did not put into AudioInputChoices are
            // disposed here.
            foreach (var fresh in choices)
                if (!AudioInputChoices.Contains(fresh)) fresh.Dispose();
            // Reselects the entry matching the previous selection; the draft becomes null when
            // none matches.
            DraftAudioInputChoice = AudioInputChoices.FirstOrDefault(choice => FreshCatalogChoiceMatches(choice, selected));
            // A null group compares as not false, so it takes the enabled branch. That branch
            // picks the message by outcome: choices found, type unsupported, empty Chrome
            // directory, no application, or no source. A disabled group shows its own unavailable
            // reason.
            AudioInputChooserMessage = SelectedAudioInputGroup?.IsEnabled != false
                ? (choices.Length > 0 ? "Chọn nguồn rồi nhấn Sử dụng nguồn."
                    : !audioInputs.Supports(type) ? $"Nguồn {PreviewSourceLabel(type)} chưa được hỗ trợ trên thiết bị hiện tại."
                    : type == AudioInputSourceType.ChromeTab ? ChromeEmptyDirectoryMessage
                    : type == AudioInputSourceType.ApplicationLoopback
                        ? "Không tìm thấy ứng dụng có âm thanh khả dụng. Mở/phát âm thanh trong ứng dụng rồi nhấn Làm mới."
                        : "Không có nguồn âm thanh khả dụng.")
                : SelectedAudioInputGroup!.UnavailableReason ?? "Loại nguồn âm thanh này chưa được hỗ trợ.";
        }
        catch (Exception)
        {
            // A failure is reported only if this refresh is still current; a stale failure is
            // swallowed.
            if (version == audioInputDiscoveryVersion && IsAudioInputChooserOpen
                && !IsLoginVisible && applicationShutdownTask is null)
            {
                audioInputDiscoveryFailed = true;
                AudioInputChooserMessage = $"Không đọc được danh sách {PreviewSourceLabel(type)}. Hãy kiểm tra nguồn và thử Làm mới.";
            }
        }
        finally
        {
            // Only the current owner clears the busy flag. The owner's task is completed on every
            // path, including stale and failed runs, so its awaiters never hang.
            if (ReferenceEquals(audioInputDiscoveryOwner, owner))
            {
                IsAudioInputDiscoveryBusy = false;
                NotifyAudioInputChooserCommands();
            }
            owner.TrySetResult();
        }
    }

    /// <summary>
    /// A null claimedScope asks for the shared credential. Otherwise the scope must start with
    /// "text:" or "speech:" and is allowed only outside quick mode.
    /// </summary>
    private async Task<string> EnsureOpenAiProviderCredentialAsync(string expectedSessionId, string? claimedScope, bool previewOnly,
        bool forceRefresh, CancellationToken token)
    {
        // If WaitAsync is cancelled it throws before the try, so Release runs only after the gate
        // was actually acquired.
        await providerCredentialRefreshGate.WaitAsync(token);
        try
        {
            TranslationAuthorizationSession? session = activeBackendSession;
            if (session is null || session.SessionId != expectedSessionId || session.AiProvider != "openai")
                throw new InvalidOperationException("Phiên Server 2 đã kết thúc hoặc thay đổi.");
            // Claim bookkeeping belongs to one session; a different session ID wipes secrets,
            // preview scopes, healthy-playback marks and the cooldown clock.
            if (TranslationMode != "quick" && contextualClaimOwner != expectedSessionId)
            {
                contextualClaimedSecrets.Clear();
                contextualPreviewScopes.Clear();
                contextualHealthyPlayback.Clear();
                contextualRefreshFinishedAt = 0L;
                contextualClaimOwner = expectedSessionId;
            }
            if (claimedScope is not null)
            {
                if (TranslationMode == "quick"
                    || (!claimedScope.StartsWith("text:", StringComparison.Ordinal) && !claimedScope.StartsWith("speech:", StringComparison.Ordinal)))
                    throw new InvalidOperationException("Phạm vi quyền chuyên ngành không hợp lệ.");
                // A repeat preview claim for the same scope is deferred unless playback was marked
                // healthy within 15 seconds. The healthy-playback key uses the scope after its
                // first five characters, so "text:abc" looks up "abc".
                if (previewOnly && contextualPreviewScopes.Contains(claimedScope)
                    && (!contextualHealthyPlayback.TryGetValue((expectedSessionId, claimedScope.Substring(5)), out long healthyAt)
                        || Stopwatch.GetElapsedTime(healthyAt) > TimeSpan.FromSeconds(15)))
                {
                    diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.credential_claim_deferred", new Dictionary<string, object?>
                    {
                        ["provider"] = "openai",
                        ["credentialRole"] = "preview",
                        ["credentialScope"] = "text",
                        ["reason"] = "primary_idle_or_recovering"
                    }, null);
                    throw new IOException("Bản xem trước nhường quyền kết nối cho bản dịch chính đang phục hồi.");
                }
                // If the current bundle resolves a secret for this scope and the caller has not
                // yet been given that exact secret (no fingerprint, or a different one), the
                // forced refresh is dropped and the current secret is handed out.
                if (ProviderCredentialBundle.TryResolve(ResolveProviderCredential(session), claimedScope, out string? currentSecret)
                    && (!contextualClaimedSecrets.TryGetValue(claimedScope, out string? claimedFingerprint)
                        || claimedFingerprint != CredentialFingerprint(currentSecret)))
                    forceRefresh = false;
            }
            // Test sessions measure expiry against the AI server clock, others against the
            // entitlement clock.
            DateTimeOffset serverNow = session.Purpose == "test" ? CurrentAiServerTime() : CurrentEntitlementServerTime();
            // A refresh happens when forced, when no expiry is known, or when expiry is within 30
            // seconds of server time. Expiry 20 s away refreshes; 40 s away does not.
            if (forceRefresh || session.ProviderCredentialExpiresAt is not { } expiresAt || expiresAt <= serverNow.AddSeconds(30))
            {
                if (claimedScope is not null && contextualRefreshFinishedAt != 0L)
                {
                    // Scoped claims keep refreshes at least 5100 ms apart. If the last one
                    // finished 2000 ms ago, a final claim waits 3100 ms, while a preview claim
                    // throws instead of waiting.
                    TimeSpan cooldown = TimeSpan.FromMilliseconds(5100) - Stopwatch.GetElapsedTime(contextualRefreshFinishedAt);
                    if (cooldown > TimeSpan.Zero)
                    {
                        diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.credential_claim_wait", new Dictionary<string, object?>
                        {
                            ["provider"] = "openai",
                            ["credentialRole"] = previewOnly ? "preview" : "final",
                            ["credentialScope"] = claimedScope.StartsWith("text:", StringComparison.Ordinal) ? "text" : "speech",
                            ["cooldownWaitMs"] = cooldown.TotalMilliseconds
                        }, null);
                        if (previewOnly) throw new IOException("Bản xem trước đang chờ lượt cấp quyền.");
                        await Task.Delay(cooldown, token);
                        // The session may have ended during the delay.
                        if (activeBackendSession?.SessionId != expectedSessionId)
                            throw new InvalidOperationException("Phiên Server 2 đã thay đổi.");
                    }
                }
                if (translationAuthorization is null)
                    throw new InvalidOperationException("Máy chủ gia hạn Server 2 chưa sẵn sàng.");
                // The refresh call needs the ID token from a valid authentication session.
                AuthenticationSession authentication = await RequireValidAuthenticationAsync(token);
                diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.credential_refresh_requested", new Dictionary<string, object?>
                {
                    ["provider"] = "openai",
                    ["sessionId"] = expectedSessionId,
                    ["credentialRole"] = claimedScope is null ? "shared" : previewOnly ? "preview" : "final",
                    ["credentialScope"] = claimedScope is null ? "shared" : claimedScope.StartsWith("text:", StringComparison.Ordinal) ? "text" : "speech"
                }, null);
                ProviderCredentialRefresh refresh;
                try
                {
                    refresh = await translationAuthorization.RefreshProviderCredentialsAsync(authentication.IdToken, expectedSessionId, token);
                }
                finally
                {
                    // The finish time is stamped even when the refresh throws, so failed refreshes
                    // also start the cooldown.
                    if (TranslationMode != "quick") contextualRefreshFinishedAt = Stopwatch.GetTimestamp();
                }
                // A cancellation that arrives after the refresh returns discards its result.
                token.ThrowIfCancellationRequested();
                // The refreshed credential is accepted only if the session is unchanged, the
                // response names this session and OpenAI, and its expiry lies after its own server
                // time.
                if (activeBackendSession?.SessionId != expectedSessionId || refresh.SessionId != expectedSessionId
                    || refresh.AiProvider != "openai" || refresh.ProviderCredentialExpiresAt <= refresh.ServerNow)
                    throw new InvalidOperationException("Máy chủ không xác nhận gia hạn phiên Server 2 hiện tại.");
                // The record copy replaces only the credential fields and server time and keeps
                // everything else from the session.
                session = session with
                {
                    ProviderCredentials = refresh.ProviderCredentials,
                    ProviderCredentialExpiresAt = refresh.ProviderCredentialExpiresAt,
                    ServerNow = refresh.ServerNow,
                    ProviderCredentialIssued = true
                };
                activeBackendSession = session;
                diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.credential_refreshed", new Dictionary<string, object?>
                {
                    ["provider"] = "openai",
                    ["sessionId"] = expectedSessionId
                }, null);
            }
            string credential = ResolveProviderCredential(session);
            if (claimedScope is not null)
            {
                contextualClaimedSecrets[claimedScope] = CredentialFingerprint(ProviderCredentialBundle.Resolve(credential, claimedScope));
                if (previewOnly) contextualPreviewScopes.Add(claimedScope);
                diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.credential_claimed", new Dictionary<string, object?>
                {
                    ["provider"] = "openai",
                    ["credentialRole"] = previewOnly ? "preview" : "final",
                    ["credentialScope"] = claimedScope.StartsWith("text:", StringComparison.Ordinal) ? "text" : "speech"
                }, null);
            }
            return credential;
        }
        finally
        {
            // Released in finally so an exception or cancellation inside the body does not leave
            // the gate held.
            providerCredentialRefreshGate.Release();
        }
    }
}
