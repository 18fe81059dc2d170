using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Starts what the preflight approved: the free device test when one is pending, otherwise a
    /// paid session. A paid start first lets the user pick the profiles for the session when
    /// several fit; confirming that picker runs the checks and comes back here.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmStart))]
    private async Task ConfirmStart()
    {
        if (!CanConfirmStart() || !sessionStartCompletion.IsCompleted)
            return;
        using var cancellation = new CancellationTokenSource();
        sessionStartCancellation = cancellation;
        // Continuations run asynchronously so a waiting stop does not resume inside finally.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        sessionStartCompletion = completed.Task;
        try
        {
            if (pendingAiTestStart)
            {
                await StartAiTestAfterConsentAsync(cancellation.Token);
                return;
            }
            // The picker is offered once per start: after it is confirmed the chosen profiles are
            // kept and the start continues.
            if (sessionDomainProfiles.Count == 0 && sessionScripts.Count == 0
                && await OpenSessionPreparationIfNeededAsync(cancellation.Token))
                return;
            await StartPaidSessionAsync(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            if (ReferenceEquals(sessionStartCancellation, cancellation))
                sessionStartCancellation = null;
            completed.TrySetResult();
            ClearStartRequestBusy();
            ConfirmStartCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Reserves the input, obtains the paid grant, prepares the contextual profiles and starts the
    /// local session. On failure the paid grant is released once the input is closed, and the
    /// page returns to the session setup.
    /// </summary>
    private async Task StartPaidSessionAsync(CancellationToken cancellationToken)
    {
        var activeRoutes = Routes.Where(route => route.Enabled).ToArray();
        var authorizationService = translationAuthorization ??
            throw new AuthenticationException("AUTH_REQUIRED", "Backend cấp quyền dịch chưa được cấu hình.");
        try
        {
            // The profiles are read again at the moment of the start.
            var (domain, script) = ActiveContextualProfiles(sessionProfileLibrary);
            await PrepareSelectedChromeInputAsync(false, cancellationToken);
            var inputAdmission = BeginInputAdmission();
            diagnosticLog.Write(DiagnosticLogLevel.Information, "authorization.paid_start_requested",
                new Dictionary<string, object?> { ["outputCount"] = activeRoutes.Length, ["mode"] = TranslationMode });
            StatusMessage = "Đang xin quyền phiên dịch...";
            var validSession = await RequireValidAuthenticationAsync(cancellationToken);
            inputAdmission.ValidateReady();
            activeBackendSession = await authorizationService.StartPaidAsync(
                validSession.IdToken, CreateAuthorizationRequest(), cancellationToken);
            // The grant is stored before the cancellation check, so a cancel landing here still
            // leaves the catch block a session to end.
            cancellationToken.ThrowIfCancellationRequested();
            ApplyPaidAuthorization(activeBackendSession);
            diagnosticLog.Write(DiagnosticLogLevel.Information, "authorization.paid_granted");

            if (script is not null)
                script = await PrepareScriptForSessionAsync(script, domain, cancellationToken);
            if (SelectedAiProvider == AiProvider.Google && TranslationMode == "domain"
                && domain?.Quality == DomainTranslationQuality.HighAccuracy && contextualProviders is not null)
            {
                await contextualProviders.PrepareDomainGlossariesAsync(
                    domain,
                    activeRoutes.Select(route => SessionRoute(route).Stream.TargetLanguage).ToArray(),
                    activeBackendSession.SessionId,
                    validSession.IdToken,
                    cancellationToken);
            }
            activeSessionDomainProfile = domain;
            activeSessionScriptProfile = script;
            await ConfigureContextualCoordinatorAsync(domain, script);
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again after the awaits, because the input can be lost meanwhile.
            inputAdmission.ValidateReady();

            IsPreflightOpen = false;
            AudioConsent = false;
            CurrentPage = "Dịch trực tiếp";
            IsRunning = true;
            var request = new SessionStartRequest(
                inputAdmission.Selection.Source.Selection.SourceId,
                activeRoutes.Select(SessionRoute).ToArray(),
                true,
                ProviderLanguageCode(SourceLanguage),
                InputSource: inputAdmission.Selection,
                InputReservation: inputAdmission);
            sessionInputReservation = inputAdmission;
            // Kept for resuming after a pause.
            resumeRequest = request;
            foreach (var route in activeRoutes) route.Status = "Connecting";
            await session.StartAsync(request, ResolveProviderCredential(activeBackendSession), cancellationToken);
            // The prepared Chrome input is committed only after the session started, so a failed
            // start leaves it for ClosePreparedChromeInputAsync.
            CommitPreparedChromeInput();
            paidSessionStartSucceeded = true;
            cancellationToken.ThrowIfCancellationRequested();
            diagnosticLog.Write(DiagnosticLogLevel.Information, "session.started",
                new Dictionary<string, object?> { ["outputCount"] = activeRoutes.Length });
        }
        catch (Exception error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "session.start_failed", exception: error);
            // A cancelled start that got the local session going is stopped before any paid
            // cleanup.
            if (cancellationToken.IsCancellationRequested
                && session.State is SessionState.Validating or SessionState.Connecting or SessionState.Running or SessionState.PartiallyRunning or SessionState.Reconnecting)
                await StopLocalSessionAsync("cancelled_start");
            // The paid grant is released only when the prepared Chrome input closed.
            if (await ClosePreparedChromeInputAsync() && activeBackendSession?.Purpose == "paid")
                await EndPaidBackendAsync("start_error");
            paidSessionStartSucceeded = false;
            activeSessionDomainProfile = null;
            activeSessionScriptProfile = null;
            IsRunning = false;
            CurrentPage = "Cấu hình phiên";
            // A cancellation by the user resets quietly.
            if (error is OperationCanceledException && cancellationToken.IsCancellationRequested)
                return;
            MarkInputStartupFailurePresented(error);
            ShowErrorAlert(
                "Không bắt đầu được phiên dịch",
                KnownAudioInputStartupMessage(error)
                ?? (error is AuthenticationException auth
                    ? AiProviderLabels.Message(auth.Message)
                    : error is InvalidOperationException
                        ? error.Message
                        : "Kiểm tra thiết bị, dịch vụ AI và mạng."));
        }
    }
}
