/*
 * Relay commands for the main view model cover several areas: audio output recovery, test tones,
 * choosing an audio input, maintenance recording, the Chrome extension bridge, login and logout,
 * usage tests, credential persistence and domain dictionary review. Each command changes
 * observable state and reports its outcome through SetDiagnosticsStatus or SetWindowsMessage. It
 * then republishes the affected presentation (audio health, Chrome extension or domain review),
 * often followed by a refresh that is not awaited. Output recovery takes two steps: a request
 * stores a challenge and marks diagnostics busy, and only a confirm that arrives after the
 * challenge progress reaches 100 percent runs the reset. Both credential commands first wait for
 * any credential save already in flight.
 */
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Themes;
using LiveTranslate.Core.Models;
using LiveTranslate.Infrastructure.Configuration;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Begins an output reset without performing it: it stores a challenge built for the row and
    /// shows its progress, and ConfirmAudioOutputRecovery later does the reset. Only one challenge
    /// can be pending. A second request while one exists just posts a warning naming the pending
    /// device and leaves that challenge in place.
    /// </summary>
    [RelayCommand]
    private void RequestAudioOutputRecovery(AudioHealthOutputRow outputRow)
    {
        if (!CanResetAudioOutput(outputRow)) return;
        if (AudioOutputRecoveryChallenge is not null)
        {
            SetDiagnosticsStatus(new(DiagnosticsStatusKind.Warning, GetAudioHealthText($"Restablecimiento de «{AudioOutputRecoveryChallenge.DisplayName}» en espera."), Title: GetAudioHealthText("Puerta móvil activa")));
            return;
        }

        // AudioDiagnosticsBusy stays true until CancelAudioOutputRecovery runs or the finally
        // block in ResetAudioOutputAfterReviewAsync runs. A confirm that is refused for lack of
        // progress does not clear it.
        AudioDiagnosticsBusy = true;
        AudioOutputRecoveryChallenge = CreateAudioOutputRecoveryChallenge(outputRow);
        RaiseDiagnosticsPresentation();
        // The title is formatted with the invariant culture, so the percentage digits do not
        // depend on the user's locale.
        SetDiagnosticsStatus(new(
            DiagnosticsStatusKind.Success,
            GetAudioHealthText($"Mueva el ratón 2 px para confirmar «{outputRow.DisplayName}» o cancele el bloqueo de 12 s."),
            Title: string.Format(CultureInfo.InvariantCulture, GetAudioHealthText("{0}% del desafío consumido"), AudioOutputRecoveryProgressPercent)));
    }

    /// <summary>
    /// Does nothing when no challenge is pending. Otherwise it drops the challenge and the busy
    /// flag, and the audio devices are not touched.
    /// </summary>
    [RelayCommand]
    private void CancelAudioOutputRecovery()
    {
        if (AudioOutputRecoveryChallenge is null) return;
        AudioOutputRecoveryChallenge = null;
        AudioDiagnosticsBusy = false;
        SetDiagnosticsStatus(new(DiagnosticsStatusKind.Success, GetAudioHealthText("Desafío de restablecimiento cancelado."), Title: GetAudioHealthText("Sin cambios en el audio")));
    }

    [RelayCommand]
    private void ConfirmAudioOutputRecovery()
    {
        // The challenge is read into a local so that the reset still receives it after the
        // property is cleared below.
        var challenge = AudioOutputRecoveryChallenge;
        if (challenge is null) return;
        // Once the challenge property is cleared, the pending-challenge check in
        // RequestAudioOutputRecovery stops blocking. The busy flag stays set until the reset task
        // below finishes. The reset is not awaited, so its own catch blocks handle every failure.
        if (AudioOutputRecoveryProgressPercent >= 100)
        {
            AudioOutputRecoveryChallenge = null;
            _ = ResetAudioOutputAfterReviewAsync(challenge);
            return;
        }
        // The remaining distance is the challenge's MovementDistance minus the progress distance,
        // floored at zero. For example, a distance of 2 with progress 1 shows "Faltan 1 px".
        // Progress beyond the distance shows 0 px.
        SetDiagnosticsStatus(new(
            DiagnosticsStatusKind.Warning,
            GetAudioHealthText("Mueva el ratón hasta completar la barrera antes de confirmar."),
            Title: string.Format(CultureInfo.InvariantCulture, GetAudioHealthText("Faltan {0} px"), Math.Max(0, challenge.MovementDistance - AudioOutputRecoveryProgressDistance))));
    }

    /// <summary>
    /// Passes the device id and the expected default version captured when the challenge was
    /// created, and displays the text the state manager returns as the status. Cancellation,
    /// timeout and any other exception are turned into status text. ObjectDisposedException returns
    /// early with no status and no refresh.
    /// </summary>
    private async Task ResetAudioOutputAfterReviewAsync(AudioOutputReviewChallenge challenge)
    {
        string statusText;
        try
        {
            statusText = await _stateManager.ResetDefaultOutputAsync(
                challenge.DeviceId,
                challenge.ExpectedDefaultVersion);
        }
        catch (OperationCanceledException)
        {
            statusText = GetAudioHealthText("El restablecimiento remoto se canceló antes de cambiar el audio.");
        }
        catch (TimeoutException)
        {
            statusText = GetAudioHealthText("Tiempo de espera agotado al restablecer el audio.");
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            statusText = GetAudioHealthText($"No se pudo restablecer el audio: {ex.Message}");
        }
        finally
        {
            // The finally block also runs on the early return for ObjectDisposedException, so
            // every reset attempt ends with the busy flag cleared.
            AudioDiagnosticsBusy = false;
        }

        SetDiagnosticsStatus(new(DiagnosticsStatusKind.Success, statusText, Title: GetAudioHealthText("Audio restablecido")));
        // ConfigureAwait(true) resumes on the captured context, so the refreshed health data is
        // applied on that same context.
        await RefreshAudioHealthAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Acts as a toggle. If the row's tone can be stopped it is stopped, otherwise it is played
    /// when allowed, and when neither check passes nothing happens.
    /// </summary>
    [RelayCommand]
    private void PlayAudioHealthTone(AudioHealthOutputRow outputRow)
    {
        if (CanStopAudioHealthTone(outputRow))
        {
            StopAudioHealthTone(outputRow);
        }
        else if (CanPlayAudioHealthTone(outputRow))
        {
            PlayDiagnosticsTone(outputRow.DeviceId);
        }
    }

    [RelayCommand]
    private void StopAudioHealthTone(AudioHealthOutputRow outputRow)
    {
        if (CanStopAudioHealthTone(outputRow))
        {
            StopDiagnosticsTone(outputRow.DeviceId);
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartAfterAudioTest))]
    private async Task StartAfterAudioTest()
    {
        // This repeats the CanExecute check so that a direct call respects it as well. The runtime
        // starts only when the local audio test reports that audio is ready.
        if (!CanStartAfterAudioTest) return;
        var audioReady = await RunAudioTestLocallyAsync();
        if (audioReady) await StartRuntimeAsync();
    }

    [RelayCommand(CanExecute = nameof(CanOpenAudioInputChooser))]
    private async Task OpenAudioInputChooser()
    {
        if (!CanOpenAudioInputChooser) return;
        // The chooser is opened and published before the await, so it appears while the choice
        // list is still being refreshed.
        AudioChoiceSearchInvalid = false;
        AudioInputChoiceOpen = true;
        SetDiagnosticsStatus(new(DiagnosticsStatusKind.Success, GetAudioHealthText("Cambie la selección y pulse «Usar seleccionada» para confirmarla."), Title: GetAudioHealthText("Elegir entrada")));
        PublishAudioHealthPresentation();
        await RefreshAudioInputChoicesAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void CloseAudioInputChooser()
    {
        if (!CanCloseAudioInputChooser) return;

        AudioInputChoiceOpen = false;
        // Cancels any input-choice refresh that is still running. The status message states that
        // the current source is kept.
        _audioHealth.CancelInputChoiceRefresh();
        AudioChoiceSearchInvalid = false;
        SetDiagnosticsStatus(new(DiagnosticsStatusKind.Success, GetAudioHealthText("Selección de entrada cerrada; se conserva la fuente actual."), Title: GetAudioHealthText("Entrada sin cambios")));
        PublishAudioHealthPresentation();
    }

    [RelayCommand(CanExecute = nameof(CanOpenAudioInputChooser))]
    private async Task RefreshAudioInputChoices()
    {
        if (!CanOpenAudioInputChooser) return;
        await RefreshAudioInputChoicesAsync().ConfigureAwait(true);
        PublishAudioHealthPresentation();
    }

    [RelayCommand(CanExecute = nameof(CanConfirmAudioInputChoice))]
    private void ConfirmAudioInputChoice()
    {
        // Builds the new selection by copying the currently captured choices with only the input
        // replaced by the selected device id. When ApplyAudioHealthChoices returns false, the
        // chooser stays open and a warning is shown.
        if (SelectedAudioInputChoice is null || !CanConfirmAudioInputChoice) return;
        if (!ApplyAudioHealthChoices(CaptureAudioHealthChoices().Copy(AudioSelectionChoiceSource.Input, SelectedAudioInputChoice.DeviceId)))
        {
            SetDiagnosticsStatus(new(DiagnosticsStatusKind.Warning, GetAudioHealthText("No se pudo aplicar la selección: el perfil activo ha cambiado."), Title: GetAudioHealthText("Selección no aplicada")));
            PublishAudioHealthPresentation();
            return;
        }

        AudioInputChoiceOpen = false;
        // The choices are captured again after the apply, so the audit is armed with the applied
        // selection rather than the state before it.
        var auditChoices = CaptureAudioHealthChoices();
        _diagnostics.ArmAudioSelectionAudit(auditChoices, AudioSelectionChoiceSource.Input, SelectedAudioInputChoice.DisplayName);
        SetDiagnosticsStatus(new(DiagnosticsStatusKind.Success, $"{GetAudioHealthText("Nueva selección de entrada")}: {SelectedAudioInputChoice.DisplayName}.", Title: GetAudioHealthText("Entrada aplicada")));
        PublishAudioHealthPresentation();
        _ = RefreshAudioHealthAsync();
    }

    [RelayCommand]
    private void PrepareRecording()
    {
        // The profile is prepared synchronously. The result decides between the success text and
        // the error text, and the health refresh afterwards is not awaited.
        var prepared = _stateManager.PrepareRecordingProfile();
        var result = prepared
            ? new DiagnosticsActionResult(DiagnosticsStatusKind.Success, "Perfil de mantenimiento listo. No uses ese perfil durante una reunión.")
            : new DiagnosticsActionResult(DiagnosticsStatusKind.Error, "No se pudo guardar el perfil de grabación. Se mantuvo el perfil actual.");
        SetDiagnosticsStatus(result);
        RaiseDiagnosticsPresentation();
        PublishAudioHealthPresentation();
        _ = RefreshAudioHealthAsync();
    }

    [RelayCommand(CanExecute = nameof(CanStartRecording))]
    private async Task StartRecording()
    {
        // On failure, the error text is the recorder status fetched from the state manager, not a
        // fixed message.
        var started = await _stateManager.StartMaintenanceRecorderAsync();
        var result = started
            ? new DiagnosticsActionResult(DiagnosticsStatusKind.Success, "Grabación de mantenimiento iniciada.")
            : new DiagnosticsActionResult(DiagnosticsStatusKind.Error, await _stateManager.GetRecorderStatusTextAsync());
        // A non-error result clears _diagnosticsConsentFingerprint. A failed start keeps it.
        if (result.Kind != DiagnosticsStatusKind.Error) _diagnosticsConsentFingerprint = null;
        SetDiagnosticsStatus(result);
        RaiseDiagnosticsPresentation();
        PublishAudioHealthPresentation();
        await RefreshAudioHealthAsync();
    }

    [RelayCommand(CanExecute = nameof(CanStopRecording))]
    private async Task StopRecording()
    {
        var stopped = await _stateManager.StopMaintenanceRecorderAsync();
        var result = stopped
            ? new DiagnosticsActionResult(DiagnosticsStatusKind.Success, "Grabación detenida.")
            : new DiagnosticsActionResult(DiagnosticsStatusKind.Error, await _stateManager.GetRecorderStatusTextAsync());
        // This follows the same rule as StartRecording: only a stop that does not end in an error
        // clears the consent fingerprint.
        if (result.Kind != DiagnosticsStatusKind.Error) _diagnosticsConsentFingerprint = null;
        SetDiagnosticsStatus(result);
        RaiseDiagnosticsPresentation();
        PublishAudioHealthPresentation();
        await RefreshAudioHealthAsync();
    }

    [RelayCommand(CanExecute = nameof(CanConfigureChromeExtension))]
    private async Task OpenChromeBridge()
    {
        // The property pattern is true when Runtime is null, not running, or running but stopping.
        // In those cases, and only when the binding is not ready, the isolated bridge is activated
        // before setup opens.
        if (!_bindingReady && _stateManager.CurrentState.Runtime is not { IsRunning: true, IsStopping: false })
            await ActivateIsolatedChromeBridgeAsync();

        IsConfiguringChromeBridge = true;
        // Setting the lock to DateTimeOffset.MinValue puts its end at the earliest possible time,
        // so the failure-session lock is released when setup opens.
        ChromeFailureSessionLockedUntilUtc = DateTimeOffset.MinValue;
        // Raises change notifications for the Chrome setup and failure-session properties that
        // depend on the two values set above.
        Notify(nameof(IsChromeExtensionSetupNeeded), nameof(ChromeExtensionSetupHeadline), nameof(ChromeExtensionSetupDetail), nameof(ChromeExtensionSetupStatus), nameof(ChromeExtensionSetupStatusColor), nameof(ChromeExtensionSetupActionText), nameof(IsChromeExtensionManagementAvailable), nameof(CanConfigureChromeExtension), nameof(CanUnlinkChromeExtension), nameof(ChromeExtensionVisualState), nameof(ChromeExtensionStatusPulseDurationSeconds), nameof(IsChromeFailureObservationLocked), nameof(CanStopChromeFailureSession), nameof(AreChromeFailureSessionControlsVisible), nameof(ChromeFailureSessionStatusDetail));
    }

    [RelayCommand(CanExecute = nameof(CanConfigureChromeExtension))]
    private async Task ResetChromeExtensionPairing()
    {
        await _chrome.ResetPairingAsync();
        RaiseChromeExtensionPresentation();
        PublishAudioHealthPresentation();
    }

    [RelayCommand(CanExecute = nameof(CanUnlinkChromeExtension))]
    private async Task UnlinkChromeExtension()
    {
        // A connected pairing is reset before it is unlinked. In any other state, only the unlink
        // runs.
        if (ChromeExtensionSetupStatus.State == ChromeExtensionStatusState.Connected) await _chrome.ResetPairingAsync();
        await _chrome.UnlinkPairingAsync();
        DispatchChromeExtensionAccess();
        RaiseChromeExtensionPresentation();
        PublishAudioHealthPresentation();
    }

    [RelayCommand]
    private void ToggleChromeChooserGuide()
    {
        if (!CanConfigureChromeExtension) return;
        // Every toggle, and every close below, also clears the copied cue, so a reopened guide
        // never starts out showing "copied".
        ChromeChooserGuideOpen = !ChromeChooserGuideOpen;
        ChromeChooserGuideCopied = false;
        Notify(nameof(ChromeChooserGuideCopyText), nameof(ChromeChooserGuideCopySuccess));
    }

    [RelayCommand]
    private void CloseChromeChooserGuide()
    {
        if (!CanConfigureChromeExtension) return;
        ChromeChooserGuideOpen = false;
        ChromeChooserGuideCopied = false;
        Notify(nameof(ChromeChooserGuideCopyText), nameof(ChromeChooserGuideCopySuccess));
    }

    [RelayCommand]
    private async Task CopyChromeExtensionsAddress()
    {
        // The copied cue is set only when the clipboard write reports success. A failed write
        // leaves the guide unchanged.
        if (!await SetClipboardTextAsync(ChromeExtensionsManageUrl)) return;

        ChromeChooserGuideCopied = true;
        Notify(nameof(ChromeChooserGuideCopyText), nameof(ChromeChooserGuideCopySuccess));
        _ = ClearChromeChooserGuideCopiedCueAsync();
    }

    /// <summary>
    /// Waits 1200 ms and then clears the cue. If the cue was already cleared, for example by
    /// toggling or closing the guide, it returns without notifying.
    /// </summary>
    private async Task ClearChromeChooserGuideCopiedCueAsync()
    {
        await Task.Delay(1200);
        if (!ChromeChooserGuideCopied) return;
        ChromeChooserGuideCopied = false;
        Notify(nameof(ChromeChooserGuideCopyText), nameof(ChromeChooserGuideCopySuccess));
    }

    [RelayCommand(CanExecute = nameof(CanDownloadChromeExtension))]
    private async Task DownloadChromeExtension()
    {
        // Only IOException and UnauthorizedAccessException are turned into warnings, and any other
        // exception leaves the command. After either handled outcome, the extension presentation
        // is refreshed.
        try
        {
            await _chrome.DownloadExtensionCopyAsync();
            SetWindowsMessage("Copia de la extensión descargada para «Cargar descomprimida».");
            SetDiagnosticsStatus(new(DiagnosticsStatusKind.Success, "Copia de la extensión descargada en la carpeta Descargas.", Title: "Extensión descargada"));
        }
        catch (IOException ex)
        {
            SetWindowsMessage("No se pudo guardar la copia de la extensión.");
            SetDiagnosticsStatus(new(DiagnosticsStatusKind.Warning, SafeUserMessage(ex), Title: "Descarga no completada"));
        }
        catch (UnauthorizedAccessException ex)
        {
            SetWindowsMessage("No se pudo guardar la copia de la extensión.");
            SetDiagnosticsStatus(new(DiagnosticsStatusKind.Warning, SafeUserMessage(ex), Title: "Descarga no completada"));
        }

        RaiseChromeExtensionPresentation();
    }

    [RelayCommand(CanExecute = nameof(CanStopChromeFailureSession))]
    private async Task StopChromeFailureSession()
    {
        if (!CanStopChromeFailureSession) return;

        // When the capture session refuses to stop, only the messages change: the UI reports that
        // the session is still protected and asks for a retry.
        var accepted = await _chrome.StopFailureCaptureSessionAsync();
        SetWindowsMessage(accepted
            ? "Revisión de Chrome detenida; las capturas ya guardadas siguen disponibles para seleccionarlas."
            : "No se pudo detener ahora la revisión; vuelve a intentarlo en unos momentos.");
        SetDiagnosticsStatus(accepted
            ? new(DiagnosticsStatusKind.Success, "Se detuvo la revisión asistida de Chrome y se conservaron las capturas guardadas.", Title: "Revisión detenida")
            : new(DiagnosticsStatusKind.Warning, "La revisión está protegida para evitar datos incompletos. Reintenta en unos momentos o cierra LiveTranslate.", Title: "Revisión todavía protegida"));
        RaiseChromeExtensionPresentation();
    }

    [RelayCommand(CanExecute = nameof(CanChooseChromeFailureSource))]
    private async Task ChooseChromeFailureSource()
    {
        if (!CanChooseChromeFailureSource) return;

        // The bottom sheet stays open while the bridge activates, and the finally block closes it
        // even if activation throws.
        IsConfiguringChromeBridge = false;
        OpenBottomSheet(BottomSheet.AudioHealthChoices);
        try
        {
            var accepted = await ActivateIsolatedChromeBridgeAsync();
            DispatchChromeExtensionAccess();
            // Trim removes the joining space when either part is empty. For example, headline
            // "Conectado" with an empty detail gives "Conectado", and two empty parts give an
            // empty status.
            var status = $"{ChromeExtensionSetupHeadline} {ChromeExtensionSetupDetail}".Trim();
            SetWindowsMessage(accepted
                ? $"Listo para capturar sonido de una pestaña. {status}"
                : $"No se pudo activar la puente de Chrome desde LiveTranslate. {status}");
            SetDiagnosticsStatus(accepted
                ? new(DiagnosticsStatusKind.Success, "Abre el campo, elige la extensión y, cuando Chrome pida capturar sonido, selecciona «Pestaña actual» y confirma. La narración se ocultará después de la prueba segura.", Title: "Laboratorio de Chrome listo")
                : new(DiagnosticsStatusKind.Warning, status, Title: "Esperando vinculación de Chrome"));
        }
        finally
        {
            CloseBottomSheet();
        }

        RaiseChromeExtensionPresentation();
    }

    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    [RelayCommand]
    private async Task SubmitLogin()
    {
        // Blank or whitespace input only refreshes the session text. Nothing is committed and the
        // input is kept.
        if (string.IsNullOrWhiteSpace(ApiKeyInput))
        {
            Notify(nameof(SessionPrimaryTitle), nameof(SessionDetail), nameof(HasSessionErrorMessage), nameof(SessionErrorMessage));
            return;
        }

        // The input is cleared whether or not the commit had an effect. The informational toast
        // appears only when it did.
        var credentialHadEffect = await CommitActiveCredentialAsync();
        Notify(nameof(SessionPrimaryTitle), nameof(SessionDetail), nameof(HasSessionErrorMessage), nameof(SessionErrorMessage));
        ApiKeyInput = string.Empty;
        if (credentialHadEffect)
            ShowError(SessionPrimaryTitle, SessionDetail, severity: ToastSeverity.Info);
    }

    [RelayCommand]
    private void RequestLogout()
    {
        // Only arms a confirmation. Nothing is forgotten until ConfirmLogout runs.
        LogoutConfirmationPending = true;
        SetWindowsMessage("Confirma si quieres cerrar la sesión. No se borrará ninguna credencial.");
    }

    [RelayCommand]
    private void CancelLogout()
    {
        LogoutConfirmationPending = false;
        SetWindowsMessage("Sesión conservada.");
    }

    [RelayCommand]
    private async Task ConfirmLogout()
    {
        // The pending flag is cleared before the await, so the confirmation disappears
        // immediately. The toast severity is Info when the state manager reports that forgetting
        // the session had an effect and Warning when it does not.
        LogoutConfirmationPending = false;
        var hadEffect = await _stateManager.ForgetSessionAsync();
        ApiKeyInput = string.Empty;
        SetWindowsMessage("Sesión cerrada.");
        Notify(nameof(SessionPrimaryTitle), nameof(SessionDetail), nameof(SessionButtonText), nameof(HasSessionErrorMessage), nameof(SessionErrorMessage));
        ShowActionResult(hadEffect
            ? "Sesión cerrada y sincronizada con el motor local."
            : "Sesión cerrada en la app. No pude confirmar que el motor también limpió su cache; si quedara una aplicación anclada, cierra LiveTranslate y vuelve a abrirlo.",
            severity: hadEffect ? ToastSeverity.Info : ToastSeverity.Warning);
    }

    [RelayCommand]
    private void OpenUsageDetails()
    {
        // UsageDetailsVisible is notified rather than assigned, since the request flag set here is
        // what the notification picks up. The history load is not awaited.
        _openUsageDetailsRequested = true;
        _ = LoadUsageHistoryAsync();
        Notify(nameof(UsageDetailsVisible), nameof(PrimaryUsageMetric), nameof(SecondaryUsageMetric));
    }

    [RelayCommand]
    private void CloseUsageDetails()
    {
        // Unlike OpenUsageDetails, this assigns the visibility directly and then refreshes the two
        // usage metrics.
        UsageDetailsVisible = false;
        Notify(nameof(PrimaryUsageMetric), nameof(SecondaryUsageMetric));
    }

    [RelayCommand]
    private void ShowUsageInformation()
    {
        UsageInformationOpen = true;
        SetWindowsMessage("Abriendo información sobre cobro y facturación…");
    }

    [RelayCommand]
    private async Task ShowUsageHistory()
    {
        UsageHistoryOpen = true;
        await LoadUsageHistoryAsync();
    }

    /// <summary>
    /// The page index is not bounds-checked here. For example, page 0 passes -1 to
    /// LoadUsageHistoryPageAsync.
    /// </summary>
    [RelayCommand]
    private Task ShowPreviousUsageHistoryPage() => LoadUsageHistoryPageAsync(_usageHistoryPage - 1);

    [RelayCommand]
    private Task ShowNextUsageHistoryPage() => LoadUsageHistoryPageAsync(_usageHistoryPage + 1);

    [RelayCommand]
    private async Task RequestAiTest()
    {
        // UsageTestBusy keeps a second test from starting while one is running. The incremented
        // _usageTestRequest marks this call as the latest request.
        if (UsageTestBusy) return;
        UsageTestBusy = true;
        SetWindowsMessage("Probando uso de IA…");
        var request = ++_usageTestRequest;
        var testResult = await _stateManager.RequestUsageAiTestAsync();
        // When the counter has moved on since this call or plan information is open, the result is
        // dropped. In that case UsageTestBusy and the message are left as they are.
        if (request != _usageTestRequest || PlanInformationOpen) return;
        ShowRequestResult(testResult);
        UsageTestBusy = false;
        SetWindowsMessage("Prueba de uso registrada.");
        Notify(nameof(UsageDetailsVisible), nameof(PrimaryUsageMetric), nameof(SecondaryUsageMetric));
        _ = LoadUsageHistoryAsync();
    }

    [RelayCommand]
    private async Task EndAiTest()
    {
        // Mirrors RequestAiTest with the same busy flag and counter. The result's own title,
        // detail and severity are shown as a toast.
        if (UsageTestBusy) return;
        UsageTestBusy = true;
        SetWindowsMessage("Liberando prueba de uso…");
        var request = ++_usageTestRequest;
        var testResult = await _stateManager.EndUsageAiTestAsync();
        if (request != _usageTestRequest || PlanInformationOpen) return;
        ShowError(testResult.Title, testResult.Detail, severity: testResult.Severity);
        UsageTestBusy = false;
        SetWindowsMessage("Prueba de uso liberada.");
        Notify(nameof(UsageDetailsVisible), nameof(PrimaryUsageMetric), nameof(SecondaryUsageMetric));
        _ = LoadUsageHistoryAsync();
    }

    [RelayCommand]
    private void CloseAiTestResult()
    {
        // Only marks the result as dismissed and refreshes the usage properties that read that
        // flag.
        _aiTestResultDismissed = true;
        Notify(nameof(UsageDetailsVisible), nameof(PrimaryUsageMetric), nameof(SecondaryUsageMetric));
        SetWindowsMessage("Resultado cerrado.");
    }

    [RelayCommand(CanExecute = nameof(CanSaveCredentialPreference))]
    private async Task SaveCredentialPreference()
    {
        // While the credential fields hold unsaved text, the preference is not sent. Editing ends
        // and a warning explains that the option will be kept.
        if (HasCredentialFieldChanges)
        {
            EditingCredentialPreference = false;
            NotifyCredential();
            ShowError("Protección pendiente", "La opción de protección se conservará después de guardar o descartar los datos escritos.", severity: ToastSeverity.Warning);
            return;
        }
        if (!CanSaveCredentialPreference()) return;

        // When a save is in flight, this waits for it so that the new preference is applied after
        // it.
        var previousSave = CredentialPersistenceSave.HasValue ? _credentialPersistenceSaving : null;
        if (previousSave is not null) await previousSave;

        var desiredPreference = SelectedCredentialPersistence;
        try
        {
            // The preference goes to the state manager as a single flag that is true only for
            // ProtectAfterSaving.
            var status = await _stateManager.SetCiphertextPersistenceAsync(
                desiredPreference == CredentialPersistencePreference.ProtectAfterSaving);

            CredentialPersistencePending = status.Pending;
            CredentialPersistenceFallbackVisible = status.Mode == CredentialPersistenceMode.MemoryOnlyFallback;
            // The UI follows the returned mode, not the request. Only MemoryOnly maps to
            // DoNotProtect. For example, a ProtectAfterSaving request that returns
            // MemoryOnlyFallback keeps ProtectAfterSaving selected and shows the fallback notice.
            SelectedCredentialPersistence = status.Mode == CredentialPersistenceMode.MemoryOnly
                ? CredentialPersistencePreference.DoNotProtect
                : CredentialPersistencePreference.ProtectAfterSaving;
            EditingCredentialPreference = false;
            _credentialPreferenceReservation = null;
            NotifyCredential();

            if (status.Failure is null)
            {
                // The success text is chosen from the requested preference, not from the returned
                // mode.
                var message = desiredPreference == CredentialPersistencePreference.ProtectAfterSaving
                    ? Localize("Se guardará una versión protegida de la clave en este PC.")
                    : Localize("Preferencia guardada; esta sesión seguirá usando la clave en memoria.");
                SetWindowsMessage(message);
                ShowActionResult(message);
            }
            else
            {
                var message = Localize("No se pudo describir la preferencia de seguridad.");
                SetWindowsMessage(message);
                ShowError(message);
            }
        }
        catch (OperationCanceledException ex) { ShowOperationError(ex); }
        catch (InvalidOperationException ex) { ShowOperationError(ex); }
        catch (UnauthorizedAccessException ex) { ShowOperationError(ex); }
        catch (IOException ex) { ShowOperationError(ex); }
    }

    /// <summary>
    /// The same text from SafeDiagnosticMessage goes to both the window message and the error
    /// toast.
    /// </summary>
    private void ShowOperationError(Exception exception)
    {
        var detail = SafeDiagnosticMessage(exception);
        SetWindowsMessage(detail);
        ShowError(detail);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteStoredApiKey))]
    private async Task DeleteStoredApiKey()
    {
        // Pending text in the credential fields blocks deletion, in the same way it blocks saving
        // the preference.
        if (HasCredentialFieldChanges)
        {
            EditingCredentialPreference = false;
            NotifyCredential();
            ShowError("Cambios pendientes", "Revisa o descarta el texto escrito antes de borrar la credencial guardada.", severity: ToastSeverity.Warning);
            return;
        }
        if (!CanDeleteStoredApiKey()) return;

        var previousSave = CredentialPersistenceSave.HasValue ? _credentialPersistenceSaving : null;
        if (previousSave is not null) await previousSave;

        // No key is deleted here. The command records a pending deletion and clears the input and
        // persistence flags. The message says the stored key is removed when the preference is
        // saved.
        _pendingDeleteStoredApiKey = true;
        ApiKeyInput = string.Empty;
        CredentialPersistencePending = false;
        CredentialPersistenceFallbackVisible = false;
        EditingCredentialPreference = false;
        _credentialPreferenceReservation = null;
        NotifyCredential();

        SetWindowsMessage("La clave guardada se borrará cuando guardes esta preferencia; mientras tanto, esta sesión seguirá usando la clave en memoria.");
    }

    [RelayCommand]
    private void SetDomainReviewFilter(string? value)
    {
        // Enum.TryParse is case-sensitive and also accepts numeric strings. A null or unknown
        // value leaves the current filter unchanged.
        if (Enum.TryParse<DomainCandidateReviewFilter>(value, out var filter)) DomainReviewFilter = filter;
    }

    [RelayCommand]
    private void ShowDomainReviewContext(DomainCandidateReviewRow? row)
    {
        if (row is null) return;
        // Rows in the Recommended bucket open under the Automatic filter, and all other rows open
        // under NeedsReview. The source panel opens only for NeedsReview.
        DomainReviewFilter = row.Bucket == DomainReviewBucket.Recommended
            ? DomainCandidateReviewFilter.Automatic
            : DomainCandidateReviewFilter.NeedsReview;
        DomainReviewSelectedTerm = row.Term;
        DomainReviewContextSourceOpen = DomainReviewFilter == DomainCandidateReviewFilter.NeedsReview;
        DomainReviewContextOpen = true;
        PublishDomainReviewPresentation();
        // The context panel is published before the context loads, and that load is not awaited.
        _ = RefreshSelectedDomainReviewContextAsync();
    }

    [RelayCommand]
    private void CloseDomainReviewContext()
    {
        DomainReviewContextOpen = false;
        PublishDomainReviewPresentation();
    }

    /// <summary>
    /// These move the context one step back or forward. The move is not awaited, so the command
    /// returns immediately.
    /// </summary>
    [RelayCommand]
    private void PreviousDomainReviewContext() => _ = MoveDomainReviewContextAsync(-1);

    [RelayCommand]
    private void NextDomainReviewContext() => _ = MoveDomainReviewContextAsync(1);

    [RelayCommand]
    private void AddSelectedDomainReviewCandidates()
    {
        // Matching is ordinal and case-sensitive, and it may find several rows or none. The
        // matches are selected first, then added through AddSelectedDomainCandidate.
        var selectedRows = DomainCandidates.Where(row => string.Equals(row.Term, DomainReviewSelectedTerm, StringComparison.Ordinal)).ToArray();
        SelectRecommendedDomainCandidates(selectedRows);
        AddSelectedDomainCandidate();
        PublishDomainReviewPresentation();
    }

    [RelayCommand]
    private void ShowDomainGeneral()
    {
        DomainScreen = DomainDictionaryScreen.General;
        PublishDomainReviewPresentation();
    }

    [RelayCommand]
    private void ShowDomainCorrections()
    {
        DomainScreen = DomainDictionaryScreen.Corrections;
        PublishDomainReviewPresentation();
    }

    /// <summary>
    /// This method is async void, so an exception from the load is not returned to the command. The
    /// validation projection is reset before the screen switches and the candidates load.
    /// </summary>
    [RelayCommand]
    private async void ShowDomainTerms()
    {
        ResetDomainValidationProjection();
        DomainScreen = DomainDictionaryScreen.Terms;
        await LoadDomainCandidatesAsync();
        PublishDomainReviewPresentation();
    }

    [RelayCommand]
    private void ShowDomainContext()
    {
        DomainScreen = DomainDictionaryScreen.Context;
        // Opening the context screen always starts again at page 0, and the load is not awaited.
        _ = LoadDomainContextPageAsync(0);
    }

    [RelayCommand]
    private void ShowDomainValidation()
    {
        // The previous validation projection is cleared before the panel shows. The dry run then
        // starts without being awaited.
        ResetDomainValidationProjection();
        DomainValidationVisible = true;
        PublishDomainReviewPresentation();
        _ = RunDomainDryRunAsync();
    }

    [RelayCommand]
    private async void NextDomainGlossaryPage()
    {
        // The && binds tighter than ||, so the total is checked only when it is known. For
        // example, start 40, size 20 and total 60 stops because 60 >= 60. An unknown total never
        // stops paging.
        if (DomainScreen != DomainDictionaryScreen.Terms || _domainLoading || DomainGlossaryTotalCount.HasValue && DomainGlossaryPageStart + DomainGlossaryPageSize >= DomainGlossaryTotalCount.Value) return;

        DomainLastCandidateStatus = string.Empty;
        await LoadDomainGlossaryPageAsync(DomainGlossaryPageStart + DomainGlossaryPageSize);
    }

    [RelayCommand]
    private async void PreviousDomainGlossaryPage()
    {
        if (DomainScreen != DomainDictionaryScreen.Terms || DomainGlossaryPageStart == 0 || _domainLoading) return;

        DomainLastCandidateStatus = string.Empty;
        // The new start is clamped at zero. For example, start 10 with size 20 loads from 0. The
        // check above returns at start 0.
        await LoadDomainGlossaryPageAsync(Math.Max(0, DomainGlossaryPageStart - DomainGlossaryPageSize));
    }
}
