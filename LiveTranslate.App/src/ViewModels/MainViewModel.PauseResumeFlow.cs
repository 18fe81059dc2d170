/*
 * Pauses or resumes a recording session, and ends a paid backend session that an earlier run left
 * active on this device. A pause cancels any recording start, pauses the local session, finishes
 * the recording and ends the paid backend session. A resume rebuilds the saved start request,
 * refreshes a Chrome tab capture if that is the source, and requests new paid authorization when
 * an authorization service exists. It then restarts the local session with the routes' current
 * volume and mute settings. Each toggle publishes its cancellation source and a completion task in
 * shared fields so other code can cancel or await it. Failures are logged, partly rolled back and
 * shown in an alert instead of being rethrown.
 */
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The command is enabled by CanPauseResume, and its work is done by ToggleRecordingPauseAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPauseResume))]
    private Task PauseResume() => ToggleRecordingPauseAsync();

    private async Task ToggleRecordingPauseAsync()
    {
        // CanPauseResume is checked again after the context-switch cancellation, because that
        // await can change whether a toggle is still allowed.
        if (!CanPauseResume()) return;

        // A normal pause supersedes a context switch still waiting for confirmation.
        if (!await CancelPendingLiveContextSwitchAsync()) {
            // The pending context switch could not be cancelled, so nothing is toggled.
            ShowErrorAlert(
                "Chưa thể tạm dừng",
                "Tác vụ chuyển ngữ cảnh vẫn đang đóng. Hãy thử lại sau ít giây.");
            return;
        }
        if (!CanPauseResume()) return;

        // The shared field is cleared in finally only if it still points to this source, so a
        // newer toggle that replaced it keeps its own.
        using var resumeSource = new CancellationTokenSource();
        sessionStartCancellation = resumeSource;
        // RunContinuationsAsynchronously keeps code awaiting sessionStartCompletion from running
        // inline inside the finally block that completes it.
        var sessionStartSource = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        sessionStartCompletion = sessionStartSource.Task;
        var resumeToken = resumeSource.Token;
        // Both flags are set before any await so that other handlers see the transition. The
        // finally block resets only IsPauseTransition.
        IsPauseTransition = true;
        acceptsInputLevel = false;
        try
        {
            if (IsPaused)
            {
                var request = resumeRequest;
                // Without a saved request there is nothing to resume, but the finally block still
                // runs.
                if (request == null) return;
                var reservation = sessionInputReservation
                                  ?? throw new InvalidOperationException(
                                      "Phiên đã mất reservation "
                                      + "nguồn âm thanh. Hãy dừng phiên.");

                // For a Chrome tab source the capture is prepared again and the refreshed input is
                // saved back to resumeRequest, so a later resume reuses it.
                if (reservation.Selection.Source.Selection.Type
                    == AudioInputSourceType.ChromeTab)
                {
                    await PrepareSelectedChromeInputAsync(
                        true, resumeToken);
                    var resumeInput
                        = reservation.RefreshChromeCaptureForResume();
                    request = request with
                    {
                        InputSource = resumeInput,
                        InputReservation = reservation
                    };
                    resumeRequest = request;
                }
                // ValidateReady is repeated after the authentication and paid-start awaits,
                // because the reservation can become unusable while waiting.
                reservation.ValidateReady();

                if (translationAuthorization != null)
                {
                    // A paid session left from an earlier attempt is ended
                    // before a new one is requested.
                    if (activeBackendSession?.Purpose == "paid"
                        && !await EndPaidBackendAsync(
                            "paused_retry"))
                        return;

                    diagnosticLog.Write(
                        DiagnosticLogLevel.Information,
                        "authorization.paid_resume_requested");
                    AuthenticationSession validSession
                        = await RequireValidAuthenticationAsync(resumeToken);
                    reservation.ValidateReady();
                    activeBackendSession
                        = await translationAuthorization.StartPaidAsync(
                            validSession.IdToken,
                            CreateAuthorizationRequest(),
                            resumeToken);
                    // The new authorization is applied only if the resume was not cancelled while
                    // StartPaidAsync ran.
                    resumeToken.ThrowIfCancellationRequested();
                    ApplyPaidAuthorization(activeBackendSession);
                    // Glossaries are prepared only for Google in domain mode with a high-accuracy
                    // profile. Target languages come from enabled routes only: routes for en and
                    // ja enabled with fr disabled give [en, ja].
                    if (SelectedAiProvider == AiProvider.Google
                        && TranslationMode == "domain"
                        && activeSessionDomainProfile?.Quality
                           == DomainTranslationQuality.HighAccuracy
                        && contextualProviders != null)
                    {
                        await contextualProviders
                            .PrepareDomainGlossariesAsync(
                                activeSessionDomainProfile,
                                request.Routes
                                    .Where(route => route.Enabled)
                                    .Select(route => route.Stream.TargetLanguage)
                                    .ToArray(),
                                activeBackendSession.SessionId,
                                validSession.IdToken,
                                resumeToken);
                    }
                    diagnosticLog.Write(
                        DiagnosticLogLevel.Information,
                        "authorization.paid_resume_granted");
                }

                // Saved routes take Volume and Muted from the view model with the same Id, so
                // changes made while paused apply on resume. First throws if no view model
                // matches.
                var routes = request.Routes.Select(route =>
                {
                    var vm = Routes.First(r => r.Id == route.Id);
                    return route with { Volume = vm.Volume, Muted = vm.IsMuted };
                }).ToArray();
                foreach (var route in Routes) if (route.Enabled) route.Status = "Connecting";
                resumeToken.ThrowIfCancellationRequested();
                reservation.ValidateReady();
                try
                {
                    await session.StartAsync(
                        request with { Routes = routes },
                        ResolveProviderCredential(
                            activeBackendSession),
                        resumeToken);
                    // The prepared Chrome input is committed only after the session has started.
                    CommitPreparedChromeInput();
                }
                catch (Exception ex)
                {
                    diagnosticLog.Write(
                        DiagnosticLogLevel.Error,
                        "session.resume_start_failed",
                        exception: ex);
                    // On a failed start the prepared Chrome input is closed. The paid session is
                    // ended only when closing returns true, and the error then goes to the outer
                    // catch.
                    if (await ClosePreparedChromeInputAsync())
                        await EndPaidBackendAsync("start_error");
                    throw;
                }
                paidSessionStartSucceeded = true;
                resumeToken.ThrowIfCancellationRequested();

                // A microphone that is available again after the resume
                // clears the disconnected state.
                if (session.State is SessionState.Running
                    or SessionState.Reconnecting
                    && reservation.Selection.Source.Selection is { Type: AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice } resumeMicSelection
                    && Microphones.Any(mic => mic.IsActive && EndpointMatchesSelection(mic, resumeMicSelection)))
                    IsSessionMicrophoneDisconnected = false;
                // A start that leaves the session Faulted ends the paid session without throwing.
                if (session.State == SessionState.Faulted)
                    await EndPaidBackendAsync("error");
            }
            else
            {
                paidSessionStartSucceeded = false;
                CancelRecordingStart();
                Exception? pauseStopFailure = null;
                // A pause failure is held so the recording can still be finished. It is then
                // rethrown with its original stack trace.
                try { await session.PauseAsync(resumeToken); }
                catch (Exception ex) { pauseStopFailure = ex; }
                // Recording is finished even when the pause itself failed.
                if (!HasUnconfirmedSessionCleanup
                    && session.State is SessionState.Paused
                        or SessionState.Stopped or SessionState.Faulted)
                    await FinishRecordingAsync();
                if (pauseStopFailure != null)
                    ExceptionDispatchInfo.Capture(pauseStopFailure).Throw();
                // If ending the paid session reports failure, the method returns quietly.
                if (!await EndPaidBackendAsync("paused")) return;
            }
        }
        catch (Exception ex)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "session.pause_resume_failed",
                exception: ex);
            // A resume that was cancelled while connecting or running is stopped locally.
            if (resumeToken.IsCancellationRequested
                && session.State is SessionState.Connecting
                    or SessionState.Running or SessionState.Reconnecting
                    or SessionState.Connecting)
                await StopLocalSessionAsync("cancelled_resume");
            await ClosePreparedChromeInputAsync();
            // The paid session is released only once the local session has
            // settled and no local stop is still pending.
            if ((session.State == SessionState.Paused || resumeToken.IsCancellationRequested)
                && activeBackendSession?.Purpose == "paid"
                && session.State is SessionState.Idle or SessionState.Paused
                    or SessionState.Stopped or SessionState.Faulted
                && localSessionStopTask is not { IsCompleted: false }
                && !session.RequiresRestart
                && !audioInputs.RequiresRestart)
                await EndPaidBackendAsync("resume_error");

            // Enabled routes show Paused again when the session stayed paused.
            if (session.State == SessionState.Paused)
                foreach (var r in Routes.Where(r => r.Enabled)) r.Status = "Paused";
            // KnownAudioInputStartupMessage gives a specific text for exceptions it recognizes.
            // Otherwise the generic message is shown.
            ShowErrorAlert("Không thể thay đổi trạng thái phiên",
                KnownAudioInputStartupMessage(ex)
                    ?? "Không hoàn tất được tạm dừng/tiếp tục. "
                    + "Kiểm tra thiết bị và kết nối, hoặc bấm Dừng.");
        }
        finally
        {
            IsPauseTransition = false;
            if (object.ReferenceEquals(sessionStartCancellation, resumeSource))
                sessionStartCancellation = null;
            // Completing the task here releases every awaiter of sessionStartCompletion on each
            // exit once the task exists, including early returns.
            sessionStartSource.TrySetResult();
            ((IRelayCommand)PauseResumeCommand).NotifyCanExecuteChanged();
        }
    }

    // A paid session that an earlier run left active on this device is ended
    // before its entitlement is used.
    private async Task<EntitlementSnapshot> EndOrphanedPaidSessionAsync(
        EntitlementSnapshot entitlement, AuthenticationSession session)
    {
        // The entitlement is returned unchanged when there is no authorization service or its paid
        // session is not an orphan on this device.
        if (translationAuthorization == null
            || !IsOrphanedPaidSessionOnThisDevice(entitlement, DeviceId))
            return entitlement;

        diagnosticLog.Write(DiagnosticLogLevel.Warning,
            "authorization.orphaned_paid_session_detected");
        // CancellationToken.None means the end request is not cancelled.
        var ended = await translationAuthorization.EndPaidAsync(
            session.IdToken, entitlement.ActiveSessionId, "client_restarted",
            CancellationToken.None);
        diagnosticLog.Write(DiagnosticLogLevel.Information,
            "authorization.orphaned_paid_session_ended");
        // The server's remaining seconds are used when given. Otherwise they are computed: with
        // ExpiresAt 12:10:00 and ServerNow 12:08:30.4 the gap is 89.6 s, which floors to 89, and a
        // time past expiry clamps to 0.
        return entitlement with
        {
            ExpiresAt = null,
            ServerNow = ended.ServerNow,
            RemainingSeconds = ended.RemainingSeconds
                ?? Math.Max(0L, (long)Math.Floor(
                    (entitlement.ExpiresAt!.Value - ended.ServerNow).TotalSeconds)),
            PaidSessionActive = false,
            ActiveSessionId = "",
            ActiveSessionDeviceId = "",
        };
    }
}
