/*
 * Drives the recording side of the main view model together with the audio-source chooser texts. A
 * manual or automatic start opens WAV tracks for the session's recording streams, a 250 ms monitor
 * polls recorder status, and a stop path closes the tracks and, for automatic recordings, writes
 * transcripts and updates the archive index. Starts and stops share state:
 * recordingStartCancellation and its owner mark a start in progress, recordingStopTask holds the
 * one in-flight stop, and recordingGeneration names the generation to stop. Stopping first cancels
 * any pending start, and each path ends by recomputing IsRecordingBusy, HasRecordingWork and
 * command state from recorder status.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// While restart is required, no reconnection message is shown; a share that faulted or
    /// disconnected with remote capture open gets the recovery or failure text.
    /// </summary>
    public string ChromeChooserErrorDetail => (chromeSharePresentationCaptureEnabled
			? chromeSharePresentationCaptureRestart
			: chromeInput.RequiresRestart)
		? "Chưa xác nhận đóng thu âm. Hãy khởi động lại ZenleLor trước khi kết nối lại."
		: (ChooserShare is { RemoteCaptureClosed: false, State: AudioInputSourceState.Faulted or AudioInputSourceState.Disconnected } share
			? (share.RecoveryPending
				? "Đang chờ tiện ích xác nhận đóng nguồn âm thanh Chrome cũ. Chỉ chia sẻ lại sau khi App xác nhận nguồn cũ đã đóng."
				: ChromeCaptureFailureMessage(true, false, true))
			: "Hãy kiểm tra tiện ích đã được cài đặt và đang bật.");
	public string AudioInputListHeading => IsChromeAudioInputGroupSelected
		? "Tab khả dụng"
		: "Nguồn khả dụng";
	/// <summary>
	/// Precedence: discovery in progress first, then the failure message, then the shared-tab hint
	/// when the Chrome group is connected with no shared tab and no error or empty panel. The
	/// default prompt or an empty message gives an empty notice, as does any message while the
	/// Chrome group shows its empty or error panel. Otherwise the chooser message is shown.
	/// </summary>
	public string ChooserNotice => IsAudioInputDiscoveryBusy
		? "Đang tìm nguồn âm thanh…"
		: audioInputDiscoveryFailed
			? AudioInputChooserMessage
			: IsChromeAudioInputGroupSelected &&
				!ShowChromeChooserError &&
				!ShowChromeChooserEmpty &&
				ChromeSourceChooserState == ChromeChooserState.ConnectedNoSharedTab
					? "Để dùng một tab, mở tiện ích ZenleLor trên tab đó và chọn “Chia sẻ âm thanh tab này”."
				: AudioInputChooserMessage is "Chọn nguồn rồi nhấn Sử dụng nguồn."
					or ""
					? ""
					: IsChromeAudioInputGroupSelected && (ShowChromeChooserEmpty || ShowChromeChooserError)
						? ""
						: AudioInputChooserMessage;
	/// <summary>
	/// Reads ChooserNotice, so the whole precedence chain is evaluated again on each read.
	/// </summary>
	public bool HasChooserNotice => ChooserNotice.Length > 0;

	/// <summary>
	/// These properties are computed, so nothing raises their change events on its own; after each
	/// choice takes the current ChooserShare signal, each derived chooser property is announced
	/// here. A new derived chooser property must be added to this list or its bindings will not
	/// refresh.
	/// </summary>
	private void RefreshAudioInputChooserPresentation()
	{
		foreach (var choice in AudioInputChoices)
			choice.UpdateChromeSignal(ChooserShare);
		foreach (var property in new[] {
			nameof(ChromeSourceChooserState), nameof(IsChromeChooserConnected),
			nameof(ShowChromeChooserError), nameof(ShowChromeChooserEmpty),
			nameof(ShowAudioInputSourceList), nameof(ChromeChooserConnectionLabel),
			nameof(ChromeChooserConnectionColor), nameof(ChromeChooserErrorTitle),
			nameof(ChromeChooserErrorDetail), nameof(AudioInputListHeading),
			nameof(ChooserNotice), nameof(HasChooserNotice), nameof(AudioInputChangeTooltip)
		})
			OnPropertyChanged(property);
	}

	internal string AutomaticRecordingRootDirectory => automaticRecordingRootDirectory;
	/// <summary>
	/// Gives a completed task when no start is in progress, so callers can always await the result.
	/// </summary>
	private Task CancelRecordingStart()
	{
		return recordingStartCancellationOwner?.Cancel() ?? Task.CompletedTask;
	}

	/// <summary>
	/// A failed cancellation is logged and alerted rather than rethrown, so the finally blocks and
	/// the stop path that await this still finish their cleanup.
	/// </summary>
	private async Task JoinRecordingStartCancellationAsync(Task cancelling)
	{
		try { await cancelling; }
		catch (Exception exception)
		{
			diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.start_cancellation_failed", exception: exception);
			ShowErrorAlert("Không hủy được tác vụ ghi âm", [
				"Tác vụ hủy ghi âm báo lỗi. Hãy kiểm tra trạng thái bản ghi trước khi thử lại."
			]);
		}
	}

	public ObservableCollection<RecordingTrackChoice> RecordingChoices { get; }
	/// <summary>
	/// Track choice stays locked while a start is pending, a stop is running or the recorder still
	/// has work.
	/// </summary>
	public bool CanChooseRecordingTracks => !IsRecordingBusy && !HasRecordingWork &&
		recordingStartCancellation == null && recordingStopTask.IsCompleted;
	/// <summary>
	/// Order matters: an active recording wins; with no pending start the label shows saving,
	/// waiting or unavailable; with a pending start it shows cancelling once cancellation was
	/// requested, else preparing.
	/// </summary>
	public string RecordingActionLabel => IsRecordingActive
		? "Đang ghi âm"
		: recordingStartCancellation is null
			? HasRecordingWork ? "Đang lưu bản ghi" : IsRecordingAllowed ? "Đang chờ ghi âm" : "Ghi âm không khả dụng"
			: recordingStartCancellation.IsCancellationRequested
				? "Đang hủy ghi âm"
				: "Đang chuẩn bị ghi âm";
	public string RecordingStatusColor => !IsRecordingAllowed ? "#71819A" : "#EC2648";
	public string RecordingStatusBackground => !IsRecordingAllowed ? "#E8EDF4" : "White";
	public string RecordingStatusBorderColor => !IsRecordingAllowed ? "#C4CEDB" : "#C9D9EC";
	/// <summary>
	/// Unlike CanChooseRecordingTracks this also counts wave recovery.
	/// </summary>
	public bool NeedsRecordingShutdown => IsWaveRecoveryBusy || IsRecordingBusy ||
		recordingStartCancellation != null || HasRecordingWork;

	/// <summary>
	/// The commands' CanExecute checks and the derived labels read the same fields, so this runs
	/// after each change to those fields.
	/// </summary>
	private void RefreshRecordingCommands()
	{
		StartRecordingCommand.NotifyCanExecuteChanged();
		StopRecordingCommand.NotifyCanExecuteChanged();
		RecoverWaveCommand.NotifyCanExecuteChanged();
		OnPropertyChanged(nameof(CanChooseRecordingTracks));
		OnPropertyChanged(nameof(RecordingActionLabel));
		OnPropertyChanged(nameof(NeedsRecordingShutdown));
	}

	/// <summary>
	/// Besides no start, stop or pending work, the session must be running or paused and at least
	/// one choice selected, which keeps selected[0] valid in StartRecordingCoreAsync.
	/// </summary>
	private bool CanStartRecording()
	{
		return recording is not null && recordingFolderPicker is not null && !HasRecordingWork && !IsRecordingBusy &&
			recordingStartCancellation == null &&
			recordingStopTask.IsCompleted &&
			session.State is SessionState.Running or SessionState.Paused &&
			RecordingChoices.Any(choice => choice.IsSelected);
	}

	private bool CanStopRecording() => recording is not null && (HasRecordingWork || IsRecordingBusy);

	[RelayCommand]
	private void PrepareRecording()
	{
		// The list is not rebuilt while a start, stop or pending write is underway.
		if (!CanChooseRecordingTracks || IsRecordingBusy)
			return;
		// Handlers come off the old choices before clearing, so discarded choices no longer
		// trigger command refreshes.
		foreach (var choice in RecordingChoices)
			choice.PropertyChanged -= RecordingSelectionChanged;
		RecordingChoices.Clear();
		// Distinct gives one choice per stream. A source stream is named from its metadata when
		// valid; a translation stream takes the language of the route whose provider code matches
		// its target, else the raw target language.
		foreach (var stream in session.RecordingStreams.Distinct())
		{
			var name = stream.IsSource
				? stream.Source is { IsValid: true } sourceMetadata
					? "Âm thanh nguồn — " + RecordingSourceMetadata.Describe(sourceMetadata)
					: "Âm thanh nguồn"
				: "Bản dịch — " + (Routes.FirstOrDefault(route => ProviderLanguageCode(route.Language) == stream.TargetLanguage)?.Language ?? stream.TargetLanguage);
			var choice = new RecordingTrackChoice(stream, name);
			choice.PropertyChanged += RecordingSelectionChanged;
			RecordingChoices.Add(choice);
		}
		RecordingMessage = RecordingChoices.Count == 0
			? "Bắt đầu phiên dịch để chọn các luồng cần ghi."
			: "Chọn luồng rồi chọn thư mục. Ghi âm trước âm lượng/tắt tiếng của loa; tạm dừng phiên sẽ kết thúc bản ghi.";
		RefreshRecordingCommands();
	}

	/// <summary>
	/// Selecting or clearing a track changes CanStartRecording, so commands are refreshed.
	/// </summary>
	private void RecordingSelectionChanged(object? sender, PropertyChangedEventArgs args) =>
		RefreshRecordingCommands();

	[RelayCommand(CanExecute = nameof(CanStartRecording))]
	private Task StartRecording()
	{
		// The state can change between the CanExecute check and invocation, so it is checked
		// again.
		if (!CanStartRecording())
			return Task.CompletedTask;
		// Stored in recordingStartTask and returned so the command tracks it while it runs.
		return recordingStartTask = StartRecordingCoreAsync();
	}

	private async Task StartRecordingCoreAsync()
	{
		var selected = RecordingChoices.Where(static choice => choice.IsSelected)
			.Select(static choice => choice.Stream).ToArray();
		// The source is disposed when the method ends; the owner is published so
		// CancelRecordingStart can cancel it until finally joins and seals it.
		using var cancellation = new CancellationTokenSource();
		var cancellationOwner = new RecordingStartCancellationOwner(cancellation);
		recordingStartCancellationOwner = cancellationOwner;
		recordingStartCancellation = cancellation;
		// FinishRecordingCoreAsync stops this generation later.
		recordingGeneration = selected[0].Generation.Session;
		recordingFinalized = false;
		recordingFailureAlertShown = false;
		// Both flags are set before the first await, so CanStartRecording turns false and a second
		// start is refused.
		IsRecordingBusy = true; HasRecordingWork = true;
		RecordingMessage = "Đang chọn thư mục lưu WAV…";
		RefreshRecordingCommands();
		try
		{
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.manual_start_requested",
				new Dictionary<string, object?> { ["trackCount"] = selected.Length });
			string? folder = await recordingFolderPicker!.PickAsync(cancellation.Token);
			// The picker may return a folder after cancellation; throwing routes that case to the
			// cancelled branch.
			cancellation.Token.ThrowIfCancellationRequested();
			if (folder == null) { RecordingMessage = "Đã hủy; không bắt đầu ghi âm."; return; }
			// The session can change while the picker is open, so every selected stream must still
			// be one of the session's recording streams.
			if (session.State is not SessionState.Running and not SessionState.Paused ||
				selected.Any(stream => !session.RecordingStreams.Contains(stream)))
			{
				RecordingMessage = "Phiên đã thay đổi; hãy chọn lại các luồng cần ghi.";
				return;
			}
			RecordingMessage = "Đang mở tệp WAV…";
			await Task.Run(() => recording!.StartAsync(folder, selected, cancellation.Token));
			cancellation.Token.ThrowIfCancellationRequested();
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.started", new Dictionary<string, object?> {
				["automatic"] = false,
				["trackCount"] = selected.Length
			});
			RefreshRecordingStatus();
			BeginRecordingMonitor();
		}
		catch (OperationCanceledException exception)
		{
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.start_cancelled", exception: exception);
			RecordingMessage = "Đã hủy bắt đầu ghi âm.";
		}
		catch (Exception exception)
		{
			diagnosticLog.Write(DiagnosticLogLevel.Error, "recording.start_failed", exception: exception);
			RecordingMessage = string.Empty;
			ShowErrorAlert("Không bắt đầu được ghi WAV", [
				"Kiểm tra quyền ghi và dung lượng thư mục."
			]);
		}
		finally
		{
			// Any cancellation issued through the owner is awaited before the fields are cleared
			// and the using statement disposes the source.
			await JoinRecordingStartCancellationAsync(cancellationOwner.JoinAndSeal());
			recordingStartCancellationOwner = null;
			recordingStartCancellation = null;
			// Busy remains true only when a stop is still in flight.
			IsRecordingBusy = !recordingStopTask.IsCompleted;
			RecordingJobStatus status = recording!.Status;
			// Work is recomputed from recorder status; if work remains without a monitor, one is
			// started so status keeps being polled and finalisation can happen.
			HasRecordingWork = IsRecordingBusy || status.Preparing || status.Stopping || status.HasPendingWrites;
			IsRecordingActive = status.IsRecording;
			if (HasRecordingWork && recordingMonitorCancellation == null)
				BeginRecordingMonitor();
			RefreshRecordingCommands();
		}
	}

	/// <summary>
	/// Returns without any message when recording is unavailable, disallowed, an AI test is active,
	/// a start is pending or work remains; otherwise it records each distinct session stream.
	/// </summary>
	private async Task StartAutomaticRecordingAsync()
	{
		if (recording is null || !IsRecordingAllowed || IsAiTestActive || recordingStartCancellation != null || HasRecordingWork)
			return;
		var selected = session.RecordingStreams.Distinct().ToArray();
		if (selected.Length == 0)
			return;
		using var cancellation = new CancellationTokenSource();
		var cancellationOwner = new RecordingStartCancellationOwner(cancellation);
		recordingStartCancellationOwner = cancellationOwner;
		recordingStartCancellation = cancellation;
		recordingGeneration = selected[0].Generation.Session;
		recordingFinalized = false;
		recordingFailureAlertShown = false;
		automaticRecording = true;
		// Once set, the archive id is reused by later automatic starts; it comes from the
		// transcript snapshot's session id when that has one, else from a new Guid.
		if (automaticRecordingArchiveId == Guid.Empty)
			automaticRecordingArchiveId = transcriptStore.Snapshot.SessionId is var sessionId && sessionId != Guid.Empty
				? sessionId : Guid.NewGuid();
		IsRecordingBusy = true; HasRecordingWork = true;
		RecordingMessage = "Đang chuẩn bị thư mục ghi âm…";
		RefreshRecordingCommands();
		try
		{
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.automatic_start_requested",
				new Dictionary<string, object?> { ["trackCount"] = selected.Length });
			// Fields are copied into locals before the thread-pool lambda reads them.
			var root = automaticRecordingRootDirectory;
			var archiveId = automaticRecordingArchiveId;
			await Task.Run(() => {
				// Checked before the directory is created, so a start cancelled early touches no
				// files.
				cancellation.Token.ThrowIfCancellationRequested();
				Directory.CreateDirectory(root);
				return recording.StartAsync(root, selected, cancellation.Token, archiveId);
			});
			cancellation.Token.ThrowIfCancellationRequested();
			// For a signed-in user the recording directory is tagged with that user id before the
			// archive index is updated.
			if (currentAuthentication is { } signedIn && !string.IsNullOrWhiteSpace(recording.Status.DirectoryPath))
			{
				var directory = recording.Status.DirectoryPath;
				await Task.Run(() => RecordingArchiveUploadState.EnsureOwnerAsync(directory, signedIn.UserId, cancellation.Token));
			}
			await UpdateRecordingArchiveIndexAsync(recording.Status.DirectoryPath);
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.started", new Dictionary<string, object?> {
				["automatic"] = true,
				["trackCount"] = selected.Length
			});
			RefreshRecordingStatus();
			BeginRecordingMonitor();
		}
		catch (OperationCanceledException exception)
		{
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.start_cancelled", exception: exception);
			RecordingMessage = "Đã hủy ghi âm.";
		}
		catch (Exception exception)
		{
			diagnosticLog.Write(DiagnosticLogLevel.Error, "recording.start_failed", new Dictionary<string, object?> { ["automatic"] = true }, exception);
			// Rolls back a partly started generation; a rollback failure is only logged so the
			// start failure alert still appears.
			try { await recording!.StopGenerationAsync(selected[0].Generation.Session, default); }
			catch (Exception rollbackException)
			{
				diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.rollback_stop_failed", exception: rollbackException);
			}
			automaticRecording = false;
			RecordingMessage = "Không thể tự động ghi âm.";
			ShowErrorAlert("Không bắt đầu được ghi âm", [
				"Kiểm tra quyền ghi và dung lượng thư mục dữ liệu App."
			]);
		}
		finally
		{
			await JoinRecordingStartCancellationAsync(cancellationOwner.JoinAndSeal());
			recordingStartCancellationOwner = null;
			recordingStartCancellation = null;
			IsRecordingBusy = !recordingStopTask.IsCompleted;
			RecordingJobStatus status = recording.Status;
			HasRecordingWork = IsRecordingBusy || status.Preparing || status.Stopping || status.HasPendingWrites;
			IsRecordingActive = status.IsRecording;
			if (HasRecordingWork && recordingMonitorCancellation == null)
				BeginRecordingMonitor();
			RefreshRecordingCommands();
		}
	}

	/// <summary>
	/// Cancels any earlier monitor; that loop disposes its own source, and only the newest source
	/// is kept in the field.
	/// </summary>
	private void BeginRecordingMonitor()
	{
		recordingMonitorCancellation?.Cancel();
		var cancellation = new CancellationTokenSource();
		recordingMonitorCancellation = cancellation;
		_ = MonitorRecordingAsync(cancellation);
	}

	private async Task MonitorRecordingAsync(CancellationTokenSource cancellation)
	{
		try
		{
			while (!cancellation.IsCancellationRequested)
			{
				// The loop resumes on the thread pool, so the refresh is sent through
				// dispatchSession; cancellation is checked again there because it can be requested
				// between the delay and the dispatch.
				await Task.Delay(250, cancellation.Token).ConfigureAwait(false);
				dispatchSession.Invoke(() => { if (!cancellation.IsCancellationRequested) RefreshRecordingStatus(); });
			}
		}
		catch (OperationCanceledException) { }
		finally { cancellation.Dispose(); }
	}

	private void RefreshRecordingStatus()
	{
		if (recording is null)
			return;
		var status = recording.Status;
		// The alert fires once per recording: the flag is reset only by the start methods.
		if (status.Tracks.Any(track => track.Result is { } result && result.Reason != RecordingEndReason.Completed) && !recordingFailureAlertShown)
		{
			recordingFailureAlertShown = true;
			diagnosticLog.Write(DiagnosticLogLevel.Error, "recording.track_failed", new Dictionary<string, object?> {
				["failedTrackCount"] = status.Tracks.Count(track => track.Result is { } result && result.Reason != RecordingEndReason.Completed),
				["trackCount"] = status.Tracks.Count
			});
			ShowErrorAlert("Bản ghi chưa hoàn chỉnh", [
				"Một hoặc nhiều luồng WAV đã dừng do lỗi. Hãy kiểm tra các tệp partial trong thư mục đã chọn."
			]);
		}
		IsRecordingActive = status.IsRecording;
		HasRecordingWork = IsRecordingBusy || recordingStartCancellation != null || status.Preparing ||
			status.Stopping || status.HasPendingWrites;
		// Precedence: recording gives a count of accepting tracks; pending writes or stopping give
		// the finishing text; no tracks keep the current message; all tracks completed give the
		// finished path; otherwise empty.
		RecordingMessage = status.IsRecording
			? $"Đang ghi {status.Tracks.Count(track => track.Accepting)} luồng WAV. {status.DirectoryPath}"
			: status.HasPendingWrites || status.Stopping
				? "Đang hoàn tất tệp WAV. Chưa xác nhận đóng xong."
				: status.Tracks.Count == 0
					? RecordingMessage
				: status.Tracks.All(static track => track.Result?.Reason == RecordingEndReason.Completed)
					? $"Đã hoàn tất WAV: {status.DirectoryPath}"
					: string.Empty;
		// With no work left the monitor stops; if tracks exist, the recording is not yet finalized
		// and no stop is running, FinishRecordingAsync finalizes it without a stop command.
		if (!HasRecordingWork)
		{
			recordingMonitorCancellation?.Cancel();
			recordingMonitorCancellation = null;
			if (!recordingFinalized && status.Tracks.Count > 0 && recordingStopTask.IsCompleted)
				_ = FinishRecordingAsync();
		}
		RefreshRecordingCommands();
	}

	[RelayCommand(CanExecute = nameof(CanStopRecording))]
	private Task StopRecording() => FinishRecordingAsync();

	private async Task FinishRecordingAsync()
	{
		// Any pending start is cancelled before the null check, so a stop always interrupts a
		// start.
		Task cancelling = CancelRecordingStart();
		if (recording is null)
			return;
		// Return the current in-flight ownership task; never allow a second caller to observe a
		// completed task after replacing it and skip deterministic status shutdown.
		if (recordingStopTask.IsCompleted)
			recordingStopTask = FinishRecordingCoreAsync();
		// The start cancellation is joined even when the stop throws.
		try { await recordingStopTask; }
		finally { await JoinRecordingStartCancellationAsync(cancelling); }
		RefreshRecordingCommands();
	}

	private async Task FinishRecordingCoreAsync()
	{
		IsRecordingBusy = true; HasRecordingWork = true;
		RefreshRecordingCommands();
		// Captured before any await because the finally block clears automaticRecording once
		// finalized.
		bool saveTranscript = automaticRecording;
		try
		{
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.stop_requested", new Dictionary<string, object?> {
				["automatic"] = saveTranscript
			});
			// Without a known generation nothing is stopped and the method only reads status.
			if (recordingGeneration is { } generation)
				await Task.Run(() => recording!.StopGenerationAsync(generation));
			string directory = recording!.Status.DirectoryPath;
			// Only automatic recordings get transcripts, written as text and JSON next to the WAV
			// files; a transcript failure is alerted but does not mark the stop as failed.
			if (saveTranscript && !string.IsNullOrWhiteSpace(directory) &&
				await Task.Run(() => Directory.Exists(directory)))
			{
				try
				{
					ApplyTranscripts();
					var document = BuildTranscriptDocument();
					await TranscriptExportFile.WriteAsync(Path.Combine(directory, "transcript.txt"),
						document, TranscriptExportFormat.Text);
					await TranscriptExportFile.WriteAsync(Path.Combine(directory, "transcript.json"),
						document, TranscriptExportFormat.Json);
				}
				catch (Exception exception)
				{
					diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.transcript_save_failed", exception: exception);
					ShowErrorAlert("Không lưu được văn bản", [
						"Tệp WAV đã hoàn tất nhưng transcript không thể được ghi vào cùng thư mục."
					]);
				}
			}
			if (saveTranscript)
				await UpdateRecordingArchiveIndexAsync(directory);
			diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.stopped", new Dictionary<string, object?> {
				["automatic"] = saveTranscript
			});
		}
		catch (Exception exception)
		{
			diagnosticLog.Write(DiagnosticLogLevel.Error, "recording.stop_failed", exception: exception);
			RecordingMessage = string.Empty;
			ShowErrorAlert("Chưa đóng được tệp WAV", [
				"Hãy thử Dừng ghi âm lại. Không coi tệp là hoàn chỉnh."
			]);
		}
		finally
		{
			// Finalized only when the recorder reports nothing preparing, stopping or pending.
			// Otherwise the generation is kept, so another Stop targets the same generation; it is
			// also kept while a new start is pending.
			recordingFinalized = recording!.Status is {Preparing: false, Stopping: false, HasPendingWrites: false};
			if (recordingFinalized && recordingStartCancellation == null)
				recordingGeneration = null;
			if (recordingFinalized)
				automaticRecording = false;
			// Busy stays true when a start began during the stop.
			IsRecordingBusy = recordingStartCancellation != null;
			RefreshRecordingStatus();
		}
	}

	private async Task UpdateRecordingArchiveIndexAsync(string? directory)
	{
		if (string.IsNullOrWhiteSpace(directory))
			return;
		try
		{
			await Task.Run(() => {
				RecordingJobStatus? status = recording?.Status;
				// The current directory is passed only while the recorder is still recording, else
				// null.
				return recordingArchiveIndex.UpdateArchiveAsync(directory, status?.IsRecording == true ? status.DirectoryPath : null);
			});
			_ = RefreshPendingRecordingCountAsync();
		}
		catch (Exception exception)
		{
			diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.archive_index_update_failed", exception: exception);
			// A failed index update is only logged and flagged for a later refresh.
			recordingArchiveIndexNeedsRefresh = true;
		}
	}
}
