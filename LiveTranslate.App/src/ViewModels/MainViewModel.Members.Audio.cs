using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Owner of the running microphone test; StopMicTest asks it to stop, and its ten-second
    /// deadline stops a forgotten test on its own.
    /// </summary>
    private PreviewCancellationOwner? microphonePreviewOwner;

    /// <summary>Tests sources other than endpoint inputs (Chrome tabs, application and system
    /// sound) through the input router; one instance, so each run takes a fresh generation.</summary>
    private AudioInputPreview? sourcePreview;

    /// <summary>Cancels the running speaker test tone, if any.</summary>
    private CancellationTokenSource? speakerTestCancellation;

    /// <summary>
    /// Listens to the selected source and shows its level, without a session: microphones and input
    /// devices through the device service, other sources through the input router. Without a source
    /// to test, the source's test guidance is shown.
    /// </summary>
    [RelayCommand]
    private Task StartMicTest()
    {
        if (IsMicTestActive || !microphonePreviewCompletion.IsCompleted || IsRunning || IsStartRequestBusy
            || SessionNeedsRestart || IsLoginVisible || applicationShutdownTask is not null)
        {
            return Task.CompletedTask;
        }
        var selection = SelectedAudioInputSource;
        var type = selection?.Type ?? AudioInputSourceType.Microphone;
        var endpointId = selection is { Type: AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice }
            ? selection.SourceId
            : selection is null ? SelectedMicrophone?.Id : null;
        var routed = selection is not null && endpointId is null;
        if (!routed && string.IsNullOrWhiteSpace(endpointId))
        {
            var (title, message) = PreviewSourceError(type);
            ShowErrorAlert(title, message);
            return Task.CompletedTask;
        }
        var owner = new PreviewCancellationOwner();
        microphonePreviewOwner = owner;
        MicrophoneLevel = 0;
        IsMicTestActive = true;
        diagnosticLog.Write(DiagnosticLogLevel.Debug, "audio.source_preview_started", new Dictionary<string, object?>
        {
            ["sourceType"] = type
        });
        return microphonePreviewCompletion = RunAsync();

        async Task RunAsync()
        {
            try
            {
                // Peaks arrive on the capture thread and are shown on the UI thread, only while
                // this test is still the current one.
                Action<float> report = peak => dispatchSession(() =>
                {
                    if (ReferenceEquals(microphonePreviewOwner, owner))
                    {
                        MicrophoneLevel = float.IsFinite(peak) ? Math.Clamp(peak, 0f, 1f) * 100d : 0d;
                    }
                });
                // A shared tab that is no longer capturing is asked for again, as a session start
                // does; the capture is released after the test.
                if (type == AudioInputSourceType.ChromeTab)
                {
                    preflightInputSource = SnapshotInputSelection();
                    await PrepareSelectedChromeInputAsync(false, owner.Token);
                }
                // The snapshot is taken here on the UI thread; a source that can no longer start
                // fails the test like a capture error.
                var routedSelection = routed ? SnapshotInputSelection() : null;
                await Task.Run(() => routedSelection is not null
                    ? (sourcePreview ??= new AudioInputPreview(audioInputs)).RunAsync(routedSelection, report, owner.Token)
                    : audio.TestMicrophoneAsync(endpointId!, report, owner.Token));
            }
            catch (OperationCanceledException) when (owner.Token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                diagnosticLog.Write(DiagnosticLogLevel.Warning, "audio.source_preview_failed", new Dictionary<string, object?>
                {
                    ["sourceType"] = type
                }, exception);
                if (ReferenceEquals(microphonePreviewOwner, owner) && !owner.Token.IsCancellationRequested)
                {
                    var (title, message) = PreviewSourceError(type);
                    ShowErrorAlert(title, message);
                }
            }
            finally
            {
                await ClosePreparedChromeInputAsync();
                // The deadline timer is sealed before the owner is released, so it cannot cancel a
                // disposed source.
                await owner.SealAndJoinAsync();
                owner.Dispose();
                if (ReferenceEquals(microphonePreviewOwner, owner))
                {
                    microphonePreviewOwner = null;
                    IsMicTestActive = false;
                    MicrophoneLevel = 0;
                }
            }
        }
    }

    /// <summary>
    /// Asks the running microphone test to stop; the test itself clears the active state once the
    /// device is closed, so microphonePreviewCompletion tells when it really ended.
    /// </summary>
    [RelayCommand]
    private void StopMicTest() => microphonePreviewOwner?.RequestStop();

    [RelayCommand]
    private Task ToggleMicTest()
    {
        if (IsMicTestActive)
        {
            StopMicTest();
            return Task.CompletedTask;
        }
        return StartMicTest();
    }

    /// <summary>Stops the speaker test tone and clears the testing marks of every output.</summary>
    [RelayCommand]
    private void StopSpeakerTest()
    {
        speakerTestCancellation?.Cancel();
        speakerTestCancellation = null;
        foreach (var route in Routes)
        {
            route.IsSpeakerTesting = false;
        }
        IsSpeakerTestActive = false;
    }

    /// <summary>
    /// One row of the recent audio events. Severity and category use the Vietnamese labels the
    /// event filter matches; the message names the server as the diagnostics do.
    /// </summary>
    private AudioDiagnosticEventRow AudioEventRow(AudioDiagnosticEvent item)
    {
        var category = item.Category switch
        {
            AudioDiagnosticCategory.Capture => "Thu âm",
            AudioDiagnosticCategory.AEC => "Khử tiếng vọng",
            AudioDiagnosticCategory.Output => "Đầu ra",
            AudioDiagnosticCategory.Transport => "Gửi âm thanh",
            AudioDiagnosticCategory.Device => "Thiết bị",
            AudioDiagnosticCategory.Timing => "Đồng bộ thời gian",
            _ => "Khác"
        };
        var icon = item.Severity switch
        {
            AudioHealthState.Critical or AudioHealthState.Warning => "warning",
            AudioHealthState.Good => "check",
            _ => "info"
        };
        return new AudioDiagnosticEventRow(
            item.Time.ToLocalTime().ToString("HH:mm:ss"),
            icon,
            ServerDiagnosticLabel(item.Message),
            HealthColor(item.Severity),
            category,
            StateLabel(item.Severity),
            category);
    }

    /// <summary>
    /// P50/P95 of a timing window with its sample count and span; a window that has not formed yet
    /// reads as unknown.
    /// </summary>
    private static string DurationWindowLabel(ProcessingLatencyWindowMetrics? window, string unit) =>
        window is { } value
            ? $"{value.P50Ms:0.00}/{value.P95Ms:0.00} ms · {value.Observations} {unit} · {value.SpanSeconds:0.0} s"
            : "Chưa xác định";

    /// <summary>
    /// The fresh catalog row that stands for the selection the chooser had before the refresh.
    /// </summary>
    private static bool FreshCatalogChoiceMatches(AudioInputChoice choice, AudioInputSelection? selected) =>
        selected is not null && choice.Descriptor.Selection == selected && choice.CanSelect;

    private static bool EndpointMatchesSelection(AudioEndpoint endpoint, AudioInputSelection selection) =>
        string.Equals(endpoint.Id, selection.SourceId, StringComparison.Ordinal);

    /// <summary>
    /// A device scan is applied only while it is the newest scan, for the same signed-in user and
    /// on the page it started from.
    /// </summary>
    private bool IsCurrentDeviceScan(string? uid, long version, string page) =>
        version == homeDeviceScanVersion && currentAuthentication?.UserId == uid
        && CurrentPage == page && !IsLoginVisible && applicationShutdownTask is null;

    /// <summary>
    /// Ends a change of Chrome's original-audio setting. The toggle is released and shows the
    /// state Chrome now reports; only an attempt on the source and capture stream still shown is
    /// logged as its outcome.
    /// </summary>
    private void FinishChromeOriginalAudioAttempt(
        AudioInputSelection selection, Guid? targetStream, bool succeeded, AudioInputSelection current)
    {
        SetChromeOriginalAudioUpdating(false);
        if (selection != current || chromeInput.SharePresentation?.CaptureStreamId != targetStream)
        {
            return;
        }
        diagnosticLog.Write(
            succeeded ? DiagnosticLogLevel.Information : DiagnosticLogLevel.Warning,
            succeeded ? "chrome.original_audio_changed" : "chrome.original_audio_change_failed",
            new Dictionary<string, object?> { ["enabled"] = ContinueChromeOriginalAudio });
    }
}
