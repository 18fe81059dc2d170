/*
 * Turns session, audio-health and source-selection state into what the main view shows: source
 * icons, status labels and colors, failure titles and messages, processing-timing text and Chrome
 * bridge estimates. Most values are computed properties with no backing field, so
 * NotifyAudioSourcePresentation raises change notifications for them whenever their inputs move.
 * The presented source type comes from a capture-fixture override first, then from the session's
 * input reservation, then from the saved selection. RecordingSessionChanged reacts to session
 * updates by starting or finishing automatic recordings. The fixture methods, guarded by a
 * command-line flag, put the model into fixed states for UI captures.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using NAudio.Wave;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private void RecordingSessionChanged(SessionUpdate update)
    {
        // A terminal state whose local cleanup failed, or one that leaves the session or audio
        // router needing a restart, only refreshes commands. It neither starts nor finishes a
        // recording here, so an open recording stays open until the restart path handles it.
        if (update.State is SessionState.Stopped or SessionState.Faulted &&
            (update.FailureOrigin == SessionFailureOrigin.Cleanup ||
             session.RequiresRestart || audioInputs.RequiresRestart))
        {
            RefreshRecordingCommands();
            return;
        }
        // Only a Faulted update clears the automatic archive id; a clean Stopped keeps it for the
        // finishing path.
        if (update.State is SessionState.Faulted)
        {
            automaticRecordingArchiveId = Guid.Empty;
        }
        // An automatic recording starts once the session runs (the coordinator lists recording
        // streams only then), only when none is open, recording is allowed and no AI test is
        // running. The task is kept so later code can wait for the start to finish.
        if (update.State is SessionState.Running or SessionState.PartiallyRunning &&
            recordingGeneration is null && IsRecordingAllowed && !IsAiTestActive)
        {
            recordingStartTask = StartAutomaticRecordingAsync();
        }

        // Updates from an older generation are ignored, so a late stop of an earlier session
        // cannot close a newer recording. With recordingGeneration 5, a Stopped update of
        // generation 4 does nothing, while a Faulted update of generation 5 finishes the
        // recording. The finish task is not awaited.
        if (recordingGeneration is { } generation &&
            update.Generation >= generation &&
            update.State is SessionState.Stopped or SessionState.Faulted)
        {
            _ = FinishRecordingAsync();
        }

        // Commands are refreshed on every path, since any of the steps above can change what is
        // enabled.
        RefreshRecordingCommands();
    }

    /// <summary>
    /// Accepts a processing snapshot only when it describes this exact source (same selection and
    /// capture identity), its native format equals the reported capture format, and its canonical
    /// format is mono signed 16-bit little-endian PCM.
    /// </summary>
    private static bool ConversionSnapshotMatches(
        AudioInputSourceDescriptor source,
        AudioSourceProcessingSnapshot? processing,
        PcmFormat? captureFormat)
    {
        if (processing is null ||
            processing.Source.Selection != source.Selection ||
            processing.Source.CaptureIdentity != source.CaptureIdentity ||
            processing.NativeFormat != captureFormat ||
            processing.CanonicalFormat is not
            {
                Channels: 1,
                Encoding: PcmEncoding.Signed16LittleEndian
            })
        {
            return false;
        }

        // A format that fails Validate with ArgumentOutOfRangeException counts as a mismatch
        // instead of escaping into the presentation code; any other exception type still
        // propagates.
        try
        {
            processing.NativeFormat.Validate();
            processing.CanonicalFormat.Validate();
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the update's processing snapshot only when it matches the update's own source and
    /// capture format, and null otherwise, so diagnostics from a different or replaced source are
    /// never shown. A health update without a source also yields null.
    /// </summary>
    private static AudioSourceProcessingSnapshot? MatchedSourceProcessing(
        SessionAudioHealthUpdate update)
    {
        var source = update.Health.Source;
        return source is not null &&
            ConversionSnapshotMatches(source, update.SourceProcessing, update.CaptureFormat)
                ? update.SourceProcessing
                : null;
    }

    /// <summary>
    /// For a Chrome tab, the name the bridge delivered is preferred, but only when both its
    /// selection and capture identity match the descriptor, so a tab shared later is never named
    /// for an older one. Other sources use their own name, and a null source falls back to the
    /// session microphone name.
    /// </summary>
    private string DiagnosticSourceDisplayName(
        AudioInputSourceDescriptor? source)
    {
        if (source?.Selection?.Type is AudioInputSourceType.ChromeTab &&
            chromeInput.SharedSource is { } deliveredSource &&
            deliveredSource.Selection == source.Selection &&
            deliveredSource.CaptureIdentity == source.CaptureIdentity)
        {
            return deliveredSource.DisplayName;
        }
        return source?.DisplayName ?? SessionMicrophoneName;
    }

    /// <summary>
    /// Rewrites the device row of the metrics list in place by index, which raises a collection
    /// change for that row only. A row that already shows the current name is skipped; the first
    /// row that needs the change is replaced, notified once, and the loop stops.
    /// </summary>
    private void RefreshChromeDiagnosticDisplayName()
    {
        var source = audioHealthSnapshot?.Health.Source;
        if (source?.Selection?.Type is not AudioInputSourceType.ChromeTab)
        {
            return;
        }
        var name = DiagnosticSourceDisplayName(source);
        for (var index = 0; index < AudioInputMetrics.Count; index++)
        {
            var row = AudioInputMetrics[index];
            if (row.Name != "Thiết bị" || row.Value == name)
            {
                continue;
            }
            AudioInputMetrics[index] = row with { Value = name };
            NotifyAudioHealthPresentation();
            return;
        }
    }

    /// <summary>
    /// Timing counts as qualified only with 16 to 128 samples in the window, a timestamp, and
    /// finite percentiles where p50 is at least 0 and p95 is at least p50. A window of 12 fails,
    /// and so do p50 3.2 with p95 2.9.
    /// </summary>
    private static bool HasQualifiedSourceProcessingTiming(
        AudioSourceProcessingSnapshot? processing)
    {
        return processing is
        {
            ProcessingWindowSamples: >= 16 and <= 128,
            ProcessingTimestamp: not null,
            ProcessingP50Ms: { } p50,
            ProcessingP95Ms: { } p95
        } &&
               double.IsFinite(p50) &&
               double.IsFinite(p95) &&
               p50 >= 0 &&
               p95 >= p50;
    }

    /// <summary>
    /// Three outcomes: null gives the undetermined text, qualified timing gives "p50/p95 ms ·
    /// count" with two decimals (1.234, 4.5 and 64 give "1.23/4.50 ms · 64 lượt"), and anything
    /// else gives the not-enough-valid-samples text.
    /// </summary>
    private static string SourceProcessingTimingLabel(
        AudioSourceProcessingSnapshot? processing)
    {
        if (processing is null)
        {
            return "Chưa xác định";
        }
        return HasQualifiedSourceProcessingTiming(processing)
            ? $"{processing.ProcessingP50Ms:0.00}/{processing.ProcessingP95Ms:0.00} ms · {processing.ProcessingWindowSamples} lượt"
            : "Chưa đủ mẫu hợp lệ";
    }

    /// <summary>
    /// A capture-fixture type, when set, overrides the real selection for every presented value
    /// built on this.
    /// </summary>
    private AudioInputSourceType PresentedSelectedSourceType =>
        audioSourcePresentationCaptureType ?? SelectedAudioInputSourceType;

    /// <summary>
    /// While a session holds an input reservation, its source type wins over the current selection,
    /// so the live view keeps describing the source actually in use even if the chooser changes.
    /// </summary>
    private AudioInputSourceType PresentedSessionSourceType =>
        sessionInputReservation?.Selection.Source.Selection.Type ??
        PresentedSelectedSourceType;

    private bool PresentedSessionIsMicrophone =>
        PresentedSessionSourceType == AudioInputSourceType.Microphone;

    /// <summary>
    /// Unknown enum values fall to a generic audio-source label instead of throwing.
    /// </summary>
    private static string SourceFailureKind(AudioInputSourceType type) => type switch
    {
        AudioInputSourceType.Microphone => "Microphone",
        AudioInputSourceType.PhysicalInputDevice => "Thiết bị đầu vào",
        AudioInputSourceType.ApplicationLoopback => "Âm thanh ứng dụng",
        AudioInputSourceType.SystemLoopback => "Âm thanh hệ thống",
        AudioInputSourceType.ChromeTab => "Âm thanh tab Chrome",
        _ => "Nguồn âm thanh"
    };

    internal string AudioInputFailureTitle =>
        SourceFailureKind(PresentedSessionSourceType) + " bị ngắt";

    /// <summary>
    /// Every type other than PhysicalInputDevice is worded as a microphone.
    /// </summary>
    private static string PhysicalInputKind(AudioInputSourceType type) => type switch
    {
        AudioInputSourceType.PhysicalInputDevice => "Thiết bị đầu vào",
        _ => "Microphone"
    };
    /// <summary>
    /// The recovery sentence depends on context: deviceTest wins over sessionHeld, and with neither
    /// set the user is told to select the device again.
    /// </summary>
    private static string PhysicalInputLossMessage(
        AudioInputSourceType type,
        string name,
        bool sessionHeld = false,
        bool deviceTest = false)
    {
        var recovery = deviceTest
            ? "Hãy kiểm tra kết nối trước khi test lại."
            : sessionHeld
                ? "Hãy kết nối lại đúng thiết bị để tiếp tục; dừng phiên trước khi chọn nguồn khác."
                : "Hãy chọn lại thiết bị.";
        return $"{PhysicalInputKind(type)} {name} đã mất kết nối. {recovery}";
    }
    private static string PreviewSourceLabel(AudioInputSourceType type) => type switch
    {
        AudioInputSourceType.Microphone => "microphone",
        AudioInputSourceType.PhysicalInputDevice => "thiết bị đầu vào",
        AudioInputSourceType.ApplicationLoopback => "ứng dụng Windows",
        AudioInputSourceType.SystemLoopback => "âm thanh hệ thống",
        AudioInputSourceType.ChromeTab => "tab Chrome",
        _ => "nguồn âm thanh"
    };

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the last clause is (Chrome disconnected before
    /// capture closed AND no recovery pending); any other true flag alone is enough to require a
    /// restart.
    /// </summary>
    private bool AudioCleanupRequiresRestart =>
        audioInputs.RequiresRestart || chromeInput.RequiresRestart ||
        localSessionCleanupUncertain || session.RequiresRestart ||
        ChromeDisconnectedBeforeCaptureClosed && !ChromeCaptureRecoveryPending;

    internal (string Title, string Message) PreviewSourceError(AudioInputSourceType type)
    {
        return PreviewSourceErrorForState(type,
            AudioCleanupRequiresRestart);
    }

    /// <summary>
    /// Acts only while the open alert carries the Chrome restart title. It then recomputes the text
    /// from current state, so once restart is no longer required the same alert switches to the
    /// ordinary Chrome guidance.
    /// </summary>
    internal void RefreshChromePreviewFailureGuidance()
    {
        if (!IsErrorAlertOpen || ErrorAlertTitle != PreviewSourceErrorForState(
                AudioInputSourceType.ChromeTab, true).Title)
        {
            return;
        }

        var strings = PreviewSourceError(AudioInputSourceType.ChromeTab);
        ShowErrorAlert(strings.Title, strings.Message);
    }

    /// <summary>
    /// Static and driven by an explicit flag, so callers can also build the restart variant for
    /// title comparison without consulting live state.
    /// </summary>
    internal static (string Title, string Message) PreviewSourceErrorForState(
        AudioInputSourceType type,
        bool requiresRestart)
    {
        return type switch
        {
            AudioInputSourceType.ChromeTab => requiresRestart
                ? ("Cần khởi động lại ZenleLor",
                    "Chưa xác nhận đã đóng nguồn âm thanh Chrome cũ. Hãy thoát và mở lại ZenleLor, rồi mở tiện ích trên tab muốn dùng và chọn “Chia sẻ âm thanh tab này”.")
                : ("Không thể kiểm tra tab Chrome", "Kiểm tra tiện ích đã kết nối và tab đã chọn còn mở. Nếu vừa Reload tiện ích, hãy chờ kết nối lại, mở tiện ích trên tab muốn dùng và chọn “Chia sẻ âm thanh tab này”, rồi chọn nguồn trên App để thử lại."),
            AudioInputSourceType.Microphone => ("Không thể kiểm tra microphone",
                "Không thể thu microphone đã chọn. Kiểm tra kết nối và quyền truy cập microphone."),
            AudioInputSourceType.PhysicalInputDevice => ("Không thể kiểm tra thiết bị đầu vào",
                "Không thể thu thiết bị đầu vào đã chọn. Kiểm tra kết nối và cấu hình thiết bị."),
            AudioInputSourceType.ApplicationLoopback => ("Không thể kiểm tra âm thanh ứng dụng",
                "Kiểm tra ứng dụng còn chạy và Windows hỗ trợ thu âm thanh theo ứng dụng."),
            AudioInputSourceType.SystemLoopback => ("Không thể kiểm tra âm thanh hệ thống",
                "Không thể thu âm thanh hệ thống hoặc xác nhận loại âm thanh ZenleLor. Kiểm tra nguồn đã chọn trước khi thử lại."),
            _ => ("Không thể kiểm tra nguồn âm thanh",
                "Kiểm tra nguồn âm thanh đã chọn trước khi thử lại.")
        };
    }

    /// <summary>
    /// These are icon keys for the view, with "wave" as the fallback for unknown types.
    /// </summary>
    private static string SourceIcon(AudioInputSourceType type) => type switch
    {
        AudioInputSourceType.Microphone => "microphone",
        AudioInputSourceType.PhysicalInputDevice => "adjustments",
        AudioInputSourceType.ApplicationLoopback => "device",
        AudioInputSourceType.SystemLoopback => "speaker",
        AudioInputSourceType.ChromeTab => "globe",
        _ => "wave"
    };

    public string SelectedAudioInputIcon => SourceIcon(PresentedSelectedSourceType);

    /// <summary>
    /// Checks run in priority order and the first match wins; a capture fixture always shows the
    /// illustration state. A running session that is both paused and disconnected shows
    /// disconnected, because that check comes first.
    /// </summary>
    private (string Label, string Color) HomeAudioInputStatus
    {
        get
        {
            if (audioSourcePresentationCaptureType is not null) return ("Minh họa", "#576D8D");
            if (IsAudioDevicesLoading || IsConfigurationLoading || IsAudioInputDiscoveryBusy) return ("Đang tải nguồn", "#0878F9");
            if (SelectedAudioInputSource is not { } saved) return ("Chưa chọn nguồn", "#576D8D");
            if (AudioCleanupRequiresRestart) return ("Cần khởi động lại", "#D92344");
            // Waiting for Chrome to reconnect is checked before the general session restart, so a
            // reconnect in progress is not reported as needing a restart.
            if (saved.Type is AudioInputSourceType.ChromeTab && ChromeDisconnectedBeforeCaptureClosed) return ("Đang chờ kết nối lại", "#B7791F");
            if (SessionNeedsRestart) return ("Cần khởi động lại", "#D92344");
            if (IsMicTestActive) return ("Đang kiểm tra", "#0878F9");
            if (IsStartRequestBusy || IsSourceMicrophoneLoading || IsChromeBridgeBusy) return ("Đang kết nối", "#0878F9");
            if (IsRunning && IsSessionMicrophoneDisconnected) return ("Đã ngắt kết nối", "#D92344");
            if (IsRunning && IsPaused) return ("Tạm dừng", "#576D8D");
            if (IsRunning && IsSessionMicrophoneMuted) return ("Đã tắt đầu vào", "#576D8D");
            // An active capture owner shows capturing even if the saved source would otherwise
            // test as unavailable.
            if (audioInputs.HasCaptureOwner) return ("Đang thu âm", "#14A86E");
            if (!IsSavedAudioInputAvailable()) return ("Không khả dụng", "#D92344");
            // A Chrome tab that is available but not capturing is shown as not yet recording, not
            // as ready, since it still needs a tab to be shared.
            return saved.Type is AudioInputSourceType.ChromeTab
                ? ("Chưa thu âm", "#576D8D")
                : ("Sẵn sàng", "#14A86E");
        }
    }

    /// <summary>
    /// Each of these two getters evaluates the whole priority chain again.
    /// </summary>
    public string HomeAudioInputStatusLabel => HomeAudioInputStatus.Label;
    public string HomeAudioInputStatusColor => HomeAudioInputStatus.Color;

    /// <summary>
    /// Only the microphone gets the filled hero variant; other types reuse the plain selected icon.
    /// </summary>
    public string SelectedAudioInputHeroIcon =>
        PresentedSelectedSourceType is AudioInputSourceType.Microphone
            ? "microphoneFilled"
            : SelectedAudioInputIcon;

    public string SessionAudioInputIcon => SourceIcon(PresentedSessionSourceType);
    public string SessionAudioInputHeroIcon => "microphoneFilled";
    public string LiveAudioInputHeading => SourceLanguage;
    /// <summary>
    /// Pulsing needs input levels to be accepted and a running, unpaused, loaded, unmuted and
    /// connected input; the capture fixture turns input levels off, which keeps this false.
    /// </summary>
    public bool IsSourceMicrophonePulsing =>
        acceptsInputLevel && IsRunning && !IsPaused &&
        !IsSourceMicrophoneLoading && !IsSessionMicrophoneMuted &&
        !IsSessionMicrophoneDisconnected;

    public string AiTestAudioInputDescription =>
        "Đang kiểm tra " + PreviewSourceLabel(PresentedSessionSourceType) + ", bản dịch AI và thiết bị phát.";

    public string AiTestAudioInputTypeLabel => PresentedSessionSourceType switch
    {
        AudioInputSourceType.Microphone => "Microphone",
        AudioInputSourceType.PhysicalInputDevice => "Thiết bị đầu vào",
        AudioInputSourceType.ApplicationLoopback => "Ứng dụng Windows",
        AudioInputSourceType.SystemLoopback => "Âm thanh hệ thống",
        AudioInputSourceType.ChromeTab => "Chrome Tab",
        _ => "Nguồn âm thanh"
    };

    /// <summary>
    /// Disconnected takes precedence over connecting, which takes precedence over the live source
    /// status.
    /// </summary>
    public string AiTestAudioInputStatusLabel => IsSessionMicrophoneDisconnected
        ? SessionAudioInputDisconnectedLabel
        : IsSourceMicrophoneLoading ? "Đang kết nối" : LiveSourceStatusLabel;

    /// <summary>
    /// Microphones and physical input devices share the generic device-lost label.
    /// </summary>
    public string SessionAudioInputDisconnectedLabel => PresentedSessionSourceType switch
    {
        AudioInputSourceType.ChromeTab => "Tab Chrome đã ngắt kết nối",
        AudioInputSourceType.ApplicationLoopback => "Ứng dụng đã ngắt kết nối",
        AudioInputSourceType.SystemLoopback => "Nguồn hệ thống đã ngắt kết nối",
        _ => "Mất kết nối thiết bị"
    };
    /// <summary>
    /// Throws unless the process was started with the --capture-ui argument, so these fixtures
    /// cannot alter a normal session.
    /// </summary>
    internal void SetAudioSourcePresentationCaptureFixture(
        AudioInputSourceType type,
        bool deviceTest = false)
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
        {
            throw new InvalidOperationException("Synthetic capture only.");
        }

        // Health is reset to an idle state with input levels off, so the pulse and
        // meters stay still in captures.
        SetAudioHealthCaptureFixture(LiveTranslate.Core.AudioHealthState.Unknown,
            deviceTest);
        acceptsInputLevel = false;
        audioSourcePresentationCaptureType = type;
        // The name is built from the enum member name, for example "ChromeTab (mô phỏng)".
        SessionMicrophoneName = $"{type} (mô phỏng)";
        SourceTranscript = "KIỂM THỬ BỐ CỤC · nguồn mô phỏng, không capture hoặc provider thật.";
        IsSessionMicrophoneMuted = false;
        IsSessionMicrophoneDisconnected = false;
        IsPauseConfirmationOpen = false;
        NotifyAudioSourcePresentation();
    }

    /// <summary>
    /// Builds a pending selection with a fixed identifier and the given profile, derives the saved
    /// source from it, clears health presentation and closes diagnostics, so the view shows a
    /// chosen source with no measurements yet.
    /// </summary>
    internal void SetPendingDiagnosticsCaptureFixture(
        AudioInputSourceType type,
        AudioSourceProcessingProfile profile)
    {
        SetAudioSourcePresentationCaptureFixture(type);
        selectedAudioInputSelection = new(type, "synthetic-pending-source", profile);
        savedAudioInputSource = SavedAudioInputSource.FromSelection(selectedAudioInputSelection);
        ClearAudioHealthPresentation();
        IsAudioDiagnosticsOpen = false;
        NotifyAudioSourcePresentation();
    }

    /// <summary>
    /// These properties are computed and raise no change events of their own; a new presentation
    /// property built on the presented source type has to be added to this list or the view will
    /// not refresh it.
    /// </summary>
    private void NotifyAudioSourcePresentation()
    {
        foreach (var name in new[]
        {
            nameof(SelectedAudioInputIcon), nameof(SelectedAudioInputHeroIcon),
            nameof(SessionAudioInputIcon), nameof(SessionAudioInputHeroIcon),
            nameof(LiveAudioInputHeading), nameof(SessionAudioInputDisconnectedLabel),
            nameof(SelectedAudioInputLabel), nameof(HomeAudioInputStatusLabel),
            nameof(HomeAudioInputStatusColor), nameof(MicrophoneActionLabel),
            nameof(LiveSourceStatusLabel), nameof(AiTestAudioInputDescription),
            nameof(AiTestAudioInputTypeLabel), nameof(AiTestAudioInputStatusLabel),
            nameof(LiveSourceHeading), nameof(AudioHealthMicrophoneLabel),
            nameof(IsChromeOriginalAudioOptionVisible), nameof(AudioHealthSourceIcon),
            nameof(AudioHealthSourceTypeLabel)
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Only Microphone and PhysicalInputDevice are accepted; every other type throws.
    /// </summary>
    internal void SetPhysicalInputLossCaptureFixture(AudioInputSourceType type)
    {
        if (type is not (AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice))
        {
            throw new ArgumentOutOfRangeException(nameof(type));
        }
        SetAudioSourcePresentationCaptureFixture(type);
        // Paused plus disconnected reproduces the session-held loss state, which is why the
        // message uses sessionHeld.
        IsPaused = true;
        IsSessionMicrophoneDisconnected = true;
        ShowErrorAlert("Mất kết nối thiết bị",
            PhysicalInputLossMessage(type, SessionMicrophoneName, sessionHeld: true));
    }

    /// <summary>
    /// Both cleanup flags are cleared before the Faulted state is applied, so a leftover
    /// Cleanup-origin fixture does not push this one into the restart path.
    /// </summary>
    internal void SetSessionFailureCaptureFixture(
        AudioInputSourceType type,
        SessionFailureOrigin origin)
    {
        SetAudioSourcePresentationCaptureFixture(type);
        localSessionCleanupUncertain = false;
        sessionCleanupUnconfirmed = false;
        // The message is picked by origin, and for AudioInput also by type: a Chrome tab gets the
        // closed-tab text, while other types get the source-lost text.
        ApplySessionState(new SessionUpdate(sessionGeneration,
            SessionState.Faulted,
            origin == SessionFailureOrigin.AudioInput
                ? type == AudioInputSourceType.ChromeTab
                    ? "Tab Chrome đang sử dụng đã đóng."
                    : "Nguồn âm thanh đã ngắt. Phiên dịch đã dừng; hãy kiểm tra và chọn lại nguồn trước khi bắt đầu phiên mới."
                : "Không xác nhận được việc đóng thiết bị hoặc kết nối dịch. Hãy khởi động lại ứng dụng trước khi mở phiên mới.")
        {
            FailureOrigin = origin
        });
        // The prefix is added after the state is applied, so it sits in front of whatever label
        // the state produced.
        SessionStateLabel = "MÔ PHỎNG GIAO DIỆN · " + SessionStateLabel;
    }

    /// <summary>
    /// Drops the unconfirmed cleanup that a Cleanup-origin failure fixture leaves, so the next
    /// capture script does not start in the restart state.
    /// </summary>
    internal void ClearSessionFailureCaptureFixture()
    {
        localSessionCleanupUncertain = false;
        sessionCleanupUnconfirmed = false;
        NotifyAudioInputChooserCommands();
        NotifyChromeOriginalAudio();
    }

    internal void SetInputStartupFailureCaptureFixture(
        AudioInputSourceType type,
        bool cleanup = false,
        bool unsupported = false,
        bool formatUnsupported = false)
    {
        SetAudioSourcePresentationCaptureFixture(type);
        IsRunning = false;
        CurrentPage = "Cấu hình phiên";
        StartErrorMessages.Clear();
        // formatUnsupported wins over unsupported; with neither set the cause is a plain
        // IOException.
        Exception cause = formatUnsupported
            ? new AudioInputFormatUnsupportedException(new ArgumentException("PRIVATE format detail"))
            : unsupported
                ? new AudioInputUnsupportedException(type, "PRIVATE driver detail", new IOException("PRIVATE cause"))
                : new IOException("PRIVATE driver detail");
        // The wrapped startup exception goes through the same known-message mapping as a real
        // start failure.
        StartErrorMessages.Add(KnownAudioInputStartupMessage(new AudioInputStartupException(
            type,
            "Microsoft Teams — ứng dụng hội nghị khách hàng và trao đổi nghiệp vụ",
            cause,
            sessionCleanupUncertain: cleanup)));
        IsStartErrorAlertOpen = true;
    }

    internal void SetHomeFooterCaptureFixture(
        string mode,
        bool longAccount,
        bool connected,
        AudioInputSourceType sourceType = AudioInputSourceType.Microphone,
        AiProvider? provider = null)
    {
        SetAudioSourcePresentationCaptureFixture(sourceType);
        IsRunning = false;
        CurrentPage = "Cấu hình phiên";
        SessionStateLabel = "MÔ PHỎNG GIAO DIỆN · footer";
        if (longAccount)
        {
            AccountDisplayName = "Lê Hoàng Bảo Khánh — tên tài khoản kiểm thử dài";
            AccountUsername = "long.synthetic.account.for.layout@example.invalid";
        }
        // Setting the model with this flag raised, and the previous value restored in finally,
        // keeps the flag correct even when Single throws because the mode id is missing or
        // duplicated.
        var previous = applyingAccountTranslationMode;
        applyingAccountTranslationMode = true;
        try
        {
            SelectedTranslationModel = TranslationModels.Single(item => item.Id == mode);
        }
        finally
        {
            applyingAccountTranslationMode = previous;
        }
        if (provider is not null)
        {
            // The same save-and-restore pattern wraps the provider change, and it is skipped
            // entirely when no provider is given.
            var previousLoading = loadingSavedConfiguration;
            loadingSavedConfiguration = true;
            try
            {
                SelectedAiProvider = provider.Value;
            }
            finally
            {
                loadingSavedConfiguration = previousLoading;
            }
        }
        SetAccountConnectionState(
            connected ? "Đã kết nối" : "Mất kết nối",
            connected ? "#078A42" : "#B42318");
    }

    /// <summary>
    /// The age exists only while the client report is fresh and a Chrome source is present;
    /// otherwise it is null.
    /// </summary>
    private static double? ChromeClockAge(AudioHealthSnapshot health)
    {
        return health.ChromeClientReportFresh
            ? health.ChromeSource?.ClockSyncAgeLowerBoundMs(
                health.Timestamp, AudioMasterClock.Instance.Frequency)
            : null;
    }

    /// <summary>
    /// The clock estimate is displayable when the age is from 0 up to, but not including, the
    /// maximum, and both round-trip and clock offset are present.
    /// </summary>
    private static bool ChromeClockEstimateDisplayable(AudioHealthSnapshot health)
    {
        return ChromeClockAge(health) is { } age &&
            age >= 0 && age < ChromeClockEstimateMaximumAgeMs &&
            health.ChromeSource is { RoundTripMs: not null, ClockOffsetMs: not null };
    }

    /// <summary>
    /// The latency estimate is shown only when the clock is displayable, the server receive is
    /// fresh, and the browser source is valid and Active or Ready.
    /// </summary>
    private static ChromeBridgeLatencyEstimate? ChromeLatencyEstimate(
        AudioHealthSnapshot health)
    {
        var clock = AudioMasterClock.Instance;
        var matchingPayload = ChromeClockEstimateDisplayable(health) &&
            health.ChromeServerReceiveFresh &&
            health.ChromeSource is { IsValid: true } source &&
            source.State is AudioInputSourceState.Active or AudioInputSourceState.Ready &&
            // Require all browser-side facets of the same payload: an open
            // track, a running context, and no remote-close sticky fact.
            source.TrackLive == true &&
            source.AudioContextState == "running" &&
            !source.RemoteCaptureClosed &&
            source.BridgeLatencyEstimate is not null;
        // The matched latency group has a hard five-second freshness boundary.
        var estimate = matchingPayload ? health.ChromeSource!.BridgeLatencyEstimate : null;
        // Timestamps are master-clock ticks, so the age in seconds is the tick difference divided
        // by Frequency. At 10,000,000 ticks per second, 45,000,000 ticks (4.5 s) passes and
        // 50,000,000 (5.0 s) is dropped; a timestamp later than the snapshot is also dropped.
        return estimate is not null && estimate.Timestamp <= health.Timestamp &&
            (double)(health.Timestamp - estimate.Timestamp) / clock.Frequency < 5
            ? estimate
            : null;
    }

    /// <summary>
    /// Mirrors ChromeLatencyEstimate but does not require a fresh server receive, so skew can stay
    /// visible when only the client report is fresh.
    /// </summary>
    private static ChromeClockSkewEstimate? ChromeSkewEstimate(
        AudioHealthSnapshot health)
    {
        var clock = AudioMasterClock.Instance;
        var matchingPayload = ChromeClockEstimateDisplayable(health) &&
            health.ChromeSource is { IsValid: true } source &&
            // Require all browser-side facets of the same payload: an open
            // track, a running context, and no remote-close sticky fact.
            source.State is AudioInputSourceState.Active or AudioInputSourceState.Ready &&
            source.TrackLive == true &&
            source.AudioContextState == "running" &&
            !source.RemoteCaptureClosed &&
            source.ClockSkewEstimate is not null;
        // Keep the skew lower bound on the exact hard freshness boundary too.
        var estimate = matchingPayload ? health.ChromeSource!.ClockSkewEstimate : null;
        return estimate is not null && estimate.Timestamp <= health.Timestamp &&
            (double)(health.Timestamp - estimate.Timestamp) / clock.Frequency < 5
            ? estimate
            : null;
    }

    /// <summary>
    /// True only when the current health snapshot's source is a Chrome tab; a missing snapshot or
    /// source gives false.
    /// </summary>
    private bool IsChromeAudioHealth =>
        audioHealthSnapshot?.Health.Source?.Selection.Type is AudioInputSourceType.ChromeTab;

    /// <summary>
    /// These pass-throughs expose bridge state without copying it, so each read reflects the
    /// bridge's current values.
    /// </summary>
    public int? ChromeBridgePort => chromeInput.ListeningPort;
    public bool IsChromeExtensionPaired => chromeInput.IsPaired;
    public AudioInputSourceDescriptor? SharedChromeSource => chromeInput.SharedSource;
    internal ChromeAudioBridgeHost? ChromeHostForTests => chromeInput.HostForTests;
    internal Task? ChromeBridgeOperationForTests => chromeBridgeOperationCompletion;
    internal AudioInputRouter AudioInputsForTests => audioInputs;

    /// <summary>
    /// Configuring needs a signed-in, visible session, a source change that is currently allowed,
    /// an idle bridge, and no requested or pending Chrome closure.
    /// </summary>
    public bool CanConfigureChromeExtension =>
        !IsLoginVisible && currentAuthentication is not null &&
        CanChangeAudioInputSource && !IsChromeBridgeBusy &&
        !chromeClosureRequested && !chromeInput.HasPendingClosure;

    /// <summary>
    /// Unlinking adds one more rule to configuring: there must be no unsaved language changes.
    /// </summary>
    public bool CanUnlinkChromeExtension =>
        CanConfigureChromeExtension && !HasLanguageChanges;

}
