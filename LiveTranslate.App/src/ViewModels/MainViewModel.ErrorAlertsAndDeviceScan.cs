/*
 * Handles the settings modal, the alert dialogs and audio device scanning for the shared
 * MainViewModel. Error and information alerts share one set of bound properties: a title, a
 * message list and a colour flag. The pendingMutedStart flag lets AcknowledgeAlert retry the start
 * check once the user confirms. Start failures become user-facing text by checking audio input
 * errors first, then exception types and whitelisted message prefixes. Explicit scans, the
 * synchronous load and device-change events all feed ApplyAudioDeviceSnapshot, which rebuilds the
 * device lists, restores selections, marks route status and pauses a running session on input loss
 * or total output loss.
 */
using System.Collections.ObjectModel;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// While a session is running, a start is in progress or an input selection is reserved, only
    /// the general settings page may open. Every other page is refused with an error alert.
    /// </summary>
    private void OpenSettingsModal(string page)
    {
        if (IsRunning || IsStartRequestBusy || audioInputs.HasSelectionReservation)
        {
            if (page != "Cài đặt")
            {
                ShowErrorAlert("Không thể thay đổi cấu hình", "Hãy dừng phiên trước khi thay đổi cấu hình.");
                return;
            }
        }
        SettingsModalPage = page;
        // A new language draft starts only when none is pending, so reopening the language page
        // keeps unsaved edits.
        if (page == "Ngôn ngữ" && !HasLanguageChanges) BeginLanguageDraft();
        IsSettingsModalOpen = true;
        // Fire-and-forget refresh of the translation mode policy, run only for a signed-in user on
        // the general settings page.
        if (page == "Cài đặt" && currentAuthentication is not null) _ = RefreshTranslationModePolicyCommand.ExecuteAsync(null);
    }
    [RelayCommand] private void SelectSettingsTab(string page) => OpenSettingsModal(page);
    /// <summary>
    /// Closing discards any unsaved language draft and open route editor, and stops a running mic
    /// test, so none of them outlive the modal.
    /// </summary>
    [RelayCommand] private void CloseSettingsModal()
    {
        if (HasLanguageChanges) CancelLanguageSettings();
        CancelEditor();
        StopMicTest();
        IsSettingsModalOpen = false;
    }
    [RelayCommand] private void CloseOutputLimitAlert() => IsOutputLimitAlertOpen = false;
    public ObservableCollection<string> StartErrorMessages { get; } = [];
    [RelayCommand] private void CloseStartErrorAlert() => IsStartErrorAlertOpen = false;

    /// <summary>
    /// Information alerts use the green palette and error alerts the red one. All three colour
    /// properties switch on the same IsInformationAlert flag.
    /// </summary>
    public string AlertBorderColor => IsInformationAlert ? "#B8E5C9" : "#F3C6CE";
    public string AlertBackgroundColor => IsInformationAlert ? "#ECF9F0" : "#FFF1F3";
    public string AlertIconColor => IsInformationAlert ? "#078A42" : "#D92344";
    public ObservableCollection<string> ErrorAlertMessages { get; } = [];
    /// <summary>
    /// Clears pendingMutedStart, so acknowledging an information alert never retries a start.
    /// </summary>
    internal void ShowInformationAlert(string title, string message)
    {
        IsChromeSourceFailureAlert = false;
        pendingMutedStart = false;
        IsInformationAlert = true;
        ErrorAlertTitle = title;
        ErrorAlertMessages.Clear();
        ErrorAlertMessages.Add(message);
        IsErrorAlertOpen = true;
    }
    /// <summary>
    /// Blank or whitespace messages are dropped both from the log entry and from the dialog. For
    /// example, ("T", "", "a", " ") logs "a" and shows one line. If nothing remains, one generic
    /// retry message is shown instead.
    /// </summary>
    internal void ShowErrorAlert(string title, params string[] messages)
    {
        IsChromeSourceFailureAlert = false;
        pendingMutedStart = false;
        IsInformationAlert = false;
        diagnosticLog.Write(
            DiagnosticLogLevel.Warning,
            "ui.error_displayed",
            new Dictionary<string, object?>
            {
                ["title"] = title,
                ["message"] = string.Join(" | ", messages.Where(message => !string.IsNullOrWhiteSpace(message)))
            });
        ErrorAlertTitle = title;
        ErrorAlertMessages.Clear();
        foreach (var message in messages.Where(message => !string.IsNullOrWhiteSpace(message)))
            ErrorAlertMessages.Add(message);
        if (ErrorAlertMessages.Count == 0)
            ErrorAlertMessages.Add("Không thể hoàn tất thao tác. Vui lòng thử lại.");
        IsErrorAlertOpen = true;
    }
    [RelayCommand] private void CloseErrorAlert()
    {
        IsChromeSourceFailureAlert = false;
        // Dismissing an alert that was waiting to retry a muted start also abandons any queued AI
        // test start.
        if (pendingMutedStart) pendingAiTestStart = false;
        pendingMutedStart = false;
        IsErrorAlertOpen = false;
    }
    [RelayCommand]
    private async Task AcknowledgeAlert()
    {
        // The retry decision is captured first, and pendingMutedStart is cleared before
        // CloseErrorAlert runs. That way CloseErrorAlert does not drop pendingAiTestStart, and the
        // retried start check can still see it.
        var retry = pendingMutedStart && IsErrorAlertOpen;
        pendingMutedStart = false;
        CloseErrorAlert();
        if (retry) await CheckBeforeStartAsync(true);
    }
    /// <summary>
    /// Only audio-input startup and cleanup exceptions are recorded. The cleanup flag is set either
    /// by the dedicated exception or by a startup exception whose session cleanup is uncertain.
    /// </summary>
    private void MarkInputStartupFailurePresented(Exception error)
    {
        if (error is not (AudioInputStartupException or AudioInputCleanupUncertainException)) return;
        inputStartupFailurePresented = true;
        inputStartupCleanupFailurePresented =
            error is AudioInputCleanupUncertainException
            || (error is AudioInputStartupException startup && startup.SessionCleanupUncertain);
        // An alert already open for this input failure, or its uncertain-cleanup counterpart, is
        // closed so the start-failure alert is the one that presents it.
        if (IsErrorAlertOpen
            && (ErrorAlertTitle == AudioInputFailureTitle
                || (inputStartupCleanupFailurePresented && ErrorAlertTitle == "Chưa xác nhận đóng phiên")))
        {
            CloseErrorAlert();
        }
    }
    private void ShowStartFailure(Exception error)
    {
        MarkInputStartupFailurePresented(error);
        // The first entry is the mapped failure message. A missing input source and each enabled
        // route without a playback device are then appended as extra lines, while StatusMessage
        // carries only the first entry.
        StartErrorMessages.Clear();
        var inputMessage = KnownAudioInputStartupMessage(error);
        // Order matters: audio-input messages win, then authentication, then any Server 2 (OpenAI) failure
        // gets one fixed message before exception types are checked. Only messages with known
        // prefixes are shown raw; anything else becomes a generic connection message.
        var message = inputMessage ?? error switch
        {
            AuthenticationException auth => AiProviderLabels.Message(auth.Message),
            _ when SelectedAiProvider == AiProvider.OpenAI => "Không thể bắt đầu phiên Server 2. Hãy kiểm tra cấu hình máy chủ, quyền model, quota và kết nối rồi thử lại. Máy chủ vẫn là Server 2.",
            TimeoutException => "Không khởi tạo được kết nối đến máy chủ. Vui lòng kiểm tra kết nối mạng và thử lại.",
            IOException when IsProviderConnectionError(error.Message) => "Không khởi tạo được kết nối đến máy chủ. Vui lòng kiểm tra kết nối mạng và thử lại.",
            IOException when IsPublicStartupError(error.Message) => error.Message,
            InvalidOperationException invalid when error.Message.Contains("microphone", StringComparison.OrdinalIgnoreCase) => "Microphone đã chọn không khả dụng.",
            InvalidOperationException when IsPublicStartupError(error.Message) => error.Message,
            _ when SessionNeedsRestart => "Không xác nhận được việc đóng tài nguyên của phiên trước. Hãy khởi động lại ứng dụng.",
            _ => "Không khởi tạo được kết nối đến máy chủ. Vui lòng kiểm tra kết nối mạng và thử lại."
        };
        StartErrorMessages.Add(message);
        if (SelectedAudioInputSource is null) StartErrorMessages.Add("Chưa chọn nguồn âm thanh.");
        foreach (var route in Routes.Where(route => route.Enabled && string.IsNullOrWhiteSpace(route.EndpointId)))
            StartErrorMessages.Add($"{route.Alias}: Chưa chọn thiết bị phát.");
        StatusMessage = message;
        IsStartErrorAlertOpen = true;
    }
    /// <summary>
    /// Ordinal prefix checks on provider connection messages. A match is replaced by the generic
    /// connection text instead of being shown raw.
    /// </summary>
    private static bool IsProviderConnectionError(string message) =>
        message.StartsWith("Không kết nối được Gemini", StringComparison.Ordinal) ||
        message.StartsWith("Không khởi tạo được phiên Gemini", StringComparison.Ordinal) ||
        message.StartsWith("Gemini từ chối", StringComparison.Ordinal);
    /// <summary>
    /// Prefixes of input-source messages that are shown to the user verbatim.
    /// </summary>
    private static bool IsAudioInputStartupError(string message) =>
        message.StartsWith("Nguồn âm thanh", StringComparison.Ordinal) ||
        message.StartsWith("Capture session của nguồn", StringComparison.Ordinal) ||
        message.StartsWith("Lựa chọn nguồn âm thanh", StringComparison.Ordinal) ||
        message.StartsWith("Chưa chọn nguồn âm thanh", StringComparison.Ordinal);
    /// <summary>
    /// Returns null when the error is not an audio-input startup error, so ShowStartFailure falls
    /// through to its own mapping. Arms are tried in order: uncertain cleanup wins over
    /// unsupported-source or format flags. A Chrome tab failure shows the grant exception's own
    /// message when one is found in its inner chain.
    /// </summary>
    private static string? KnownAudioInputStartupMessage(Exception error) => error switch
    {
        ChromeInputPreparationException => error.Message,
        ChromeTabGrantRequiredException => error.Message,
        AudioInputCleanupUncertainException => "Không xác nhận được việc đóng nguồn âm thanh. Hãy khởi động lại ứng dụng.",
        AudioInputStartupException { SessionCleanupUncertain: true } =>
            "Không xác nhận được việc đóng toàn bộ tài nguyên của phiên. Hãy khởi động lại ứng dụng.",
        AudioInputStartupException { SourceUnsupported: true, SourceType: AudioInputSourceType.ApplicationLoopback } startup =>
            $"Không thể thu âm thanh từ {startup.SourceDisplayName}. Tính năng này không được Windows hiện tại hỗ trợ.",
        AudioInputStartupException { SourceUnsupported: true, SourceType: AudioInputSourceType.SystemLoopback } =>
            "Không thể loại âm thanh ZenleLor khỏi nguồn hệ thống trên Windows hiện tại.",
        AudioInputStartupException { SourceFormatUnsupported: true } startup =>
            $"Định dạng âm thanh của {PreviewSourceLabel(startup.SourceType)} “{startup.SourceDisplayName}” chưa được hỗ trợ. Kiểm tra cấu hình định dạng âm thanh hoặc chọn nguồn khác.",
        AudioInputStartupException { SourceType: AudioInputSourceType.ChromeTab } startup when ChromeGrantFailure(startup) is not null => ChromeGrantFailure(startup)!.Message,
        AudioInputStartupException startup => startup.SourceType switch
        {
            AudioInputSourceType.ApplicationLoopback => $"Không thể thu âm thanh từ {startup.SourceDisplayName}. Hãy kiểm tra ứng dụng đang chạy và chọn lại nguồn.",
            AudioInputSourceType.ChromeTab => "Không thể thu âm thanh tab Chrome. Kiểm tra tiện ích đã kết nối và tab đã chia sẻ còn mở, rồi chọn lại nguồn trên App.",
            _ => PreviewSourceErrorForState(startup.SourceType, false).Message
        },
        InvalidOperationException when IsAudioInputStartupError(error.Message) => error.Message,
        _ => null
    };
    private static ChromeTabGrantRequiredException? ChromeGrantFailure(Exception error)
    {
        // Unwraps nested Chrome-tab startup exceptions whose cleanup is certain. It stops at the
        // first exception that is not such a wrapper or has no inner exception. The result is null
        // unless that exception is the grant-required type.
        while (error is AudioInputStartupException { SourceType: AudioInputSourceType.ChromeTab, SessionCleanupUncertain: false } wrapper
               && error.InnerException is { } inner)
            error = inner;
        return error as ChromeTabGrantRequiredException;
    }
    /// <summary>
    /// Whitelist of message prefixes allowed to reach the user unchanged. IO or invalid-operation
    /// errors with any other text get the generic connection message.
    /// </summary>
    private static bool IsPublicStartupError(string message) =>
        IsAudioInputStartupError(message) ||
        message.StartsWith("Microphone đã chọn", StringComparison.Ordinal) ||
        message.StartsWith("Thiết bị phát đã chọn", StringComparison.Ordinal) ||
        message.StartsWith("Thiết bị đã được", StringComparison.Ordinal) ||
        message.StartsWith("Định dạng microphone", StringComparison.Ordinal) ||
        message.StartsWith("Backend không cấp quyền", StringComparison.Ordinal) ||
        message.StartsWith("Thông tin xác thực dịch vụ AI", StringComparison.Ordinal) ||
        message.StartsWith("Cấu hình dịch", StringComparison.Ordinal) ||
        message.StartsWith("Một phiên đang", StringComparison.Ordinal);

    public string MicTestActionLabel => IsMicTestActive ? "Dừng" : "Kiểm tra";
    public string MicTestActionIcon => IsMicTestActive ? "stop" : "wave";
    public string MicTestActionColor => IsMicTestActive ? "#D92344" : "#007BFF";
    /// <summary>
    /// While the editor is open, only the route being edited is marked selected. When it is closed,
    /// every route is unselected.
    /// </summary>
    private void UpdateRouteSelection()
    {
        foreach (var route in Routes) route.IsSelected = IsEditorOpen && ReferenceEquals(route, EditingRoute);
    }
    public bool IsHome => CurrentPage == "Cấu hình phiên";
    public bool IsLive => CurrentPage == "Dịch trực tiếp";
    /// <summary>
    /// Route counts match the status strings assigned in ApplyAudioDeviceSnapshot and elsewhere,
    /// and they count enabled routes only.
    /// </summary>
    public int ActiveRouteCount => Routes.Count(x => x.Enabled && x.Status == "Ready");
    public int PlayingRouteCount =>
        Routes.Count(x => x.Enabled && x.Status is "Playing" or "Listening");
    public int MissingDeviceCount => Routes.Count(x => x.Enabled && x.Status == "DeviceMissing");
    /// <summary>
    /// Counts distinct streams after RoutingPolicy groups the domain form of every route, enabled
    /// or not.
    /// </summary>
    public int UniqueStreamCount => RoutingPolicy.GroupStreams(Routes.Select(x => x.ToDomain())).Count;
    public bool HasOutputs => Routes.Any(x => x.Enabled);
    public IEnumerable<string> OutputLanguages => Routes.Where(r => r.Enabled).Select(r => r.Language).Distinct();
    public bool CanManageOutputSlots => true;
    /// <summary>
    /// A limit of zero or less means the plan sets no cap on output languages.
    /// </summary>
    public string ServerOutputConfigurationLabel => ServerOutputLanguageCount <= 0
        ? "Bạn có thể thêm hoặc xóa đầu ra cho phiên dịch."
        : $"Tối đa {ServerOutputLanguageCount} ngôn ngữ đầu ra theo gói đã đăng ký.";
    /// <summary>
    /// Returns true and opens the limit alert only when a positive limit is reached. With a limit
    /// of 3, a count of 3 is rejected and a count of 2 is allowed. A limit of 0 never rejects.
    /// </summary>
    private bool RejectOutputAdditionAtLimit(int currentCount)
    {
        if (ServerOutputLanguageCount <= 0 || currentCount < ServerOutputLanguageCount) return false;
        IsOutputLimitAlertOpen = true;
        return true;
    }
    private void UpdateDisplayOrder()
    {
        // Display numbers are 1-based and follow the collection order, so this must run after
        // routes are added, removed or moved.
        for (var i = 0; i < Routes.Count; i++) Routes[i].DisplayNumber = i + 1;
    }
    [RelayCommand] private async Task RefreshDevices() => await ScanHomeDevicesAsync(true);
    private async Task ScanHomeDevicesAsync(bool explicitRefresh = false)
    {
        // Skips while running, while login is shown, or when the session needs a restart.
        // Automatic scans also skip off the home page, but an explicit refresh is allowed from any
        // page.
        if (IsRunning || IsLoginVisible || (!explicitRefresh && !IsHome || SessionNeedsRestart)) return;
        // A scan already in flight is awaited instead of started again, so concurrent callers
        // share one enumeration.
        if (!homeDeviceScanCompletion.IsCompleted) { await homeDeviceScanCompletion; return; }
        // Identity, page and a bumped version are captured so a result that arrives after
        // sign-out, navigation or a newer scan can be discarded by IsCurrentDeviceScan.
        var authenticationIdentity = currentAuthentication?.UserId;
        var scanPage = CurrentPage;
        var scanVersion = ++homeDeviceScanVersion;
        // RunContinuationsAsynchronously keeps waiting callers from resuming inline inside the
        // finally block below.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        homeDeviceScanCompletion = completed.Task;
        IsAudioDevicesLoading = true;
        diagnosticLog.Write(DiagnosticLogLevel.Debug, "audio.devices_scan_started");
        try
        {
            // Enumeration runs on the thread pool so the UI thread is not blocked.
            var endpoints = await Task.Run(() => audio.Enumerate());
            if (!IsCurrentDeviceScan(authenticationIdentity, scanVersion, scanPage)) return;
            ApplyAudioDeviceSnapshot(endpoints, false);
            StatusMessage = $"Đã tìm thấy {Microphones.Count} micro và {Speakers.Count} thiết bị phát. Chưa thu âm.";
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "audio.devices_scan_succeeded",
                new Dictionary<string, object?>
                {
                    ["microphoneCount"] = Microphones.Count,
                    ["speakerCount"] = Speakers.Count
                });
        }
        catch (Exception error)
        {
            // Failures are always logged, but the alert appears only if this scan is still
            // current.
            diagnosticLog.Write(DiagnosticLogLevel.Error, "audio.devices_scan_failed", exception: error);
            if (IsCurrentDeviceScan(authenticationIdentity, scanVersion, scanPage))
                ShowErrorAlert("Không đọc được thiết bị âm thanh", "Hãy kiểm tra dịch vụ âm thanh Windows và thử lại.");
        }
        finally
        {
            IsAudioDevicesLoading = false;
            // Runs even on the stale-result return, so later scans are never left waiting on this
            // task.
            completed.TrySetResult();
        }
    }
    /// <summary>
    /// Blocking initial load. It asks a device monitor to refresh when the audio service provides
    /// one, applies the snapshot without loss alerts and has no staleness check.
    /// </summary>
    private void LoadHomeDevicesSynchronously()
    {
        try
        {
            var endpoints = audio is IAudioDeviceMonitor monitor ? monitor.Refresh() : audio.Enumerate();
            ApplyAudioDeviceSnapshot(endpoints, false);
            StatusMessage = $"Đã tìm thấy {Microphones.Count} micro và {Speakers.Count} thiết bị phát. Chưa thu âm.";
        }
        catch (Exception error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "audio.devices_initial_scan_failed", exception: error);
            ShowErrorAlert("Không đọc được thiết bị âm thanh", "Hãy kiểm tra dịch vụ âm thanh Windows và thử lại.");
        }
    }
    /// <summary>
    /// Device events are marshalled through dispatchSession before touching bound collections. They
    /// request loss notifications and pass along the endpoint reported as disconnected.
    /// </summary>
    private void AudioDevicesChanged(object? sender, AudioDevicesChangedEventArgs args) =>
        dispatchSession.Invoke(() => ApplyAudioDeviceSnapshot(args.Endpoints, true, args.DisconnectedEndpointId));
    private void ApplyAudioDeviceSnapshot(
        IReadOnlyList<AudioEndpoint> endpoints,
        bool notifyLoss,
        string? disconnectedEndpointId = null)
    {
        // The full unfiltered snapshot is kept. The lists below exclude inactive endpoints and the
        // reported disconnected id, in case the event snapshot still contains it.
        lastAudioDeviceSnapshot = endpoints.ToArray();
        // The selection is read before the lists are cleared, and loss is decided against the new
        // capture list.
        var selectedMicrophone = SelectedMicrophone;
        var microphoneEndpoints = endpoints.Where(endpoint =>
            endpoint.IsActive && endpoint.IsCapture && endpoint.Id != disconnectedEndpointId).ToArray();
        var speakerEndpoints = endpoints.Where(endpoint =>
            endpoint.IsActive && !endpoint.IsCapture && endpoint.Id != disconnectedEndpointId).ToArray();
        var selectedMicrophoneLost = selectedMicrophone is not null
            && microphoneEndpoints.All(endpoint => endpoint.Id != selectedMicrophone.Id);
        Microphones.Clear();
        Speakers.Clear();
        foreach (var item in microphoneEndpoints) Microphones.Add(item);
        foreach (var item in speakerEndpoints) Speakers.Add(item);
        var reviewOutput = RecordingReviewOutputDevice;
        // The review output is matched by the currently selected device's id, or by the remembered
        // id when none is selected. It counts as lost only when a selected device has vanished.
        var rememberedReviewOutput = speakerEndpoints.FirstOrDefault(endpoint =>
            endpoint.Id == (reviewOutput?.Id ?? rememberedRecordingReviewOutputEndpointId));
        var reviewOutputLost = reviewOutput is not null && rememberedReviewOutput is null;
        if (reviewOutputLost) StopReviewPlayback();
        RecordingReviewOutputDevice = rememberedReviewOutput;
        OnPropertyChanged(nameof(CanPlayRecordingReview));
        OnPropertyChanged(nameof(RecordingReviewNeedsOutputDevice));
        if (reviewOutputLost && notifyLoss && IsRecordingReviewOpen)
        {
            ShowErrorAlert(
                "Mất kết nối thiết bị",
                $"Thiết bị phát {reviewOutput!.Name} đã mất kết nối. Hãy chọn lại thiết bị trước khi phát bản ghi.");
        }
        if (selectedMicrophoneLost)
        {
            // The input type comes from the active reservation when present, then the selected
            // source, and defaults to Microphone. It picks the log event name and the loss
            // message.
            var selectedInput = sessionInputReservation?.Selection.Source.Selection
                ?? SelectedAudioInputSource;
            var inputType = selectedInput?.Type ?? AudioInputSourceType.Microphone;
            diagnosticLog.Write(
                DiagnosticLogLevel.Warning,
                inputType == AudioInputSourceType.Microphone
                    ? "audio.microphone_disconnected"
                    : "audio.input_device_disconnected",
                new Dictionary<string, object?>
                {
                    ["sourceType"] = inputType,
                    ["sourceProfile"] = selectedInput?.Profile,
                    ["sessionActive"] = IsRunning,
                    ["notificationRequested"] = notifyLoss
                });
            StopMicTest();
            SessionMicrophoneName = sessionInputReservation?.Selection.Source.DisplayName
                ?? selectedMicrophone!.Name;
            // The disconnected flag is set only for a running session. Otherwise it is reset.
            IsSessionMicrophoneDisconnected = IsRunning;
            SelectedMicrophone = null;
            if (notifyLoss)
            {
                ShowErrorAlert(
                    "Mất kết nối thiết bị",
                    PhysicalInputLossMessage(
                        inputType,
                        selectedMicrophone!.Name,
                        audioInputs.HasSelectionReservation || IsRunning,
                        IsAiTestActive || IsDeviceTestStartBusy || activeBackendSession?.Purpose == "test"));
            }
        }
        else if (selectedMicrophone is not null)
        {
            // Re-selects the endpoint by id so the selection refers to the freshly enumerated
            // instance.
            SelectedMicrophone = microphoneEndpoints.FirstOrDefault(endpoint => endpoint.Id == selectedMicrophone.Id);
        }
        else if (!string.IsNullOrWhiteSpace(rememberedSourceEndpointId))
        {
            // With nothing selected, a remembered source endpoint id restores the selection once
            // that device appears.
            SelectedMicrophone = microphoneEndpoints.FirstOrDefault(endpoint => endpoint.Id == rememberedSourceEndpointId);
        }
        var missingOutputIds = new HashSet<Guid>();
        foreach (var route in Routes)
        {
            var output = speakerEndpoints.FirstOrDefault(item => item.Id == route.EndpointId);
            // Routes without an endpoint are Unconfigured. Routes with a missing device are
            // DeviceMissing and tracked when enabled. Present devices update the route's name, but
            // its status becomes Ready only when idle, so live statuses survive during a session.
            if (route.EndpointId is null)
                route.Status = "Unconfigured";
            else if (output is null)
            {
                route.Status = "DeviceMissing";
                if (route.Enabled) missingOutputIds.Add(route.Id);
            }
            else
            {
                route.DeviceName = output.Name;
                if (!IsRunning) route.Status = "Ready";
            }
        }
        var enabledOutputs = Routes.Where(route => route.Enabled && route.EndpointId is not null).ToArray();
        // Requires at least one enabled, configured route, all of them missing. Two enabled routes
        // with one missing gives false, and with both missing gives true.
        var allEnabledOutputsLost =
            enabledOutputs.Length > 0
            && enabledOutputs.All(route => missingOutputIds.Contains(route.Id));
        if (missingOutputIds.Count > 0)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Warning,
                "audio.output_devices_disconnected",
                new Dictionary<string, object?>
                {
                    ["missingEnabledOutputCount"] = missingOutputIds.Count,
                    ["allEnabledOutputsLost"] = allEnabledOutputsLost,
                    ["sessionActive"] = IsRunning
                });
        }
        // A running session pauses only on input loss or loss of every enabled output, not on
        // partial output loss. The pause is started without being awaited.
        if (IsRunning && (selectedMicrophoneLost || allEnabledOutputsLost))
            PauseForDeviceLossAsync(missingOutputIds, selectedMicrophoneLost);
    }
    private void ObserveRoute(OutputRouteViewModel route)
    {
        // Route property changes are routed to RouteChanged from the moment the route is observed.
        route.PropertyChanged += RouteChanged;
    }
}
