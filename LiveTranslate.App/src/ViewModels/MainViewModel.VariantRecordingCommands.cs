/*
 * Relay commands of the main view model for the setup preflight panel, provider connection tests,
 * API key removal, and the local and cloud recording lists with their review, rename, delete,
 * share and clipboard actions. Preflight, translation-policy and local-recording refreshes share
 * one pattern: an in-progress flag turns overlapping calls into a queued flag, and the finally
 * block starts one follow-up run. Commands report through StatusText and FinishVisibleStatus, and
 * update preflight rows through SetPreflightCheck then UpdatePreflightState. Sharing runs
 * PrepareRecordingShareAsync, CreateRecordingShareAsync, then SetRecordingListShareLink while
 * IsRecordingListShareBusy is held.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Core.Cloud;
using LiveTranslate.Core.Setup;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using LiveTranslate.Security;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Re-runs the whole preflight panel. It marks the rows as pending, starts the device,
    /// coordination and network work in parallel, re-evaluates the UI state, and then waits for the
    /// work to finish. Only the network snapshot feeds back into a row. The finally block always
    /// tears down any pending preflight fix task and drains a queued refresh.
    /// </summary>
    [RelayCommand]
    private async Task RefreshPreflight()
    {
        // Calls that overlap are coalesced. While a run is active, another call only sets
        // queuedPreflightRefresh. Five rapid clicks therefore produce the current run plus one
        // follow-up, not five runs.
        if (preflightRefreshInProgress)
        {
            queuedPreflightRefresh = true;
            return;
        }
        preflightRefreshInProgress = true;
        // Each row is set to its in-progress text before any work starts, so the panel shows
        // pending state at once. The network row gets a different text when
        // providerHasNetworkReachability is false.
        SetPreflightCheck("Control overeni", "Mikrofon", "Overuji");
        SetPreflightCheck("Control overeni", "Siet", providerHasNetworkReachability ? "Overuji" : "Misto");
        SetPreflightCheck("Control overeni", "Povolene zdroje", "Overuji");
        SetPreflightCheck("Control overeni", "Texty", "Overuji");
        SetPreflightCheck("Cilove prostredi", "Meeting", "Overuji");
        // The rows above only change the working state. SyncPreflightCollections publishes them to
        // the bound collections before the slow work begins.
        SyncPreflightCollections();
        // These three tasks run on the thread pool and the network snapshot test is started
        // directly, so all four overlap. Nothing is awaited until after the synchronous UI updates
        // below.
        var devicesRefresh = Task.Run(RefreshDevices);
        var coordinationRefresh = Task.Run(async () => await RefreshUNCoordinationAsync(UNCoordinationSurface.Desktop));
        var networkPreflight = Task.Run(() => AwaitDiagnosticIfPresent(TryDiagnostic(TestNetworkSnapshot), visibleAfterMilliseconds: 900));
        var networkTestTask = RunWithNetworkSnapshotTimeoutAsync();
        // Yields once so the caller, such as the command binding, gets control back before the
        // synchronous re-evaluation steps run.
        await Task.Yield();
        ReEvaluateUiDesignIfNeeded();
        ClearTrustPlanCache();
        UpdateDesktopPromotion();
        UpdatePreflightState();

        try
        {
            // The tasks are awaited in a fixed order. If one throws, the later ones are not
            // awaited here, and the network row keeps its pending text. An
            // OperationCanceledException is handled below; other exceptions leave the method after
            // the finally block runs.
            await devicesRefresh;
            await coordinationRefresh;
            await networkPreflight;
            var networkSnapshot = await networkTestTask;
            // The formatted network snapshot replaces the pending network row. The collections and
            // the overall state are then refreshed again so the final result becomes visible.
            SetPreflightCheck("Control overeni", "Siet", FormatNetworkSnapshot(networkSnapshot));
            SyncPreflightCollections();
            UpdatePreflightState();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // The finally block cancels any in-flight preflight fix and waits for it, ignoring its
            // cancellation. It then resets the fix state and swaps in a new
            // CancellationTokenSource. A cancelled source cannot be reset for reuse, so without
            // the swap every later fix would start already cancelled.
            try
            {
                await applyPreflightFixCts.CancelAsync();
                if (applyPreflightFixTask is not null)
                {
                    await applyPreflightFixTask;
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                preflightFixApplicationInProgress = false;
                applyPreflightFixTask = null;
                applyPreflightFixCts.Dispose();
                applyPreflightFixCts = new CancellationTokenSource();
            }

            // The in-progress flag is cleared before the queue is checked. The re-run started
            // below would otherwise see the flag and only queue itself again. That re-run is
            // started without being awaited.
            preflightRefreshInProgress = false;
            if (queuedPreflightRefresh)
            {
                queuedPreflightRefresh = false;
                _ = RefreshPreflight();
            }
        }
    }

    /// <summary>
    /// Maps a preflight row name to the settings tab that configures it. Any other name, including
    /// null, leaves SelectedNavigationKey unchanged. The source, source-language and
    /// target-language rows open the basic setup tab in caption-only mode and the translation tab
    /// in all other modes.
    /// </summary>
    [RelayCommand]
    private void ConfigurePreflight(string? section)
    {
        SelectedNavigationKey = section switch
        {
            "Mikrofon" => LiveSessionCoordinator.AudioProcessingTab,
            "Povolene zdroje" or "Zdrojovy jazyk" or "Cilovy jazyk" => TranslationModeGuidance.IsCaptionOnlyMode(TranslationMode)
                ? LiveSessionCoordinator.BasicSetupTab
                : LiveSessionCoordinator.TranslationTab,
            "Texty" => LiveSessionCoordinator.CaptionsTab,
            "Meeting" => GoogleMeetExperience.RoomLinkTab,
            "Desktop" => LiveSessionCoordinator.OutputsTab,
            _ => SelectedNavigationKey
        };
    }

    /// <summary>
    /// Fetches the translation-mode policy from the server. It uses the same queue-and-rerun
    /// coalescing as RefreshPreflight, guarded by translationModePolicyRefreshInProgress and
    /// queuedTranslationPolicyRefresh. Progress and failures are shown through the provider test
    /// status and the server-policy preflight row.
    /// </summary>
    [RelayCommand]
    private async Task RefreshTranslationModePolicy()
    {
        if (translationModePolicyRefreshInProgress)
        {
            queuedTranslationPolicyRefresh = true;
            return;
        }
        translationModePolicyRefreshInProgress = true;
        IsProviderConnectionTestRunning = true;
        ProviderConnectionTestStatus = "Nacitam serverovou policy...";
        SetPreflightCheck("Rezim prekladu", "Serverova policy", "Overuji");
        try
        {
            await ApplyTranslationModePolicyFromServerAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ProviderConnectionTestStatus = FormatProviderTestFailure(exception);
            SetPreflightCheck("Rezim prekladu", "Serverova policy", ProviderConnectionTestStatus);
        }
        finally
        {
            IsProviderConnectionTestRunning = false;
            // After disposal the in-progress flag stays set, so any later call only sets the queue
            // flag instead of reaching the server.
            if (!disposed)
            {
                translationModePolicyRefreshInProgress = false;
            }
            if (!disposed)
            {
                UpdatePreflightState();
            }
            if (queuedTranslationPolicyRefresh)
            {
                queuedTranslationPolicyRefresh = false;
                _ = RefreshTranslationModePolicy();
            }
        }
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists, so the folder handed
    /// to OpenFolder always exists. Opening the folder runs on the thread pool without being
    /// awaited, so the command returns at once.
    /// </summary>
    [RelayCommand]
    private void OpenDiagnosticLogs()
    {
        var directory = CurrentDiagnosticLogDirectory();
        Directory.CreateDirectory(directory);
        StatusText = "Ukazuji diagnosticke logy...";
        FinishVisibleStatus("Ukazuji diagnosticke logy", Path.GetFileName(directory));
        _ = Task.Run(() => TutorialPlatform.OpenFolder(directory));
    }

    /// <summary>
    /// Tests the selected provider's review-memory model and output model directly, without going
    /// through the server. The local translation-mode policy is checked first, and both calls share
    /// one HTTP client and one cancellation token. Provider log auto-writing is suspended during
    /// the test and restored in the finally block. A trust signal is recorded only when both calls
    /// succeed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestProviderConnection))]
    private async Task TestProviderConnection()
    {
        if (!hasSecretStore)
        {
            ProviderConnectionTestStatus = "Secret Storage neni dostupny.";
            return;
        }

        // The token comes from the shared source that CancelProviderTest cancels. It is captured
        // once, so every call below observes the same cancellation.
        var cancel = providerConnectionTestCancellationSource.Token;
        IsProviderConnectionTestRunning = true;
        ProviderConnectionTestCompletedAt = null;
        ProviderConnectionTestStatus = "Testuji OpenAI bez serveru...";
        SetPreflightCheck("Provider key", IsGemini ? "Gemini" : "OpenAI", "Testuji");

        // A separate coordinator with its own audio diagnostics and provider session services runs
        // the test calls.
        var providerTestCoordinator = new LiveSessionCoordinator(
            SecretStore,
            new AudioCaptureDiagnosticsService(),
            new OpenAiRealtimeSessionService(),
            new GeminiLiveSessionService());
        // Every test request goes through this client with a 12-second timeout. The finally block
        // disposes it on every path.
        var providerHttpClient = LiveLogCoordinator.CreateHttpClient(TimeSpan.FromSeconds(12));
        var diagnosticDirectory = CurrentDiagnosticLogDirectory();
        var providerLogPath = ResolveCurrentProjectLogPath();
        // Remembers whether the provider log writer was running. The finally block uses this to
        // restore both AutoWriteProviderLogs and the writer itself.
        var wasProviderLogWriterRunning = LiveLogCoordinator.IsProviderLogWriterRunning;

        try
        {
            ProviderConnectionTestResult result;
            if (IsGemini)
            {
                var profile = GeminiApiProfile;
                var model = SelectedGeminiModel;
                var memoryReviewModel = SelectedGeminiReviewMemoryModel;
                ProviderConnectionTestStatus = $"Testuji Gemini ({model} + {memoryReviewModel}) bez serveru...";
                // The policy is evaluated with enforcePolicyGating off and applied locally without
                // a visible status. A true result is treated as a blocked mode: the test records
                // its completion time, reports the block in the status and in the active-mode row,
                // and returns before any provider request.
                if (await ApplyLocalTranslationModePolicyAsync(
                        LiveTranslationModePolicy.Evaluate(TranslationMode, LiveProvider.Gemini, model, TranslationModePolicy, enforcePolicyGating: false),
                        "lokalni kontrolu",
                        setVisibleStatus: false,
                        cancel).ConfigureAwait(true))
                {
                    ProviderConnectionTestCompletedAt = DateTimeOffset.Now;
                    ProviderConnectionTestStatus = SelectedTranslationMode.UsesTextInput
                        ? "Textovy preklad: Gemini preklad je blokovany. Vyber podporovany model."
                        : "Tlumocnicky rezim: Gemini neni dostupny. Vyber podporovany model.";
                    SetPreflightCheck(
                        SelectedTranslationMode.SetupPreflightName,
                        "Aktivni rezim",
                        SelectedTranslationMode.UsesTextInput ? "Preklad je blokovany" : "Nedostupny");
                    return;
                }

                // The trust plan is built before the network calls. It is only recorded, through
                // TryRecordGeminiTrustPoliciesAfterSuccess, with the combined success of both
                // calls.
                var trustPlan = CreateGeminiTrustPlan(profile, model, memoryReviewModel);
                // Auto-writing is switched off and the writer is stopped, waiting for shutdown,
                // before the test requests start.
                LiveLogCoordinator.AutoWriteProviderLogs = false;
                LiveLogCoordinator.StopProviderLogWriter(waitForShutdown: true);
                // The review-memory model is tested before the output model. Cancellation is
                // checked between the calls, so a cancel during the first call skips the second
                // one and reports the test as cancelled.
                var memoryReview = await providerTestCoordinator.TestGeminiMemoryReviewModelConnectionAsync(TestClientId, DiagnosticLogDirectory, profile, memoryReviewModel, providerHttpClient, cancel).ConfigureAwait(true);
                if (cancel.IsCancellationRequested)
                {
                    ApplyProviderTestCancelled();
                    return;
                }
                var output = await providerTestCoordinator.TestGeminiOutputModelConnectionAsync(model, DiagnosticLogDirectory, profile, providerHttpClient, cancel).ConfigureAwait(true);
                if (cancel.IsCancellationRequested)
                {
                    ApplyProviderTestCancelled();
                    return;
                }

                // A trust message is shown only when the recorded policy has an action other than
                // None. In every other case ApplyTrustSignal receives null.
                ApplyTrustSignal(
                    TryRecordGeminiTrustPoliciesAfterSuccess(memoryReview.Success && output.Success, trustPlan) is { Action: not LiveTrustPolicyAction.None } trustRecord
                        ? $"Serverova policy OK. {trustRecord.UserMessage}"
                        : null);
                // Success requires both calls to succeed. Durations are summed, so 400 ms plus 650
                // ms reports 1050 ms. Review checks come before output checks, and each call's
                // sample text is kept separately.
                result = new ProviderConnectionTestResult(
                    memoryReview.Success && output.Success,
                    $"Review {memoryReview.ModelId}: `{memoryReview.Status}`; preklad {output.ModelId}: `{output.Status}`",
                    $"{memoryReview.Message} {output.Message}",
                    TimeSpan.FromMilliseconds(memoryReview.DurationMilliseconds + output.DurationMilliseconds),
                    memoryReview.Checks.Concat(output.Checks).ToArray(),
                    memoryReview.SampleText,
                    output.SampleText);
            }
            else
            {
                // The OpenAI branch mirrors the Gemini one. The output model comes from ModelText,
                // no API profile is passed to the review call, and the output test receives
                // DebugCaptionRequests.
                var model = ModelText;
                var memoryReviewModel = SelectedOpenAiReviewMemoryModel;
                ProviderConnectionTestStatus = $"Testuji OpenAI ({model} + {memoryReviewModel}) bez serveru...";
                if (await ApplyLocalTranslationModePolicyAsync(
                        LiveTranslationModePolicy.Evaluate(TranslationMode, LiveProvider.OpenAi, model, TranslationModePolicy, enforcePolicyGating: false),
                        "lokalni kontrolu",
                        setVisibleStatus: false,
                        cancel).ConfigureAwait(true))
                {
                    ProviderConnectionTestCompletedAt = DateTimeOffset.Now;
                    ProviderConnectionTestStatus = SelectedTranslationMode.UsesTextInput
                        ? "Textovy preklad: OpenAI preklad je blokovany. Vyber podporovany model."
                        : "Tlumocnicky rezim: OpenAI neni dostupny. Vyber podporovany model.";
                    SetPreflightCheck(
                        SelectedTranslationMode.SetupPreflightName,
                        "Aktivni rezim",
                        SelectedTranslationMode.UsesTextInput ? "Preklad je blokovany" : "Nedostupny");
                    return;
                }

                var trustPlan = CreateOpenAiTrustPlan(model, memoryReviewModel);
                LiveLogCoordinator.AutoWriteProviderLogs = false;
                LiveLogCoordinator.StopProviderLogWriter(waitForShutdown: true);
                var memoryReview = await providerTestCoordinator.TestOpenAiMemoryReviewModelConnectionAsync(TestClientId, DiagnosticLogDirectory, memoryReviewModel, providerHttpClient, cancel).ConfigureAwait(true);
                if (cancel.IsCancellationRequested)
                {
                    ApplyProviderTestCancelled();
                    return;
                }
                var output = await providerTestCoordinator.TestOpenAiOutputModelConnectionAsync(model, DiagnosticLogDirectory, DebugCaptionRequests, providerHttpClient, cancel).ConfigureAwait(true);
                if (cancel.IsCancellationRequested)
                {
                    ApplyProviderTestCancelled();
                    return;
                }

                ApplyTrustSignal(
                    TryRecordOpenAiTrustPoliciesAfterSuccess(memoryReview.Success && output.Success, trustPlan) is { Action: not LiveTrustPolicyAction.None } trustRecord
                        ? $"Serverova policy OK. {trustRecord.UserMessage}"
                        : null);
                result = new ProviderConnectionTestResult(
                    memoryReview.Success && output.Success,
                    $"Review {memoryReview.ModelId}: `{memoryReview.Status}`; preklad {output.ModelId}: `{output.Status}`",
                    $"{memoryReview.Message} {output.Message}",
                    TimeSpan.FromMilliseconds(memoryReview.DurationMilliseconds + output.DurationMilliseconds),
                    memoryReview.Checks.Concat(output.Checks).ToArray(),
                    memoryReview.SampleText,
                    output.SampleText);
            }

            ApplyProviderConnectionTestResult(result);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            ApplyProviderTestCancelled();
        }
        catch (Exception exception)
        {
            ProviderConnectionTestStatus = FormatProviderTestFailure(exception);
            // A rejected provider credential adds a trust signal on top of the formatted failure.
            // Every failure marks the server preflight row as failed.
            if (IsProviderTestCredentialFailure(exception))
            {
                ApplyTrustSignal("Server odmitl provider klic. Nevratil se na lokalni build.");
            }

            SetPreflightCheck($"{ProviderTestServiceName()} test", "Server preflight", "Selhal");
            UpdatePreflightState();
        }
        finally
        {
            // Restores auto-writing to the earlier writer state and restarts the writer only if it
            // had been running. A test that started with the writer stopped leaves it stopped.
            LiveLogCoordinator.AutoWriteProviderLogs = wasProviderLogWriterRunning;
            if (wasProviderLogWriterRunning)
            {
                LiveLogCoordinator.EnsureProviderLogWriterRunning();
            }
            providerHttpClient.Dispose();
            if (!disposed)
            {
                IsProviderConnectionTestRunning = false;
            }
        }
    }

    /// <summary>
    /// Does nothing unless a provider test is running. Otherwise it cancels the shared token and
    /// shows a cancelling state. TestProviderConnection ends the test once it observes the token.
    /// </summary>
    [RelayCommand]
    private void CancelProviderTest()
    {
        if (!IsProviderConnectionTestRunning)
        {
            return;
        }

        providerConnectionTestCancellationSource.Cancel();
        ProviderConnectionTestStatus = "Ruším test providera...";
        SetPreflightCheck($"{ProviderTestServiceName()} test", "Server preflight", "Ruším");
        UpdatePreflightState();
    }

    /// <summary>
    /// Builds a TranslationRequest from the current provider settings and runs the provider's
    /// preflight through a coordinator that only has the secret store. It returns null when the
    /// secret store is missing or when anything throws. The request carries ModelText and both
    /// Gemini model selections whichever provider is active. GeminiOutputTranscription is true only
    /// for Gemini with the transcript shown.
    /// </summary>
    private async Task<PreflightSnapshot?> LoadPreflightSnapshotAsync()
    {
        if (!hasSecretStore)
        {
            return null;
        }

        try
        {
            var activeProfile = IsGemini ? GeminiApiProfile : OpenAiApiProfile;
            var inputLanguages = IsGemini
                ? GeminiInputLanguage.RequestCodes(activeProfile)
                : OpenAiInputLanguage.RequestCodes(activeProfile);
            var request = new TranslationRequest
            {
                ClientId = TestClientId,
                Provider = IsGemini ? LiveProvider.Gemini : LiveProvider.OpenAi,
                Model = ModelText,
                OpenAiProfile = activeProfile,
                TranslationMode = TranslationMode,
                GeminiLiveModel = SelectedGeminiModel,
                GeminiReviewMemoryModel = SelectedGeminiReviewMemoryModel,
                GeminiOutputTranscription = IsGemini && ShowsGeminiTranscript,
                InputLanguages = inputLanguages,
                TargetLanguage = EffectiveTargetLanguageCode
            };

            if (IsGemini)
            {
                var runtime = BuildGeminiLiveRuntime();
                return await new LiveSessionCoordinator(SecretStore).TestGeminiPreflightAsync(request, runtime).ConfigureAwait(true);
            }

            var openAiRuntime = BuildOpenAiLiveRuntime();

            return await new LiveSessionCoordinator(SecretStore).TestOpenAiPreflightAsync(request, openAiRuntime).ConfigureAwait(true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes both provider keys, not just the active one. It then shows the empty-key state and
    /// marks the Provider key row as missing.
    /// </summary>
    [RelayCommand]
    private void ClearApiKey()
    {
        if (!hasSecretStore)
        {
            ProviderConnectionTestStatus = "Secret Storage neni dostupny.";
            return;
        }

        SecretStore.Delete(SecretNames.OpenAiApiKey);
        SecretStore.Delete(SecretNames.GeminiApiKey);
        StatusText = "Klic odebran";
        ProviderConnectionTestStatus = "Provider klic je prazdny. Vloz klic pro aktivni preklad a spust test.";
        FinishVisibleStatus("Provider klic odebran", ProviderTestServiceName());
        ApplyTrustSignal("API klic byl odebran.");
        SetPreflightCheck($"{ProviderTestServiceName()} test", "Provider key", "Chybí");
        UpdatePreflightState();
        // The continuation runs on the default scheduler whether the secondary-provider check
        // succeeds or faults. It posts back to the UI thread to refresh the Secret Storage row,
        // and skips that refresh once the view model is disposed. An InvalidOperationException
        // from posting is ignored.
        _ = HasConfiguredSecondaryProviderAsync().ContinueWith(_ =>
        {
            try
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (disposed)
                    {
                        return;
                    }

                    SetPreflightCheck("Environment", "Secret Storage", hasSecretStore ? "OK" : "Chybí");
                    UpdatePreflightState();
                });
            }
            catch (InvalidOperationException)
            {
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Acts as a toggle. An open list is closed; otherwise the cloud overlay is closed first,
    /// because the two lists are exclusive, and the local list is refreshed.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecordings()
    {
        if (IsRecordingListOpen)
        {
            CloseRecordingList();
            return;
        }

        CloseCloudRecordingsForExclusiveOverlay();
        await RefreshRecordingsCore();
    }

    /// <summary>
    /// Skips the refresh when the list is closed, no local upload is pending, and nothing is
    /// visible.
    /// </summary>
    [RelayCommand]
    private Task RefreshRecordings()
    {
        if (!IsRecordingListOpen && !HasLocalRecordingUploadWork && VisibleRecordings.Count == 0)
        {
            return Task.CompletedTask;
        }

        return RefreshRecordingsCore();
    }

    /// <summary>
    /// Reloads the local recording list and its content hashes off the UI thread. It then rebuilds
    /// RecordingItems and the per-item upload and delete flags, and refreshes visibility and upload
    /// states in parallel. It is coalesced with refreshRecordingsInFlight and
    /// queuedRefreshRecordingsAfterCurrent.
    /// </summary>
    private async Task RefreshRecordingsCore()
    {
        if (refreshRecordingsInFlight)
        {
            queuedRefreshRecordingsAfterCurrent = true;
            return;
        }

        refreshRecordingsInFlight = true;
        StatusText = "Načítám nahrávky...";
        FinishVisibleStatus("Lokální nahrávky se načítají", "Obnovuji hashe");
        await new ProductTelemetryService().RecordCloudRequestAsync(
            "recording_list_refreshed",
            IsGuestAccount
                ? "Nahrávky: obnovuji hosta."
                : "Nahrávky: načítám lokální hashe.",
            level: LiveDiagnosticLevel.Debug);

        try
        {
            // Listing and hashing run on the thread pool. The refresh token is checked afterwards,
            // so results from a refresh that a newer one has replaced are dropped before they
            // touch any collection.
            var localRefreshToken = BeginLocalRecordingRefresh();
            var items = await Task.Run(() => RecordingStore.ListRecent(RecordingListLimit));
            var hashes = await Task.Run(() => RecordingContentService.GetHash(items));
            if (!IsLocalRecordingRefreshCurrent(localRefreshToken))
            {
                return;
            }

            // The three collections are cleared together and rebuilt item by item. A hash is
            // applied only when the map has a non-blank entry for that file name; otherwise the
            // item keeps whatever hash it already had.
            RecordingItems.Clear();
            LocalRecordingCanUpload.Clear();
            LocalRecordingCanDelete.Clear();
            foreach (var item in items)
            {
                if (hashes.TryGetValue(item.FileName, out var hash) &&
                    !string.IsNullOrWhiteSpace(hash))
                {
                    item.SetContentHash(hash);
                }

                RecordingItems.Add(item);
                RefreshRecordingTransferState(item);
            }

            ResetLocalRecordingActionStates();
            ResetRecordingTransferStates();
            // The upload-state sync token is taken after the action and transfer states are reset.
            // Visibility and upload states then refresh in parallel on the thread pool.
            var syncToken = BeginRecordingUploadStateSync();
            await Task.WhenAll(
                Task.Run(RefreshRecordingVisibility),
                Task.Run(() => RefreshAllRecordingUploadStates(syncToken)));

            StatusText = $"Nahrávky: {RecordingItems.Count}";
            FinishVisibleStatus($"Lokální nahrávky: {RecordingItems.Count}", "Hashe připravené");
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "recording_list_refreshed",
                IsGuestAccount
                    ? $"Nahrávky: host načtený ({RecordingItems.Count})."
                    : $"Nahrávky: načtené {RecordingItems.Count}.",
                level: LiveDiagnosticLevel.Debug);
        }
        catch (Exception exception)
        {
            // A failure is checked for a transient cloud connection and then shown as a formatted
            // status. Nothing in the collections is restored.
            await MarkTransientCloudConnectionIfNeeded(exception);
            var status = FormatCloudError(exception, out _);
            StatusText = status;
            FinishVisibleStatus(status, string.Empty);
        }
        finally
        {
            // The flag is only cleared while the view model is alive. A queued refresh then starts
            // without being awaited.
            if (!disposed)
            {
                refreshRecordingsInFlight = false;
                if (!disposed && queuedRefreshRecordingsAfterCurrent)
                {
                    queuedRefreshRecordingsAfterCurrent = false;
                    _ = RefreshRecordingsCore();
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the list is already closed. While local uploads are still running, it
    /// opens the upload confirmation instead of closing.
    /// </summary>
    [RelayCommand]
    private void CloseRecordings()
    {
        if (!IsRecordingListOpen)
        {
            return;
        }

        if (HasLocalRecordingUploadWork)
        {
            CloseRecordingUploadConfirm();
            return;
        }

        CloseRecordingList();
    }

    /// <summary>
    /// Resets the share panel to its default title and texts. It clears the share link, password
    /// and row-action fields, empties VisibleRecordings and the local action states, and clears the
    /// info panel fields, the same fields that CancelRecordingListInfo clears.
    /// </summary>
    private void CloseRecordingListShareWithRecordingList()
    {
        ReleaseRecordingSharePreview();
        HasRecordingListShareInfo = false;
        HasRecordingListShareAccessRemove = false;
        IsRecordingListShareBusy = false;
        ClearRecordingListActiveWarning();
        SelectedRecordingListShareTitle = "Sdílet nahrávku do cloudu";
        SelectedRecordingListShareSubtitle = "Nahraju konkrétní buffer do cloudu a vytvořím nebo připojím share odkaz pro ostatní.";
        SelectedRecordingListShareAction = "Sdílet v cloudu";
        SelectedRecordingListShareCaptionStatus = string.Empty;
        SelectedRecordingListShareShortId = string.Empty;
        SelectedRecordingListShareLink = string.Empty;
        SelectedRecordingListSharePassword = string.Empty;
        SelectedRecordingListShareCopyStatus = string.Empty;
        SelectedRecordingListShareWarning = string.Empty;
        VisibleRecordings.Clear();
        ResetLocalRecordingActionStates();
        HasRecordingListShareRowAction = false;
        SelectedRecordingListShareRowActionHash = string.Empty;
        SelectedRecordingListShareRowActionTitle = string.Empty;
        SelectedRecordingListShareRowActionSubtitle = string.Empty;
        SelectedRecordingListShareRowActionHint = string.Empty;
        SelectedRecordingListShareRowActionShortId = string.Empty;
        SelectedRecordingListShareRowActionAccessId = string.Empty;
        SelectedRecordingListShareRowActionLink = string.Empty;
        SelectedRecordingListShareRowActionPassword = string.Empty;
        HasRecordingListInfo = false;
        IsRecordingListInfoBusy = false;
        SelectedRecordingListInfoTitle = string.Empty;
        SelectedRecordingListInfoHash = string.Empty;
        SelectedRecordingListInfoMeta = string.Empty;
        SelectedRecordingListInfoSummary = string.Empty;
        SelectedRecordingListInfoScope = string.Empty;
        SelectedRecordingListInfoContext = string.Empty;
        SelectedRecordingListInfoExcludeContent = string.Empty;
        SelectedRecordingListInfoSafety = string.Empty;
        SelectedRecordingListInfoSharesSummary = string.Empty;
        SelectedRecordingListInfoShares.Clear();
        SelectedRecordingListInfoWarning = string.Empty;
        ClearSelectedRecordingListInfo();
    }

    /// <summary>
    /// Keeps the list open and reports whether an upload is still active. The default candidate
    /// search runs first; LocalUploadedRecording is searched only when that finds nothing. The
    /// uploads checked by the first search are passed to the later lookup.
    /// </summary>
    [RelayCommand]
    private void KeepRecordingUploadsOpen()
    {
        IsRecordingListOpen = true;

        var activeUpload = FindActiveLocalRecordingUploadCandidate(out var checkedUploads)
            ?? FindActiveLocalRecordingUploadCandidate(LocalUploadedRecording, out _);
        if (activeUpload is not null)
        {
            StatusText = "Sdílení běží. Zavřu panel.";
            FinishVisibleStatus("Sdílení běží, zavřeno", RecordingHashPrefix(activeUpload.ContentHash));
            return;
        }

        if (TryFindActiveLocalRecordingUploadCandidateAsync(checkedUploads) is not null)
        {
            StatusText = "Sdílení pokračuje. Zavřu panel.";
            FinishVisibleStatus("Sdílení pokračuje, zavřeno", "Ctr. update běží");
            return;
        }

        StatusText = "Nahrávky: poslední sdílení aktualizováno";
        FinishVisibleStatus("Poslední sdílení aktualizováno");
    }

    /// <summary>
    /// Only requests cancellation of the local uploads and reports it. This method does not close
    /// the list.
    /// </summary>
    [RelayCommand]
    private void StopRecordingUploadsAndClose()
    {
        CancelLocalRecordingUploads();
        StatusText = "Sdílení zastavováno";
        FinishVisibleStatus("Sdílení zastavováno", "Panel se zavře po zastavení");
    }

    /// <summary>
    /// Copies the archive item's fields into a LocalRecordingModalIdentity and starts
    /// ShareRecording without awaiting it. ShareRecording handles its own failures.
    /// </summary>
    [RelayCommand]
    private void UploadRecording(RecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        _ = ShareRecording(new LocalRecordingModalIdentity(
            item.ContentHash,
            item.FileName,
            item.FilePath,
            item.Title,
            item.Duration,
            item.StartedAt,
            item.CreatedAt));
    }

    /// <summary>
    /// Items that are still recording are ignored. Live desktop audio is stopped before review; if
    /// that fails, the error is shown but the review file still opens, at position 0.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecordingReview(RecordingArchiveItem? item)
    {
        if (item is null || item.IsRecording)
        {
            return;
        }

        IsRecordingListOpen = true;
        ReviewOrigin = RecordingReviewOrigin.Local;
        ReviewRecordingTitle = item.Title;
        ReviewRecordingMeta = FormatRecordingDuration(item.Duration);

        try
        {
            await StopDesktopAudioAsync();
        }
        catch (Exception exception)
        {
            StatusText = FormatTranscriptionClipError("Review zastav živý audio provoz", exception, "čekám na lokální review");
        }

        await OpenRecordingReviewFile(item.FilePath, item.Duration, 0);
    }

    /// <summary>
    /// Toggles review playback. At or past the end, for example 120 of 120 seconds, it seeks to 0
    /// first. That seek runs while IsReviewPlaying is still false, so it only moves the position
    /// and does not restart audio. If starting the audio fails, the playing flag is reverted.
    /// </summary>
    [RelayCommand]
    private async Task PlayPauseRecordingReview()
    {
        if (!IsReviewPlaybackReady)
        {
            return;
        }

        if (IsReviewPlaying)
        {
            IsReviewPlaying = false;
            await StopDesktopAudioAsync();
            StatusText = "Nahrávka ve výběru je zastavena.";
            return;
        }

        if (ReviewPlaybackSeconds >= ReviewTotalSeconds)
        {
            await SeekRecordingReview(0);
        }

        IsReviewPlaying = true;
        try
        {
            await StartDesktopAudioAsync();
            StatusText = $"Přehrávám výběr {ReviewRecordingTitle}";
        }
        catch (Exception exception)
        {
            IsReviewPlaying = false;
            StatusText = FormatTranscriptionClipError("Nepovedlo se přehrát výběr", exception, "čekám na výběr");
        }
    }

    /// <summary>
    /// Stops when review is ready or playing. The audio stop is not awaited, so the status updates
    /// right away.
    /// </summary>
    [RelayCommand]
    private void StopReviewPlayback()
    {
        if (!IsReviewPlaybackReady && !IsReviewPlaying)
        {
            return;
        }

        IsReviewPlaying = false;
        _ = StopDesktopAudioAsync();
        StatusText = "Přehrávání zastaveno.";
    }

    /// <summary>
    /// The playing state is read before it is cleared, so audio is only stopped when it was
    /// playing. Any review analysis is then cancelled and every review field is reset, with the
    /// total set to 1 second and the position to 0.
    /// </summary>
    [RelayCommand]
    private void CloseRecordingReview()
    {
        var wasReviewPlaying = IsReviewPlaying;
        IsReviewPlaying = false;
        if (wasReviewPlaying)
        {
            FinishTask(StopDesktopAudioAsync(), nameof(CloseRecordingReview));
        }

        CancelRecordingReviewAnalysis();
        ReviewOrigin = RecordingReviewOrigin.None;
        ReviewRecordingTitle = string.Empty;
        ReviewTranscriptText = string.Empty;
        ReviewOriginalText = string.Empty;
        ReviewBroadTopicText = string.Empty;
        ReviewOutlineText = string.Empty;
        ReviewObservations.Clear();
        ReviewTopics.Clear();
        ReviewNotesText = string.Empty;
        ReviewNoteTimestampText = "0:00:00";
        HasReviewNoteTimestamp = false;
        ReviewNotes.Clear();
        ReviewSummaryText = string.Empty;
        SelectedReviewTabIndex = 0;
        SelectedReviewTabKey = "review-transcript";
        ReviewSelectionRange = null;
        ReviewRecordingMeta = string.Empty;
        ReviewAudioPath = string.Empty;
        ReviewTotalSeconds = 1;
        ReviewPlaybackSeconds = 0;
        IsReviewPlaying = false;
        StatusText = "Výběr nahrávky zavřen.";
    }

    /// <summary>
    /// Clamps the target to the range 0 to ReviewTotalSeconds. With a total of 90, a seek to 95
    /// gives 90 and a seek to -4 gives 0. While playing, the audio is stopped and started again
    /// from the new position; a failed restart leaves playback stopped with an error status.
    /// </summary>
    [RelayCommand]
    private async Task SeekRecordingReview(double seconds)
    {
        var total = ReviewTotalSeconds;
        var clampedSeconds = Math.Max(0, Math.Min(seconds, total));
        ReviewPlaybackSeconds = clampedSeconds;
        if (IsReviewPlaying)
        {
            await StopDesktopAudioAsync();
            try
            {
                await StartDesktopAudioAsync();
            }
            catch (Exception exception)
            {
                IsReviewPlaying = false;
                StatusText = FormatTranscriptionClipError("Seek po výběru nepovedl", exception, "čekám na přehrávání");
            }
        }
    }

    /// <summary>
    /// Clamping in SeekRecordingReview handles the start, so going back from 3 seconds lands on 0.
    /// </summary>
    [RelayCommand]
    private Task ReviewBackTenSeconds() => SeekRecordingReview(ReviewPlaybackSeconds - 10);

    [RelayCommand]
    private Task ReviewForwardTenSeconds() => SeekRecordingReview(ReviewPlaybackSeconds + 10);

    /// <summary>
    /// Toggles the cloud list and closes the local list first, because the two overlays are
    /// exclusive.
    /// </summary>
    [RelayCommand]
    private Task OpenCloudRecordings()
    {
        if (IsCloudRecordingListOpen)
        {
            CloseCloudRecordings();
            return Task.CompletedTask;
        }

        CloseRecordingListForExclusiveOverlay();
        return RefreshCloudRecordings();
    }

    /// <summary>
    /// An active cloud share is cancelled if possible; otherwise it keeps running in the
    /// background. Either way the cloud list closes.
    /// </summary>
    [RelayCommand]
    private void CloseCloudRecordings()
    {
        var shareOperation = FindActiveCloudShareOperation();
        if (shareOperation is not null)
        {
            var cancelled = TryCancelRecordingShare(shareOperation.Hash, shareOperation.Slot);
            StatusText = cancelled
                ? "Cloud sdílení se ruší."
                : "Cloud sdílení pokračuje na pozadí.";
            FinishVisibleStatus(
                cancelled ? "Cloud sdílení se ruší" : "Cloud sdílení pokračuje",
                RecordingHashPrefix(shareOperation.Hash));
        }

        IsCloudRecordingListOpen = false;
    }

    /// <summary>
    /// When the cloud list is hidden, a hidden active share list exists and nothing is visible,
    /// only the share info is cancelled and nothing is loaded.
    /// </summary>
    [RelayCommand]
    private Task RefreshCloudRecordings()
    {
        if (!IsCloudRecordingListOpen && HasHiddenActiveCloudRecordingShareList && VisibleRecordings.Count == 0)
        {
            CancelRecordingListShareInfo();
            return Task.CompletedTask;
        }

        return RefreshCloudRecordingsCore();
    }

    /// <summary>
    /// Restores cloud auth, retries any active shares, then loads the list. The results are applied
    /// only while CurrentAccountKey equals userClientIdMigrationAccountKey, compared
    /// case-insensitively; otherwise they are dropped without changing the list.
    /// </summary>
    private async Task RefreshCloudRecordingsCore()
    {
        StatusText = "Načítám nahrávky z cloudu...";
        await new ProductTelemetryService().RecordCloudRequestAsync(
            "cloud_recordings_list_started",
            "Nahrávky: načítám cloud seznam.",
            level: LiveDiagnosticLevel.Debug);

        try
        {
            await RestoreUniversalNewsroomAuthAsync(UNCoordinationSurface.Desktop);
            RetryActiveCloudRecordingShares();
            var items = await LoadCloudRecordingListAsync();
            if (!string.Equals(CurrentAccountKey, userClientIdMigrationAccountKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Items and exclusive actions are cleared, the items are added again, and then actions
            // and visibility are recomputed in that order, so the actions always match the new
            // items.
            CloudRecordingItems.Clear();
            ClearCloudRecordingExclusiveActions();
            foreach (var item in items)
            {
                CloudRecordingItems.Add(item);
            }

            RefreshAllCloudRecordingExclusiveActions();

            RefreshCloudRecordingVisibility();

            StatusText = $"Cloud sdílení: {CloudRecordingItems.Count}";
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "cloud_recordings_list_completed",
                $"Nahrávky: cloud načtený ({CloudRecordingItems.Count}).",
                level: LiveDiagnosticLevel.Debug);
        }
        catch (LiveSessionWorkflowException exception) when (IsCloudRecordingRateLimited(exception))
        {
            StatusText = "Cloud sdílení je dočasně omezené. Zkus to za chvíli znovu.";
            FinishVisibleStatus(StatusText);
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "cloud_recordings_list_rate_limited",
                "Nahrávky: cloud seznam je dočasně omezen.",
                level: LiveDiagnosticLevel.Debug);
        }
        catch (LiveSessionWorkflowException exception) when (IsCloudRecordingAccessFailure(exception))
        {
            ApplyInvalidCloudSessionState(exception);
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "cloud_recordings_list_auth_required",
                $"Nahrávky: cloud seznam vyžaduje přihlášení, kód=`{exception.ErrorCode}`.",
                level: exception.ErrorCode.Contains("device", StringComparison.OrdinalIgnoreCase)
                    ? LiveDiagnosticLevel.Warning
                    : LiveDiagnosticLevel.Debug);
        }
        catch (Exception exception)
        {
            await MarkTransientCloudConnectionIfNeeded(exception);
            var status = FormatCloudError(exception, out var requiresLogin);
            StatusText = status;
            FinishVisibleStatus(status);
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "cloud_recordings_list_failed",
                $"Nahrávky: čtení z cloudu selhalo (`{TrimForStatus(status, 160)}`).",
                level: requiresLogin ? LiveDiagnosticLevel.Warning : LiveDiagnosticLevel.Warning);
        }
    }

    /// <summary>
    /// Items with captioning in progress are skipped. Only an absolute share URL is opened in the
    /// default browser; a missing or relative one gives a status without opening anything.
    /// </summary>
    [RelayCommand]
    private async Task ViewCloudRecording(CloudRecordingArchiveItem? item)
    {
        if (item is null || item.IsCaptioningActive)
        {
            return;
        }

        StatusText = $"Otevírám {item.Title} z cloudu...";
        try
        {
            Uri shareUri;
            var shareUrlText = item.ShareUrl;
            if (!Uri.TryCreate(shareUrlText, UriKind.Absolute, out shareUri!))
            {
                StatusText = "Cloud sdílení nemá platný odkaz.";
                FinishVisibleStatus("Cloud sdílení nemá odkaz");
                return;
            }

            OpenUriInDefaultBrowser(shareUri);
            StatusText = $"Otevírám cloud sdílení {item.Title}";
            FinishVisibleStatus($"Otevírám cloud sdílení {item.Title}", RecordingHashPrefix(item.Hash));
        }
        catch (Exception exception)
        {
            await MarkTransientCloudConnectionIfNeeded(exception);
            StatusText = FormatCloudError(exception, out _);
            FinishVisibleStatus("Cloud sdílení se neotevřelo");
        }
    }

    /// <summary>
    /// A download is refused when the recording exists locally as deletable, needs a refresh, or is
    /// being checked or synced. After the download the local entry is retained, and the list row
    /// and cloud sync state are updated on the UI thread.
    /// </summary>
    [RelayCommand]
    private async Task DownloadCloudRecording(CloudRecordingArchiveItem? item)
    {
        if (item is null ||
            LocalRecordingCanDelete.GetValueOrDefault(item.Hash, false) ||
            item.NeedsRefresh ||
            item.SyncState is RecordingContentSyncState.Checking or RecordingContentSyncState.Syncing)
        {
            return;
        }

        StatusText = $"Stahuji {item.FileName}...";
        try
        {
            var snapshot = await DownloadCloudRecordingAsync(item);
            var localItem = RecordingStore.Get(item.FileName);
            StatusText = $"Staženo z cloudu: {snapshot.FileName}";
            FinishVisibleStatus($"Staženo z cloudu: {snapshot.FileName}", RecordingHashPrefix(snapshot.Hash));
            RetainLocalRecording(snapshot.Hash, snapshot.FileName, true);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                UpsertRecordingListItem(localItem);
                UpdateCloudRecordingSyncState(snapshot.Hash, RecordingContentSyncState.Synced);
            });
        }
        catch (Exception exception)
        {
            ApplyCloudRecordingSyncNotice(exception);
            StatusText = FormatCloudError(exception, out _);
            FinishVisibleStatus("Cloud stažení selhalo");
        }
    }

    [RelayCommand]
    private async Task CopyLocalRecordingId(RecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        await CopyClipboardAsync(item.Hash, $"{item.DisplayTitle} ID");
    }

    [RelayCommand]
    private async Task CopyCloudRecordingId(CloudRecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        await CopyClipboardAsync(item.Hash, $"{item.Title} ID");
    }

    /// <summary>
    /// A file path without a directory part passes an empty string to OpenFolder. Any failure is
    /// shown in the status, with its message trimmed to 160 characters.
    /// </summary>
    [RelayCommand]
    private void OpenRecordingFolder(RecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        try
        {
            TutorialPlatform.OpenFolder(Path.GetDirectoryName(item.FilePath) ?? string.Empty);
        }
        catch (Exception exception)
        {
            StatusText = $"Slozku se nepodarilo otevrit: {exception.Message}";
            FinishVisibleStatus("Složka se neotevřela", TrimForStatus(exception.Message, 160));
        }
    }

    /// <summary>
    /// Local info includes the duration formatted as h:mm:ss, so 65 minutes 9 seconds shows as
    /// 1:05:09. The cloud variant below passes no duration.
    /// </summary>
    [RelayCommand]
    private void ShowLocalRecordingInfo(RecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        OpenRecordingListInfo(item.Hash, item.DisplayTitle, item.Duration.ToString(@"h\:mm\:ss"));
    }

    [RelayCommand]
    private void ShowCloudRecordingInfo(CloudRecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        OpenRecordingListInfo(item.Hash, item.DisplayTitle);
    }

    [RelayCommand]
    private void CloseRecordingListInfo()
    {
        CancelRecordingListInfo();
        FinishVisibleStatus("Informace zavřeny");
    }

    /// <summary>
    /// Releases the share preview and clears every info-panel field and the share card list.
    /// </summary>
    private void CancelRecordingListInfo()
    {
        ReleaseRecordingSharePreview();
        HasRecordingListInfo = false;
        IsRecordingListInfoBusy = false;
        SelectedRecordingListInfoTitle = string.Empty;
        SelectedRecordingListInfoHash = string.Empty;
        SelectedRecordingListInfoMeta = string.Empty;
        SelectedRecordingListInfoSummary = string.Empty;
        SelectedRecordingListInfoScope = string.Empty;
        SelectedRecordingListInfoContext = string.Empty;
        SelectedRecordingListInfoExcludeContent = string.Empty;
        SelectedRecordingListInfoSafety = string.Empty;
        SelectedRecordingListInfoSharesSummary = string.Empty;
        SelectedRecordingListInfoShares.Clear();
        SelectedRecordingListInfoWarning = string.Empty;
        ClearSelectedRecordingListInfo();
    }

    /// <summary>
    /// Closes the info panel and starts the share for the selected cloud recording without awaiting
    /// it. The command completes at once.
    /// </summary>
    [RelayCommand]
    private Task ToggleRecordingShare()
    {
        if (!HasSelectedRecordingListShare)
        {
            return Task.CompletedTask;
        }

        CloseRecordingListInfo();
        _ = ShareRecording(new CloudRecordingModalIdentity(
            SelectedRecordingListShareHash,
            SelectedRecordingListShareFileName,
            SelectedRecordingListShareTitle));
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RenameLocalRecording(RecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        OpenRecordingListRename(item.Hash, item.FileName, RecordingDisplayName.DisplayName(item.Title), false);
    }

    /// <summary>
    /// A cloud rename is refused while a share operation for the same hash is running.
    /// </summary>
    [RelayCommand]
    private void RenameCloudRecording(CloudRecordingArchiveItem? item)
    {
        if (item is null || CloudRecordingShareOperations.ContainsKey(item.Hash))
        {
            return;
        }

        CloseRecordingListInfo();
        OpenRecordingListRename(item.Hash, item.FileName, item.DisplayTitle, true);
    }

    [RelayCommand]
    private void CancelRecordingListRename()
    {
        HasRecordingListRename = false;
        IsRecordingListRenameSaving = false;
        SelectedRecordingListRenameTitle = string.Empty;
        SelectedRecordingListRenameHash = string.Empty;
        SelectedRecordingListRenameFileName = string.Empty;
        SelectedRecordingListRenameCloud = false;
        SelectedRecordingListRenameDisplayName = string.Empty;
        SelectedRecordingListRenameOriginalName = string.Empty;
        SelectedRecordingListRenameWarning = string.Empty;
        ClearSelectedRecordingListRename();
    }

    /// <summary>
    /// Validates and starts a rename. IsRecordingListRenameSaving guards against a double submit
    /// and is left set here. For a local rename, when the stored file's content hash differs from
    /// the selected hash, the file name is looked up again by hash, keeping the old name if nothing
    /// matches. The rename itself runs without being awaited.
    /// </summary>
    [RelayCommand]
    private Task ConfirmRecordingListRename()
    {
        if (!HasRecordingListRename || IsRecordingListRenameSaving)
        {
            return Task.CompletedTask;
        }

        var cloud = SelectedRecordingListRenameCloud;
        var hash = SelectedRecordingListRenameHash.Trim();
        var oldFileName = SelectedRecordingListRenameFileName.Trim();
        if (!cloud)
        {
            var local = RecordingStore.Get(oldFileName);
            if (!string.Equals(local?.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                var resolvedLocal = RecordingStore.Get(hash);
                oldFileName = resolvedLocal?.FileName ?? oldFileName;
            }
        }

        if (!IsValidDisplayedRecordingName(SelectedRecordingListRenameDisplayName))
        {
            SelectedRecordingListRenameWarning = "Název nahrávky nesmí být prázdný.";
            StatusText = SelectedRecordingListRenameWarning;
            return Task.CompletedTask;
        }

        // The new file name is the sanitized display name. The status wording differs between
        // cloud and local renames.
        var newFileName = RecordingFileNameSanitizer.Normalize(SelectedRecordingListRenameDisplayName);
        IsRecordingListRenameSaving = true;
        SelectedRecordingListRenameWarning = string.Empty;
        StatusText = cloud
            ? $"Přejmenovávám nahrávku v cloudu: {newFileName}..."
            : $"Aktualizuji název nahrávky v hlavní nabídce: {newFileName}.";

        _ = RenameDisplayedRecordingMetadataAsync(hash, oldFileName, newFileName, cloud);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RequestDeleteLocalRecording(RecordingArchiveItem? item)
    {
        if (item is null)
        {
            return;
        }

        OpenRecordingListDelete(item.Hash, item.DisplayTitle, FormatRecordingDuration(item.Duration), false);
    }

    /// <summary>
    /// Ignored while a delete dialog is open or busy. The selected hashes are stored comma-joined
    /// together with their count, the dialog opens, and the cloud and local checks start without
    /// being awaited.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteSelectedRecordings()
    {
        if (HasRecordingListDelete || IsRecordingListDeleteBusy)
        {
            return;
        }

        var selectedHashes = SelectedLocalRecordingUploadCandidates();
        if (selectedHashes.Count == 0)
        {
            FinishVisibleStatus("Nejdřív označ nahrávky k vymazání");
            return;
        }

        SelectedRecordingListDeleteHashes = string.Join(",", selectedHashes);
        SelectedRecordingListDeleteTitle = "Vymazat označené";
        SelectedRecordingListDeleteMeta = FormatRecordingMetadataPlaceholder(selectedHashes.Count);
        SelectedRecordingListDeleteCount = selectedHashes.Count;
        IsRecordingListDeleteBusy = false;
        HasRecordingListDelete = true;
        SelectedRecordingListDeleteWarning = string.Empty;
        StatusText = "Ověřuji označené nahrávky vůči cloudu a lokální historii...";
        _ = BeginSelectedDeleteRecordingListItemsConfirmationAsync(selectedHashes);
    }

    [RelayCommand]
    private void CancelRecordingListDelete()
    {
        if (!HasRecordingListDelete)
        {
            return;
        }

        CancelRecordingListDeleteAnimated();
        StatusText = "Akce vymazání bez zásahu";
        FinishVisibleStatus("Akce vymazání bez zásahu");
    }

    /// <summary>
    /// Deletes what the open dialog describes; the busy flag blocks a second run. More than one
    /// hash splits the stored string on commas, trimming and skipping empty entries. Five hashes
    /// with three deletions report "3/5", and the dialog closes. A single failed delete does not
    /// close the dialog and announces a retry message instead.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRecordingListDelete()
    {
        if (!HasRecordingListDelete || IsRecordingListDeleteBusy)
        {
            return;
        }

        try
        {
            IsRecordingListDeleteBusy = true;
            SelectedRecordingListDeleteWarning = string.Empty;
            SelectedRecordingListDeleteMeta = "Mažu tuto nahrávku...";
            if (SelectedRecordingListDeleteCount > 1)
            {
                var deletedCount = 0;
                var blockedCount = 0;
                foreach (var hash in SelectedRecordingListDeleteHashes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var deleted = await RequestDeleteLocalRecordingHashAsync(hash, announce: false);
                    if (deleted)
                    {
                        deletedCount++;
                    }
                    else
                    {
                        blockedCount++;
                    }
                }

                CancelRecordingListDeleteAnimated();
                ApplyLocalRecordingExclusiveActions();
                FinishVisibleStatus($"Vymazáno: {deletedCount}/{deletedCount + blockedCount}");
                return;
            }

            // With a count of one, the whole stored string is the single hash.
            var deletedSingle = await RequestDeleteLocalRecordingHashAsync(
                SelectedRecordingListDeleteHashes,
                announce: false);
            if (!deletedSingle)
            {
                var retryMessage =
                     "Cloud ani lokální paměť nepotvrdily vymazání. Zkontroluj Nastavení → Soubory a cloud a zkus to prosím znovu.";

                SelectedRecordingListDeleteWarning = retryMessage;
                StatusText = retryMessage;
                SelectedRecordingListDeleteMeta = FormatRecordingMetadataPlaceholder(1);
                await AnnounceRecordingListDeleteAsync(retryMessage);
                return;
            }

            CancelRecordingListDeleteAnimated();
            ApplyLocalRecordingExclusiveActions();
            FinishVisibleStatus("Vymazáno");
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsRecordingListDeleteBusy = false;
            SelectedRecordingListDeleteWarning = string.Empty;
        }
    }

    /// <summary>
    /// Cloud deletion is refused while a share operation for that hash is running, and the info
    /// panel closes before the delete dialog opens.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteCloudRecording(CloudRecordingArchiveItem? item)
    {
        if (item is null || CloudRecordingShareOperations.ContainsKey(item.Hash))
        {
            return;
        }

        CloseRecordingListInfo();
        OpenRecordingListDelete(item.Hash, item.DisplayTitle, FormatRecordingDuration(item.Duration), true);
    }

    /// <summary>
    /// Opens the share panel for a local or cloud item or modal identity, prepares a summary and
    /// creates a share link. On failure the panel is cancelled; on success the link, password and
    /// short ID are stored. Both outcomes post the share promotion. IsRecordingListShareBusy covers
    /// the whole sequence.
    /// </summary>
    [RelayCommand]
    private async Task ShareRecording(object? item)
    {
        if (item is null)
        {
            return;
        }

        // The hash stays null for any item that is not a local or cloud archive item or modal
        // identity.
        var hash = item switch
        {
            RecordingArchiveItem local => local.ContentHash,
            CloudRecordingArchiveItem cloud => cloud.Hash,
            LocalRecordingModalIdentity identity => identity.ContentHash,
            CloudRecordingModalIdentity identity => identity.Hash,
            _ => null
        };
        IsRecordingListShareBusy = true;
        try
        {
            // Only archive items get a title and duration line; both modal identity types use the
            // generic share label.
            var displayInfo = item switch
            {
                RecordingArchiveItem local => $"{local.Title} • {FormatRecordingDuration(local.Duration)}",
                CloudRecordingArchiveItem cloud => $"{cloud.Title} • {FormatRecordingDuration(cloud.Duration)}",
                _ => "Sdílet v cloudu"
            };

            // The last argument is false only for a local modal identity. Only that case builds a
            // local preview below.
            OpenRecordingListShare(hash ?? string.Empty, displayInfo, item is not LocalRecordingModalIdentity);
            var localForPreview = item switch
            {
                LocalRecordingModalIdentity identity => RecordingStore.Get(identity),
                _ => null
            };
            if (item is LocalRecordingModalIdentity)
            {
                var localDisplayName = RecordingDisplayName.LocalDisplayItemName(
                    localForPreview?.Title ?? string.Empty,
                    localForPreview?.FilePath ?? string.Empty,
                    localForPreview?.FileName ?? hash ?? string.Empty,
                    RecordingFormat);

                // When the store has no entry for the identity, the preview item is built from the
                // local display name under the recordings folder of DiagnosticLogDirectory. It has
                // zero duration, Complete status, and is local-only unless the store says
                // otherwise.
                StartRecordingSharePreview(localForPreview ?? new RecordingArchiveItem(
                    localDisplayName,
                    Path.Combine(DiagnosticLogDirectory, "recordings", RecordingFileNameSanitizer.Normalize(localDisplayName).Trim()),
                    RecordingStore.Get(localDisplayName)?.ContentHash ?? string.Empty,
                    RecordingStore.Get(localDisplayName)?.StartedAt ?? DateTimeOffset.Now,
                    TimeSpan.Zero,
                    null,
                    RecordingArchiveStatus.Complete,
                    RecordingStore.Get(localDisplayName)?.IsLocalOnly ?? true));
            }

            // Preparation must finish before the link is created, because its summary is passed to
            // link creation and to the promotion.
            var summary = await PrepareRecordingShareAsync(item);
            var shareLink = await CreateRecordingShareAsync(item, summary);
            if (!shareLink.Success)
            {
                CancelRecordingListShareWithRecordingList();
                PostSharePromotion(item, summary);
                StatusText = shareLink.Warning.Length > 0 ? shareLink.Warning : "Sdílení selhalo.";
                FinishVisibleStatus(StatusText);
                return;
            }

            SetRecordingListShareLink(
                hash ?? string.Empty,
                displayInfo,
                shareLink.NewLink,
                shareLink.Password,
                shareLink.ShortId,
                shareLink.HasAccessRemove,
                shareLink.NeedsUploadRetry);
            // The telemetry logs the short ID only in redacted form, and a fixed message when the
            // server returned none.
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "recording_share_link_panel_opened",
                string.IsNullOrWhiteSpace(shareLink.ShortId)
                    ? "Sdílení: link vytvořen, ShortId nav zatím není."
                    : $"Sdílení: link vytvořen, ShortId=`{DiagnosticTextSanitizer.Redact(shortIdForUNCoordination(shareLink.ShortId))}`.",
                level: LiveDiagnosticLevel.Debug);
            PostSharePromotion(item, summary);
        }
        catch (Exception exception)
        {
            CancelRecordingListShareWithRecordingList();
            StatusText = FormatCloudError(exception, out _);
            FinishVisibleStatus("Sdílení nového linku selhalo");
        }
        finally
        {
            IsRecordingListShareBusy = false;
        }
    }

    /// <summary>
    /// Shares the remembered local upload candidate, or reports that no recording is available.
    /// </summary>
    private async Task OpenTemporaryShareRecordingListShare()
    {
        var localItem = RememberedLocalRecordingUploadCandidate();
        if (localItem is null)
        {
            StatusText = "Nahrávka ke sdílení není dostupná.";
            FinishVisibleStatus("Nahrávka ke sdílení není dostupná");
            return;
        }

        if (localItem is not null)
        {
            await ShareRecording(localItem);
        }
    }

    [RelayCommand]
    private async Task CopyRecordingShareLink()
    {
        await CopyRecordingListShareLinkCore();
    }

    /// <summary>
    /// The copy attempt is logged before the link's availability is checked, so failed attempts are
    /// logged too.
    /// </summary>
    private async Task CopyRecordingListShareLinkCore()
    {
        StatusText = "Kopíruji odkaz...";
        await new ProductTelemetryService().RecordCloudRequestAsync(
            "recording_share_link_copy_started",
            "Sdílení: kopíruji odkaz.",
            level: LiveDiagnosticLevel.Debug);
        if (!HasRecordingListShare)
        {
            StatusText = "Odkaz zatím není připravený.";
            FinishVisibleStatus("Odkaz zatím není připravený");
            return;
        }

        var hash = ResolveCurrentRecordingListShareHash();
        await CopyRecordingShareLink(hash);
    }

    /// <summary>
    /// Looks for a link in priority order. The panel's link is used first. Next comes the row
    /// action's link, which is promoted into the panel state with its password and access-remove
    /// flag before copying. Otherwise the missing link is recorded, and the status depends on
    /// whether the store knows a non-blank hash.
    /// </summary>
    private async Task CopyRecordingShareLink(string hash)
    {
        if (HasRecordingListShare && !string.IsNullOrWhiteSpace(SelectedRecordingListShareLink))
        {
            await CopyClipboardAsync(SelectedRecordingListShareLink, "Link");
            UpdateSelectedRecordingListShareCopyStatus();
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "recording_share_link_copied",
                "Sdílení: odkaz zkopírován z panelu.",
                level: LiveDiagnosticLevel.Debug);
            return;
        }

        if (HasRecordingListShareRowAction && !string.IsNullOrWhiteSpace(SelectedRecordingListShareRowActionLink))
        {
            SelectedRecordingListShareLink = SelectedRecordingListShareRowActionLink;
            SelectedRecordingListSharePassword = SelectedRecordingListShareRowActionPassword;
            ResetSelectedRecordingListShareCopyStatus();
            HasRecordingListShare = true;
            HasRecordingListShareAccessRemove = SelectedRecordingListShareRowActionAccessId.Length > 0;
            ClearSelectedRecordingListShareInfo();

            await CopyClipboardAsync(SelectedRecordingListShareRowActionLink, "Link");
            UpdateSelectedRecordingListShareCopyStatus();
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "recording_share_link_copied",
                $"Sdílení: odkaz zkopírován z řádku, ShortId=`{DiagnosticTextSanitizer.Redact(shortIdForUNCoordination(SelectedRecordingListShareRowActionLink))}`.",
                level: LiveDiagnosticLevel.Debug);
            FinishVisibleStatus("Odkaz zkopírován", SelectedRecordingListShareRowActionTitle);
            return;
        }

        await RecordMissingShareLinkCopyAttempt(hash);
        if (!string.IsNullOrWhiteSpace(hash) && RecordingStore.Get(hash) is null)
        {
            StatusText = "Nahrávka ke sdílení není dostupná.";
            FinishVisibleStatus("Nahrávka ke sdílení není dostupná");
            return;
        }

        StatusText = "Odkaz se připravuje.";
        FinishVisibleStatus("Odkaz se připravuje");
    }

    /// <summary>
    /// With a row action but no link yet, the missing link is recorded and a preparing status is
    /// shown.
    /// </summary>
    private async Task CopyRecordingShareRowAction()
    {
        if (!HasRecordingListShareRowAction)
        {
            StatusText = "Odkaz zatím není připravený.";
            FinishVisibleStatus("Odkaz zatím není připravený");
            return;
        }

        if (!string.IsNullOrWhiteSpace(SelectedRecordingListShareRowActionLink))
        {
            await CopyRecordingShareLink(SelectedRecordingListShareRowActionHash);
            return;
        }

        await RecordMissingShareLinkCopyAttempt(SelectedRecordingListShareRowActionHash);
        StatusText = "Odkaz se připravuje.";
        FinishVisibleStatus("Odkaz se připravuje", SelectedRecordingListShareRowActionTitle);
    }

    /// <summary>
    /// Copies SelectedRecordingListInfoHash to the clipboard.
    /// </summary>
    private async Task CopyRecordingListInfoId()
    {
        if (string.IsNullOrWhiteSpace(SelectedRecordingListInfoHash))
        {
            StatusText = "Slovo nahrávky není dostupné.";
            FinishVisibleStatus("Slovo nahrávky není dostupné");
            return;
        }

        await CopyClipboardAsync(SelectedRecordingListInfoHash, "Slovo");
        StatusText = "Slovo zkopírováno.";
        FinishVisibleStatus("Slovo zkopírováno", SelectedRecordingListInfoHash);
    }

    private async Task CopyRecordingListInfoSummary()
    {
        if (string.IsNullOrWhiteSpace(SelectedRecordingListInfoSummary))
        {
            StatusText = "Shrnutí zatím není dostupné.";
            FinishVisibleStatus("Shrnutí zatím není dostupné");
            return;
        }

        await CopyClipboardAsync(SelectedRecordingListInfoSummary, "Shrnutí");
        StatusText = "Shrnutí zkopírováno.";
        FinishVisibleStatus("Shrnutí zkopírováno", SelectedRecordingListInfoTitle);
    }

    /// <summary>
    /// Uses the first short ID that resolves from the panel's share, then the row action, then the
    /// info panel.
    /// </summary>
    private async Task CopyRecordingListShareId()
    {
        var activeShare =
            ResolveRecordingListShareId(SelectedRecordingListShareShortId, SelectedRecordingListShareLink)
            ?? ResolveRecordingListShareId(SelectedRecordingListShareRowActionShortId, SelectedRecordingListShareRowActionLink)
            ?? ResolveRecordingListShareId(SelectedRecordingListInfoShareId, SelectedRecordingListInfoLink);

        if (activeShare is null)
        {
            StatusText = "ShortId zatím není k dispozici.";
            FinishVisibleStatus("ShortId zatím není k dispozici");
            return;
        }

        await CopyClipboardAsync(activeShare.Value.ShortId, "ShortId");
        StatusText = "ShortId zkopírováno.";
        FinishVisibleStatus("ShortId zkopírováno", activeShare.Value.ShortId);
    }

    /// <summary>
    /// The card needs HasId and a non-blank ShareId before anything is copied.
    /// </summary>
    private async Task CopyRecordingListInfoShareShortId(RecordingListShareCard item)
    {
        if (item is null || !item.HasId || string.IsNullOrWhiteSpace(item.ShareId))
        {
            StatusText = "ShortId není dostupné.";
            FinishVisibleStatus("ShortId není dostupné");
            return;
        }

        await CopyClipboardAsync(item.ShareId, "ShortId");
        StatusText = "ShortId zkopírováno.";
        FinishVisibleStatus("ShortId zkopírováno", item.ShareId);
    }

    /// <summary>
    /// The install URL is copied only when an invite exists and both the code and the URL are
    /// non-blank.
    /// </summary>
    private async Task CopyProvisioningLink()
    {
        if (!HasProvisioningInvite ||
            string.IsNullOrWhiteSpace(SelectedRecordingListShareCode) ||
            string.IsNullOrWhiteSpace(SelectedRecordingListShareInstallUrl))
        {
            StatusText = "Náhled invite není dostupný.";
            FinishVisibleStatus("Náhled invite není dostupný");
            return;
        }

        await CopyClipboardAsync(SelectedRecordingListShareInstallUrl, "Install URL");
        StatusText = "Install URL zkopírována.";
        FinishVisibleStatus("Install URL zkopírována", SelectedRecordingListShareCode);
    }

    private async Task CopyProvisioningCode()
    {
        if (!HasProvisioningInvite || string.IsNullOrWhiteSpace(SelectedRecordingListShareCode))
        {
            StatusText = "Kód zařízení není dostupný.";
            FinishVisibleStatus("Kód zařízení není dostupný");
            return;
        }

        await CopyClipboardAsync(SelectedRecordingListShareCode, "Invite kód");
        StatusText = "Invite kód zkopírován.";
        FinishVisibleStatus("Invite kód zkopírován", SelectedRecordingListShareCode);
    }

    private async Task CopyProvisioningCodeForDisplay(RecordingListShareCard item)
    {
        if (item is null ||
            !item.HasCode ||
            string.IsNullOrWhiteSpace(item.ShareCode))
        {
            StatusText = "Kód zařízení není dostupný.";
            FinishVisibleStatus("Kód zařízení není dostupný");
            return;
        }

        await CopyClipboardAsync(item.ShareCode, "Invite kód");
        StatusText = "Invite kód zkopírován.";
        FinishVisibleStatus("Invite kód zkopírován", item.ShareCode);
    }

    /// <summary>
    /// Re-creates the share for the current hash through the same prepare-then-create steps as
    /// ShareRecording. A CloudRecordingArchiveItem is built from a file entry for the hash and the
    /// selected file name. The hash must resolve to a local recording. After success all upload
    /// states are refreshed on the thread pool.
    /// </summary>
    private async Task RefreshRecordingListShare()
    {
        if (!HasRecordingListShare)
        {
            StatusText = "Odkaz zatím není připravený.";
            FinishVisibleStatus("Odkaz zatím není připravený");
            return;
        }

        IsRecordingListShareBusy = true;
        try
        {
            var hash = ResolveCurrentRecordingListShareHash();
            await RecordShareRefreshRequest(hash);
            if (string.IsNullOrWhiteSpace(hash) || RecordingStore.Get(hash) is null)
            {
                StatusText = "Nahrávka ke sdílení není dostupná.";
                FinishVisibleStatus("Nahrávka ke sdílení není dostupná");
                return;
            }

            StatusText = "Sdílení obnovuji v cloudu...";
            var shareItem = new CloudRecordingArchiveItem(
                SelectedRecordingListShareFileName,
                raw: CloudRecordingList.FileEntry(hash: hash, fileName: SelectedRecordingListShareFileName));
            var summary = await PrepareRecordingShareAsync(shareItem);
            var shareLink = await CreateRecordingShareAsync(shareItem, summary);
            if (!shareLink.Success)
            {
                StatusText = shareLink.Warning.Length > 0 ? shareLink.Warning : "Sdílení selhalo.";
                FinishVisibleStatus(StatusText, RecordingHashPrefix(hash));
                return;
            }

            SetRecordingListShareLink(
                hash,
                SelectedRecordingListShareTitle,
                shareLink.NewLink,
                shareLink.Password,
                shareLink.ShortId,
                shareLink.HasAccessRemove,
                shareLink.NeedsUploadRetry);
            await new ProductTelemetryService().RecordCloudRequestAsync(
                "recording_share_link_refreshed",
                $"Sdílení: odkaz obnoven, ShortId=`{DiagnosticTextSanitizer.Redact(shortIdForUNCoordination(shareLink.ShortId))}`.",
                level: LiveDiagnosticLevel.Debug);
            await Task.Run(() => RefreshAllRecordingUploadStatesSync());
        }
        catch (Exception exception)
        {
            StatusText = FormatCloudError(exception, out _);
            FinishVisibleStatus("Nepodařilo se obnovit odkaz");
        }
        finally
        {
            IsRecordingListShareBusy = false;
        }
    }

    private async Task RevokeRecordingListShare()
    {
        await RevokeRecordingListShareCore();
    }

    /// <summary>
    /// Revokes by the current share's ID. Without one it only reports and returns, so no server
    /// call is made.
    /// </summary>
    private async Task RevokeRecordingListShareCore()
    {
        if (!HasRecordingListShare)
        {
            StatusText = "Odkaz zatím není připravený.";
            FinishVisibleStatus("Odkaz zatím není připravený");
            return;
        }

        var downloadId = ResolveCurrentRecordingListShareId();
        if (downloadId is null)
        {
            StatusText = "Sdílení nemá platné ID. Kontroluji server...";
            FinishVisibleStatus("Sdílení nemá platné ID");
            return;
        }

        IsRecordingListShareBusy = true;
        try
        {
            await RevokeShareClientAccessAsync(downloadId.Value);
        }
        catch (Exception exception)
        {
            StatusText = FormatCloudError(exception, out _);
            FinishVisibleStatus("Nepodařilo se zrušit sdílení");
        }
        finally
        {
            IsRecordingListShareBusy = false;
        }
    }

    private async Task RevokeRecordingListShareDialog()
    {
        var share = ResolveActiveRecordingListShare();
        if (share is null)
        {
            StatusText = "Sdílení zatím není připravené.";
            FinishVisibleStatus("Sdílení zatím není připravené");
            return;
        }

        await RevokeRecordingListShareForDisplay(share);
    }

    /// <summary>
    /// The download ID is derived from the card's link. A link that yields none cannot be revoked.
    /// </summary>
    private async Task RevokeRecordingListShareForDisplay(RecordingListShareCard item)
    {
        if (item is null)
        {
            StatusText = "Sdílení zatím není připravené.";
            FinishVisibleStatus("Sdílení zatím není připravené");
            return;
        }

        var downloadId = DownloadIdFromShareLink(item.Link);
        if (downloadId is null)
        {
            StatusText = "Tenhle odkaz nemůžu zrušit.";
            FinishVisibleStatus("Tenhle odkaz nemůžu zrušit");
            return;
        }

        IsRecordingListShareBusy = true;
        try
        {
            await RevokeShareClientAccessAsync(downloadId.Value);
        }
        catch (Exception exception)
        {
            StatusText = FormatCloudError(exception, out _);
            FinishVisibleStatus("Nepodařilo se zrušit sdílení");
        }
        finally
        {
            IsRecordingListShareBusy = false;
        }
    }

    private void ClearRecordingListActiveWarning()
    {
        HasRecordingListActiveWarning = false;
        IsRecordingListActiveWarningBusy = false;
        SelectedRecordingListActiveWarningMessage = string.Empty;
    }

    /// <summary>
    /// Clears the share-info summary fields and share cards, but not the share link itself.
    /// </summary>
    private void ClearSelectedRecordingListShareInfo()
    {
        HasRecordingListShareInfo = false;
        SelectedRecordingListShareInfoSummary = string.Empty;
        SelectedRecordingListShareInfoScope = string.Empty;
        SelectedRecordingListShareInfoContext = string.Empty;
        SelectedRecordingListShareInfoExcludeContent = string.Empty;
        SelectedRecordingListShareInfoSafety = string.Empty;
        SelectedRecordingListShareInfoSharesSummary = string.Empty;
        SelectedRecordingListShareInfoShares.Clear();
    }
}
