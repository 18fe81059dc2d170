/*
 * Manages which audio input source the main view model uses. It covers the chooser dialog's groups
 * and choice list, confirming a draft choice into the saved selection, and the reservation that
 * holds that source for a session. Discovery runs off the UI thread, and its results are applied
 * on the UI thread only while a version counter still matches, so closing the chooser or starting
 * a newer refresh discards older results. A selection goes through the audio input router first,
 * then into the microphone fields and the saved configuration. BeginInputAdmission turns the
 * checked selection into a reservation, and ReleaseInputAdmission gives it back only after the
 * session has wound down.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Views;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Every listed condition must be clear, covering busy flags, a running session, pending
    /// closures, a router reservation or capture owner, a backend session and a needed restart.
    /// Because this is computed, code that changes any input must raise PropertyChanged for it, as
    /// BeginInputAdmission and ReleaseInputAdmission do.
    /// </summary>
    public bool CanChangeAudioInputSource => !IsChromeOriginalAudioUpdating && !IsRunning && !IsStartRequestBusy && !IsMicTestActive && !IsAudioDevicesLoading &&
        !IsAudioInputDiscoveryBusy && !IsConfigurationLoading && !IsChromeBridgeBusy && !chromeInput.HasPendingClosure &&
        !HasPendingAccountClosure && !chromeClosureRequested && applicationShutdownTask is null && !audioInputs.HasSelectionReservation &&
        !audioInputs.HasCaptureOwner && activeBackendSession is null && !SessionNeedsRestart;
    /// <summary>
    /// With nothing saved, the type defaults to Microphone.
    /// </summary>
    public AudioInputSourceType SelectedAudioInputSourceType => savedAudioInputSource?.Type ?? AudioInputSourceType.Microphone;
    /// <summary>
    /// An explicit selection wins. Otherwise only the Microphone type falls back, first to the
    /// selected microphone's id and then to the remembered endpoint id. Any other saved type
    /// without an explicit selection yields null, which CurrentInputSelection turns into an error.
    /// </summary>
    public AudioInputSelection SelectedAudioInputSource => selectedAudioInputSelection is not null
        ? selectedAudioInputSelection
        : SelectedAudioInputSourceType == AudioInputSourceType.Microphone && (SelectedMicrophone?.Id ?? rememberedSourceEndpointId) is { } endpointId
            ? AudioInputSelection.Microphone(endpointId)
            : null;

    /// <summary>
    /// Throws while a change is blocked, before anything is modified.
    /// </summary>
    public void SelectAudioInputSource(AudioInputSelection selection)
    {
        if (!CanChangeAudioInputSource)
            throw new InvalidOperationException("Dừng phiên trước khi thay đổi nguồn âm thanh.");
        // The router is updated before any field, so if Select throws, the view model keeps its
        // previous selection and nothing is saved.
        audioInputs.Select(selection);
        selectedAudioInputSelection = selection;
        savedAudioInputSource = SavedAudioInputSource.FromSelection(selection);
        // The flag is set only while SelectedMicrophone and the remembered id are assigned, and
        // finally clears it even if an assignment throws.
        applyingAudioInputSelection = true;
        try
        {
            // Both microphone and physical input device selections resolve to an entry in
            // Microphones by id. Other types, or an id with no match, leave SelectedMicrophone
            // null.
            SelectedMicrophone = selection.Type is AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice
                ? Microphones.FirstOrDefault(endpoint => endpoint.Id == selection.SourceId)
                : null;
            // Only the Microphone type is remembered, so a physical device selection cannot later
            // be revived by the fallback in SelectedAudioInputSource.
            rememberedSourceEndpointId = selection.Type == AudioInputSourceType.Microphone ? selection.SourceId : null;
        }
        finally
        {
            applyingAudioInputSelection = false;
        }
        // Drops the preflight snapshot taken for the old source, so BeginInputAdmission takes a
        // fresh snapshot.
        preflightInputSource = null;
        AudioInputRestoreMessage = "";
        IsSessionMicrophoneDisconnected = false;
        NotifyAudioInputSelection();
        SaveConfigurationCore(false);
    }

    private void NotifyAudioInputSelection()
    {
        OnPropertyChanged(nameof(SelectedAudioInputSourceType));
        OnPropertyChanged(nameof(SelectedAudioInputSource));
        OnPropertyChanged(nameof(SelectedAudioInputLabel));
        NotifyAudioSourcePresentation();
        NotifyChromeOriginalAudio();
    }
    /// <summary>
    /// The message distinguishes "nothing was ever chosen" from "a saved source can no longer be
    /// resolved".
    /// </summary>
    private AudioInputSelection CurrentInputSelection() => SelectedAudioInputSource
        ?? throw new InvalidOperationException(savedAudioInputSource is null
            ? "Chưa chọn nguồn âm thanh."
            : "Nguồn âm thanh trước đó không còn khả dụng. Hãy chọn lại nguồn trong Nguồn âm thanh trên App.");
    private bool IsSavedAudioInputAvailable()
    {
        // Any router exception counts as unavailable. A source passes if it can start now, or if
        // it is a capture that CanDeferChromeCapture allows to start later.
        try { return SelectedAudioInputSource is { } selection && audioInputs.Supports(selection.Type) && (audioInputs.Describe(selection).Capabilities.CanStart(selection.Type) || CanDeferChromeCapture(audioInputs.Describe(selection))); }
        catch (Exception) { return false; }
    }

    private AudioInputSourceDescriptor DescribeInputForPreflight(AudioInputSelection selection)
    {
        // An unsupported type gets a placeholder descriptor, with all four capability flags false
        // and an explanatory reason, instead of letting Describe be called on it.
        if (!audioInputs.Supports(selection.Type))
            return new AudioInputSourceDescriptor(selection, "Nguồn âm thanh", new AudioInputSourceCapabilities(false, false, false, false, "Nguồn âm thanh trước đó không còn khả dụng. Loại nguồn này chưa được hỗ trợ trên thiết bị hiện tại."), "unavailable", null);
        return audioInputs.Describe(selection);
    }
    private AudioInputSelectionSnapshot SnapshotInputSelection()
    {
        // Reuses the router's selected source when it matches the current selection and is still
        // current, and otherwise selects again to get a fresh snapshot.
        var selection = CurrentInputSelection();
        var selected = audioInputs.SelectedSource;
        // Chrome tab case: if nothing holds the source and the tab's live capture identity differs
        // from the stored one, the selection is taken again so the snapshot refers to the new
        // capture.
        if (selection.Type == AudioInputSourceType.ChromeTab && selected?.Source.Selection == selection && !audioInputs.HasSelectionReservation && !audioInputs.HasCaptureOwner &&
            audioInputs.Describe(selection).CaptureIdentity != selected.Source.CaptureIdentity)
            return audioInputs.Select(selection);
        return selected is not null && selected.Source.Selection == selection && audioInputs.IsCurrent(selected) ? selected : audioInputs.Select(selection);
    }
    private AudioInputRouter.Reservation BeginInputAdmission()
    {
        // Any leftover reservation is released first. If it is still held afterwards, admission is
        // refused rather than reserving twice.
        ReleaseInputAdmission();
        if (sessionInputReservation is not null)
            throw new InvalidOperationException("Nguồn âm thanh của phiên trước vẫn đang được giữ. Hãy dừng và đóng phiên trước.");
        // Prefers the preflight snapshot, so the reservation matches what preflight checked. It is
        // rejected if the selection changed since then or the router no longer considers it
        // current.
        var correctness = preflightInputSource ?? SnapshotInputSelection();
        if (correctness.Source.Selection != CurrentInputSelection() || !audioInputs.IsCurrent(correctness))
            throw new InvalidOperationException("Nguồn âm thanh đã thay đổi sau kiểm tra cấu hình. Hãy kiểm tra lại trước khi bắt đầu.");
        // The reservation is stored and also returned, and stays held until ReleaseInputAdmission
        // finds the session releasable.
        sessionInputReservation = audioInputs.Reserve(correctness);
        SessionMicrophoneName = correctness.Source.DisplayName;
        IsSessionMicrophoneDisconnected = false;
        NotifyAudioSourcePresentation();
        OnPropertyChanged(nameof(CanChangeAudioInputSource));
        return sessionInputReservation;
    }
    private void ReleaseInputAdmission(bool localClosed = false)
    {
        // A reservation is released only when no backend session is active, neither the router nor
        // the session needs a restart, nothing owns capture, and (unless the local side has
        // closed) the session is not in a winding-down or failed state; a cleanly Stopped session
        // releases it. Otherwise the call is a no-op and the reservation stays held.
        var releaseable = sessionInputReservation is not null && activeBackendSession is null
            && !audioInputs.RequiresRestart && !session.RequiresRestart && !audioInputs.HasCaptureOwner
            && !(!localClosed && session.State is SessionState.Stopping or SessionState.Faulted or SessionState.PartiallyRunning or SessionState.Reconnecting);
        if (!releaseable)
            return;
        // Disposing returns the source to the router. Clearing the field lets BeginInputAdmission
        // reserve again and re-enables source changes.
        sessionInputReservation!.Dispose();
        sessionInputReservation = null;
        NotifyAudioSourcePresentation();
        OnPropertyChanged(nameof(CanChangeAudioInputSource));
    }
    /// <summary>
    /// Allowed only when the process was started with --capture-ui. While enabled, the live Chrome
    /// directory refresh and the activity refresh both return early.
    /// </summary>
    internal void SetAudioInputChooserCaptureFixture(bool enabled)
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
            throw new InvalidOperationException("Chooser fixture requires capture-ui.");
        audioInputChooserCaptureFixture = enabled;
    }

    /// <summary>
    /// Picks the empty-list text by whether the extension has reported a version.
    /// </summary>
    private string ChromeEmptyDirectoryMessage => chromeInput.ConnectedExtensionVersion is null
        ? EmptyChromeDisconnectedMessage
        : EmptyChromeConnectedMessage;

    /// <summary>
    /// Only replaces one empty-directory message with the other, so error or progress messages
    /// shown in the chooser are never overwritten here.
    /// </summary>
    private void RefreshChromeEmptyDirectoryGuidance()
    {
        if (!IsAudioInputChooserOpen || !IsChromeAudioInputGroupSelected || IsAudioInputDiscoveryBusy || AudioInputChoices.Count != 0 ||
            SelectedAudioInputGroup?.IsEnabled != true || chromeInput.RequiresRestart)
            return;
        // After a connection change, for example, the "disconnected" empty text switches to the
        // "connected" text.
        if (AudioInputChooserMessage is EmptyChromeConnectedMessage or EmptyChromeDisconnectedMessage)
            AudioInputChooserMessage = ChromeEmptyDirectoryMessage;
    }

    private void RefreshOpenChromeDirectory()
    {
        if (audioInputChooserCaptureFixture || !IsAudioInputChooserOpen || !IsChromeAudioInputGroupSelected || IsAudioInputDiscoveryBusy ||
            IsLoginVisible || applicationShutdownTask is not null || SelectedAudioInputGroup?.IsEnabled != true || chromeInput.RequiresRestart)
            return;
        // Discovery runs synchronously here. Any exception is swallowed, so a failed refresh
        // leaves the current list and message unchanged.
        try { ApplyLiveAudioInputChoices(audioInputs.Discover(AudioInputSourceType.ChromeTab).ToArray(), ChromeEmptyDirectoryMessage); }
        catch (Exception) { }
    }

    /// <summary>
    /// Reconciles AudioInputChoices in place with new descriptors, reusing existing choice objects
    /// so the view keeps its items and selection state.
    /// </summary>
    private void ApplyLiveAudioInputChoices(
        IReadOnlyList<AudioInputSourceDescriptor> descriptors,
        string emptyMessage,
        IReadOnlyList<AudioInputChoice> prepared = null)
    {
        // An identical descriptor sequence changes nothing, not even the message.
        if (AudioInputChoices.Select(choice => choice.Descriptor).SequenceEqual(descriptors))
            return;
        audioInputDiscoveryFailed = false;
        var draft = DraftAudioInputChoice?.Descriptor;
        var old = AudioInputChoices.ToArray();
        var retained = descriptors.Select(descriptor =>
        {
            // A match is looked for first among current items, then among the prepared items, and
            // only then is a new choice created. Its descriptor is updated either way.
            var item = old.FirstOrDefault(choice => SelectsDescriptor(choice, descriptor))
                ?? prepared?.FirstOrDefault(choice => SelectsDescriptor(choice, descriptor))
                ?? new AudioInputChoice(descriptor);
            item.UpdateDescriptor(descriptor);
            return item;
        });
        // The projection is lazy, so materializing it once keeps each lookup and new choice to a
        // single run.
        var updated = retained.ToArray();
        if (!old.AsSpan().SequenceEqual(updated))
        {
            // For each target index, a wrong item is fixed by moving the wanted item from where it
            // is or inserting it. For example, [A,B,C] becoming [C,A]: C moves from 2 to 0 giving
            // [C,A,B], A already fits, then the trim removes B.
            for (var index = 0; index < updated.Length; index++)
            {
                if (index >= AudioInputChoices.Count || !ReferenceEquals(AudioInputChoices[index], updated[index]))
                {
                    var existing = AudioInputChoices.IndexOf(updated[index]);
                    if (existing >= 0)
                        AudioInputChoices.Move(existing, index);
                    else
                        AudioInputChoices.Insert(index, updated[index]);
                }
            }
            while (AudioInputChoices.Count > updated.Length)
                AudioInputChoices.RemoveAt(AudioInputChoices.Count - 1);
            // Items dropped from the list are disposed only after they have been removed from the
            // collection.
            foreach (var stale in old.Except(updated))
                stale.Dispose();
        }
        // The draft survives only if a still-selectable choice has the same selection and capture
        // identity. Otherwise it is cleared, which disables confirmation.
        DraftAudioInputChoice = draft is null ? null : AudioInputChoices.FirstOrDefault(choice =>
            choice.Descriptor.Selection == draft.Selection && choice.Descriptor.CaptureIdentity == draft.CaptureIdentity && choice.CanSelect);
        AudioInputChooserMessage = descriptors.Count == 0 ? emptyMessage : "Chọn nguồn rồi nhấn Sử dụng nguồn.";
        NotifyAudioInputChooserCommands();
    }

    /// <summary>
    /// Returns the running task while one is still pending, so at most one activity refresh runs at
    /// a time. The Chrome tab group is excluded and refreshed by RefreshOpenChromeDirectory
    /// instead.
    /// </summary>
    internal Task RefreshAudioInputActivityAsync()
    {
        if (audioInputChooserCaptureFixture || !audioInputActivityCompletion.IsCompleted || !IsAudioInputChooserOpen ||
            IsAudioInputDiscoveryBusy || IsLoginVisible || applicationShutdownTask is not null ||
            SelectedAudioInputGroup?.IsEnabled != true || SelectedAudioInputGroup.Type == AudioInputSourceType.ChromeTab)
            return audioInputActivityCompletion;
        // The endpoint list is copied on the UI thread before discovery moves to a worker thread.
        var captureEndpoints = Microphones.ToArray();
        // Captures the discovery version now, so a later close or refresh makes this result stale.
        return audioInputActivityCompletion = RefreshCore(SelectedAudioInputGroup.Type, audioInputDiscoveryVersion);
        async Task RefreshCore(AudioInputSourceType captureType, long captureVersion)
        {
            try
            {
                var current = await Task.Run(() => audioInputs.Discover(captureType, captureEndpoints), CancellationToken.None);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The result is applied only if the version, the open chooser and the selected
                    // group are all unchanged and no full discovery is running.
                    if (audioInputDiscoveryVersion == captureVersion && IsAudioInputChooserOpen &&
                        SelectedAudioInputGroup?.Type == captureType && SelectedAudioInputGroup.IsEnabled && !IsAudioInputDiscoveryBusy)
                        ApplyLiveAudioInputChoices(current, captureType == AudioInputSourceType.PhysicalInputDevice ? EmptyDesktopMessage : EmptyMicrophoneMessage);
                });
            }
            catch (Exception) { }
        }
    }

    public IReadOnlyList<AudioInputGroupOption> AudioInputGroups { get; }
    public ObservableCollection<AudioInputChoice> AudioInputChoices { get; }
    internal Task AudioInputDiscoveryCompletion => audioInputDiscoveryCompletion;
    public string SelectedAudioInputLabel
    {
        get
        {
            // During a session capture, the name taken at admission is shown instead of the live
            // selection.
            if (audioSourcePresentationCaptureType is not null)
                return SessionMicrophoneName;
            // If the router's source differs from the current selection, the label falls back to
            // the microphone name or a prompt.
            if (audioInputs.SelectedSource is not { } selected || selected.Source.Selection != SelectedAudioInputSource)
                return SelectedMicrophone?.Name ?? "Chọn nguồn âm thanh";
            if (selected.Source.Selection.Type == AudioInputSourceType.ChromeTab)
            {
                try
                {
                    var chromeStatus = audioInputs.Describe(selected.Source.Selection);
                    // For a Chrome tab, the live name is used when the source is available or its
                    // capture is unchanged. Otherwise, or on error, the stored name is used.
                    if (chromeStatus.Capabilities.Available || chromeStatus.CaptureIdentity == selected.Source.CaptureIdentity)
                        return chromeStatus.DisplayName;
                }
                catch (Exception) { }
            }
            return selected.Source.DisplayName;
        }
    }
    public bool CanOpenAudioInputChooser =>
        !IsLoginVisible && CanChangeAudioInputSource;
    /// <summary>
    /// Reasons are checked in priority order and the first true one is shown. The last text covers
    /// any blocked state that no earlier check names.
    /// </summary>
    public string AudioInputChangeTooltip => CanChangeAudioInputSource ? "Chọn nguồn âm thanh"
        : applicationShutdownTask is not null || HasPendingAccountClosure ? "Đang đóng phiên và tài nguyên của ứng dụng. Vui lòng chờ."
        : AudioCleanupRequiresRestart ? "Chưa xác nhận đóng nguồn âm thanh cũ. Hãy thoát và mở lại GalrerelInterAI trước khi đổi nguồn."
        : ChromeDisconnectedBeforeCaptureClosed && ChromeCaptureRecoveryPending ? IsChromeChooserConnected ? "Đang chờ tiện ích Chrome xác nhận đóng nguồn cũ." : "Đang chờ tiện ích Chrome kết nối lại và xác nhận đóng nguồn cũ."
        : chromeInput.HasPendingClosure || chromeClosureRequested || localSessionStopTask is { IsCompleted: false } ? "Đang đóng nguồn âm thanh của phiên trước. Vui lòng chờ."
        : IsChromeOriginalAudioUpdating ? "Đang chờ Chrome xác nhận thay đổi âm thanh gốc."
        : IsMicTestActive ? "Dừng kiểm tra âm thanh để thay đổi nguồn."
        : IsStartRequestBusy ? "Đang bắt đầu phiên. Vui lòng chờ trước khi đổi nguồn âm thanh."
        : IsRunning ? "Dừng phiên dịch để thay đổi nguồn âm thanh."
        : audioInputs.HasSelectionReservation || audioInputs.HasCaptureOwner || activeBackendSession is not null ? "Phiên trước còn giữ nguồn âm thanh. Hãy hoàn tất dừng phiên trước khi đổi nguồn."
        : IsConfigurationLoading ? "Đang tải cấu hình nguồn âm thanh. Vui lòng chờ."
        : IsAudioDevicesLoading || IsAudioInputDiscoveryBusy ? "Đang tải danh sách nguồn âm thanh. Vui lòng chờ."
        : IsChromeBridgeBusy ? "Đang kết nối tiện ích Chrome. Vui lòng chờ."
        : "Đang xử lý nguồn âm thanh. Vui lòng chờ.";
    /// <summary>
    /// For the Chrome group, the extension must also be connected without needing a restart.
    /// </summary>
    public bool CanConfirmAudioInputChoice => CanOpenAudioInputChooser && SelectedAudioInputGroup?.IsEnabled == true &&
        DraftAudioInputChoice?.CanSelect == true && !IsAudioInputDiscoveryBusy && (!IsChromeAudioInputGroupSelected || IsChromeChooserConnected);
    public bool IsChromeAudioInputGroupSelected => SelectedAudioInputGroup?.Type == AudioInputSourceType.ChromeTab;

    private void NotifyAudioInputChooserCommands()
    {
        // Refreshes every chooser-related property and command can-execute state together, after
        // any change to choices, draft, busy state or message.
        RefreshAudioInputChooserPresentation();
        OnPropertyChanged(nameof(HomeAudioInputStatusLabel));
        OnPropertyChanged(nameof(HomeAudioInputStatusColor));
        OnPropertyChanged(nameof(CanChooseChromeFailureSource));
        ChooseChromeFailureSourceCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpenAudioInputChooser));
        OnPropertyChanged(nameof(CanConfirmAudioInputChoice));
        OpenAudioInputChooserCommand.NotifyCanExecuteChanged();
        ConfirmAudioInputChoiceCommand.NotifyCanExecuteChanged();
        RefreshAudioInputChoicesCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanOpenAudioInputChooser))]
    private async Task OpenAudioInputChooser()
    {
        if (IsAudioInputChooserOpen)
            return;
        // Preselects the group for the saved source type. First throws if no group has that type.
        SelectedAudioInputGroup = AudioInputGroups.First(group => group.Type == SelectedAudioInputSourceType);
        IsAudioInputChooserOpen = true;
        await RefreshAudioInputChoicesSnapshot();
    }

    [RelayCommand]
    private void CloseAudioInputChooser()
    {
        CancelChromeExtensionDownload();
        IsChromeChooserGuideOpen = false;
        // Remembers which shared popup capture was dismissed, then bumps the version so any
        // in-flight discovery result is discarded.
        dismissedChromeChooserCaptureIdentity = chromeInput.PopupSharedSource?.CaptureIdentity;
        audioInputDiscoveryVersion++;
        IsAudioInputChooserOpen = false;
        DraftAudioInputChoice = null;
        ClearAudioInputChoices();
    }
    private void ClearAudioInputChoices()
    {
        // The items are removed from the collection before being disposed, so the view never holds
        // a disposed choice.
        var choices = AudioInputChoices.ToArray();
        AudioInputChoices.Clear();
        foreach (var choice in choices)
            choice.Dispose();
    }

    [RelayCommand(CanExecute = nameof(CanOpenAudioInputChooser))]
    private Task RefreshAudioInputChoices() => RefreshAudioInputChoicesSnapshot(requestChrome: true);

    private Task RefreshAudioInputChoicesSnapshot(bool requestChrome = false)
    {
        if (!CanOpenAudioInputChooser || SelectedAudioInputGroup is null)
            return Task.CompletedTask;
        // Incrementing the version invalidates every earlier discovery and activity result.
        var version = ++audioInputDiscoveryVersion;
        var type = SelectedAudioInputGroup.Type;
        var endpoints = Microphones.ToArray();
        // Prefers the draft over the saved selection, so the highlighted choice and its capture
        // identity survive the refresh.
        var selected = DraftAudioInputChoice?.Descriptor.Selection ?? SelectedAudioInputSource;
        var expectedIdentity = DraftAudioInputChoice?.Descriptor.CaptureIdentity;
        // Continuations run asynchronously, so whoever completes this source does not run awaiting
        // code inline. The returned task is this owner's task, which the fire-and-forget catalog
        // refresh receives.
        var owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        audioInputDiscoveryOwner = owner;
        audioInputDiscoveryCompletion = owner.Task;
        // Choices of another type are cleared when the group changes, while same-type items are
        // kept for reuse in reconciliation.
        if (AudioInputChoices.Any(choice => choice.Descriptor.Selection.Type != type))
        {
            DraftAudioInputChoice = null;
            ClearAudioInputChoices();
        }
        audioInputDiscoveryFailed = false;
        IsAudioInputDiscoveryBusy = true;
        AudioInputChooserMessage = "Đang tìm nguồn âm thanh…";
        NotifyAudioInputChooserCommands();
        _ = RefreshAudioInputCatalogAsync(type, endpoints, selected, expectedIdentity, requestChrome, version, owner);
        return owner.Task;
    }
    private AudioInputSourceTypeAvailability ReadSourceTypeAvailability(AudioInputSourceType type)
    {
        try
        {
            // An unsupported type, or an unavailable type whose reported reason is blank, gets
            // this generic reason, so the UI always has text to show. An exception yields a "try
            // refreshing" reason.
            var reason = $"Nguồn {PreviewSourceLabel(type)} chưa được hỗ trợ trên thiết bị hiện tại.";
            if (!audioInputs.Supports(type)) return new AudioInputSourceTypeAvailability(false, reason);
            var availability = audioInputs.GetTypeAvailability(type);
            return !availability.Available && string.IsNullOrWhiteSpace(availability.UnavailableReason)
                ? new AudioInputSourceTypeAvailability(false, reason)
                : availability;
        }
        catch { return new AudioInputSourceTypeAvailability(false, "Không xác minh được hỗ trợ loại nguồn âm thanh. Hãy thử làm mới."); }
    }

    [RelayCommand(CanExecute = nameof(CanConfirmAudioInputChoice))]
    private void ConfirmAudioInputChoice()
    {
        // Checked again because the command can be executed directly.
        if (!CanConfirmAudioInputChoice || DraftAudioInputChoice is not { } choice)
            return;
        try
        {
            // While a Chrome producer is active for a different selection, switching is refused
            // with a message.
            if (chromeInput.HasProducer && chromeInput.SharedSource?.Selection != choice.Descriptor.Selection)
            {
                AudioInputChooserMessage = "Nguồn Chrome vẫn đang thu âm hoặc chưa đóng xong. Kết thúc Test thiết bị hoặc dừng phiên trên App trước khi chọn nguồn khác.";
                return;
            }
            // The descriptor is read again, so a source that closed or got a new capture identity
            // since it was listed is rejected.
            var current = audioInputs.Describe(choice.Descriptor.Selection);
            if (!current.Capabilities.CanStart(current.Selection.Type) || current.CaptureIdentity != choice.Descriptor.CaptureIdentity)
            {
                AudioInputChooserMessage = "Nguồn đã đóng hoặc thay đổi. Nhấn Làm mới và chọn lại.";
                return;
            }
            // If selection throws, the catch shows a message and the chooser stays open.
            SelectAudioInputSource(current.Selection);
            CloseAudioInputChooser();
        }
        catch (Exception) { AudioInputChooserMessage = "Chưa chọn được nguồn. Hãy dừng phiên, kiểm tra nguồn và chọn lại."; }
    }
    /// <summary>
    /// While share capture is enabled, captured values replace the live Chrome share state here and
    /// in IsChromeChooserConnected.
    /// </summary>
    private ChromeSharePresentationSnapshot ChooserShare => chromeSharePresentationCaptureEnabled ? chromeSharePresentationCapture : chromeInput.SharePresentation;
    public bool IsChromeChooserConnected => (chromeSharePresentationCaptureEnabled ? chromePeerVersionCapture : chromeInput.ConnectedExtensionVersion) is not null
        && !(chromeSharePresentationCaptureEnabled ? chromeSharePresentationCaptureRestart : chromeInput.RequiresRestart);
    /// <summary>
    /// A fault counts only if the remote capture is not closed. Ready needs fresh frames with level
    /// above 0.001 or audible within 1500 ms. For example, level 0 with audible age 3000 gives
    /// Silent, and null audible age with observation age 600 gives PendingMediaClock. Stale frames
    /// also give PendingMediaClock.
    /// </summary>
    public ChromeChooserState ChromeSourceChooserState => !IsChromeChooserConnected
        ? ChromeChooserState.Disconnected
        : ChooserShare is { RemoteCaptureClosed: false, State: AudioInputSourceState.Faulted or AudioInputSourceState.Disconnected }
            ? ChromeChooserState.CaptureError
            : AudioInputChoices.Any(choice => choice.IsChrome && choice.CanSelect)
                ? ChooserShare is { HasAudioFrames: true, FramesFresh: true }
                    ? ChooserShare.Level > 0.001 || ChooserShare.LastAudibleAgeMs is < 1500
                        ? ChromeChooserState.Ready
                        : ChooserShare.LastAudibleAgeMs is null && ChooserShare.AudioObservationAgeMs < 1500
                            ? ChromeChooserState.PendingMediaClock
                            : ChromeChooserState.Silent
                    : ChromeChooserState.PendingMediaClock
                : ChromeChooserState.ConnectedNoSharedTab;
    public bool ShowChromeChooserError => IsChromeAudioInputGroupSelected && ChromeSourceChooserState is ChromeChooserState.Disconnected or ChromeChooserState.CaptureError;
    public bool ShowChromeChooserEmpty => IsChromeAudioInputGroupSelected && ChromeSourceChooserState == ChromeChooserState.ConnectedNoSharedTab && AudioInputChoices.Count == 0;
    /// <summary>
    /// Groups other than Chrome always show the list. The Chrome group hides it while the error or
    /// empty panel shows.
    /// </summary>
    public bool ShowAudioInputSourceList => !IsChromeAudioInputGroupSelected || (!ShowChromeChooserError && !ShowChromeChooserEmpty);
    public string ChromeChooserConnectionLabel => IsChromeChooserConnected ? "Chrome đã kết nối" : "Mất kết nối với Chrome";
    public string ChromeChooserConnectionColor => IsChromeChooserConnected ? "#11A05B" : "#D92331";
    public string ChromeChooserErrorTitle => ChromeSourceChooserState == ChromeChooserState.CaptureError
        ? "Nguồn Chrome không còn khả dụng"
        : "Không thể kết nối tới tiện ích Chrome";
}
