using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Starts a paid translation: the start checks run first and, when they pass, the start is
    /// confirmed by ConfirmStartCommand.
    /// </summary>
    [RelayCommand]
    private async Task Start()
    {
        if (IsStartRequestBusy || IsAiTestActive || pendingAiTestStart || IsLoginVisible)
        {
            return;
        }
        if (!IsRunning && !CanStartPaidTranslation)
        {
            ShowErrorAlert("Không thể bắt đầu dịch", StartPaidButtonLabel + ".");
            return;
        }
        await CheckBeforeStartAsync();
    }

    private void CancelSwap()
    {
        IsSwapConfirmationOpen = false;
        pendingSwapRoute = null;
    }

    private void CancelDeviceReassignment() => IsDeviceReassignmentConfirmationOpen = false;

    /// <summary>Opens the detail editor of one output with its current values as the draft.</summary>
    [RelayCommand]
    private void EditRoute(OutputRouteViewModel? route)
    {
        if (route is null || !Routes.Contains(route) || RejectRouteChangeWhileRunning())
        {
            return;
        }
        EditingRoute = route;
        DraftAlias = NormalizeEditableAlias(route.Alias);
        DraftLanguage = route.Language;
        DraftVolume = route.Volume;
        DraftEndpoint = Speakers.FirstOrDefault(endpoint => endpoint.Id == route.EndpointId);
        IsDeviceReassignmentConfirmationOpen = false;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void CancelEditor()
    {
        IsDeviceReassignmentConfirmationOpen = false;
        IsEditorOpen = false;
    }

    /// <summary>
    /// Applies the draft to the edited output. A playback device already used by another output is
    /// refused, since each output needs its own device.
    /// </summary>
    [RelayCommand]
    private void SaveEditor()
    {
        var route = EditingRoute;
        if (!IsEditorOpen || route is null || !Routes.Contains(route))
        {
            CancelEditor();
            return;
        }
        if (RejectRouteChangeWhileRunning())
        {
            return;
        }
        if (!TargetLanguages.Contains(DraftLanguage))
        {
            ShowErrorAlert("Không thể lưu đầu ra", "Ngôn ngữ đã chọn không nằm trong danh sách hỗ trợ.");
            return;
        }
        var endpoint = DraftEndpoint;
        if (endpoint is not null && Routes.Any(other => !ReferenceEquals(other, route) && other.EndpointId == endpoint.Id))
        {
            IsDeviceReassignmentConfirmationOpen = true;
            return;
        }
        var alias = NormalizeEditableAlias(DraftAlias);
        route.Alias = alias.Length == 0 ? $"Đầu ra {route.DisplayNumber}" : alias;
        route.Language = DraftLanguage;
        route.LanguageCode = LanguageCode(DraftLanguage);
        route.Volume = Math.Clamp(DraftVolume, 0, 100);
        route.EndpointId = endpoint?.Id;
        route.DeviceName = endpoint?.Name ?? "Chưa chọn thiết bị";
        route.Status = endpoint is null ? "Unconfigured" : "Ready";
        IsEditorOpen = false;
        CommitRouteChange();
    }

    /// <summary>
    /// Adds a copy of an output right after it, with the same language and volume but no device,
    /// and opens it in the editor so a separate speaker can be chosen.
    /// </summary>
    [RelayCommand]
    private void DuplicateRoute(OutputRouteViewModel? route)
    {
        if (route is null || RejectRouteChangeWhileRunning() || RejectOutputAdditionAtLimit(Routes.Count))
        {
            return;
        }
        var index = Routes.IndexOf(route);
        if (index < 0)
        {
            return;
        }
        var copy = new OutputRouteViewModel(
            NormalizeEditableAlias(route.Alias + " (bản sao)"), route.LanguageCode, route.Language,
            "Chưa chọn thiết bị", "Unconfigured", route.Volume)
        {
            Enabled = route.Enabled,
            IsMuted = route.IsMuted
        };
        Routes.Insert(index + 1, copy);
        CommitRouteChange();
        EditRoute(copy);
    }

    [RelayCommand]
    private void RemoveRoute(OutputRouteViewModel? route)
    {
        if (route is null || !Routes.Contains(route) || RejectRouteChangeWhileRunning())
        {
            return;
        }
        if (ReferenceEquals(EditingRoute, route))
        {
            CancelEditor();
        }
        Routes.Remove(route);
        CommitRouteChange();
    }

    [RelayCommand]
    private void ToggleRouteEnabled(OutputRouteViewModel? route)
    {
        if (route is null || !Routes.Contains(route) || RejectRouteChangeWhileRunning())
        {
            return;
        }
        route.Enabled = !route.Enabled;
        CommitRouteChange();
    }

    [RelayCommand]
    private void MoveRouteUp(OutputRouteViewModel? route) => MoveRoute(route, -1);

    [RelayCommand]
    private void MoveRouteDown(OutputRouteViewModel? route) => MoveRoute(route, 1);

    /// <summary>
    /// Moves an output one place; the first cannot go up and the last cannot go down. Devices and
    /// translations stay with the output.
    /// </summary>
    private void MoveRoute(OutputRouteViewModel? route, int offset)
    {
        if (route is null || RejectRouteChangeWhileRunning())
        {
            return;
        }
        var index = Routes.IndexOf(route);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= Routes.Count)
        {
            return;
        }
        Routes.Move(index, target);
        CommitRouteChange();
    }

    private bool RejectRouteChangeWhileRunning()
    {
        if (!IsRunning && !IsStartRequestBusy)
        {
            return false;
        }
        ShowErrorAlert("Không thể thay đổi cấu hình", "Hãy dừng phiên trước khi thay đổi cấu hình.");
        return true;
    }

    /// <summary>
    /// Saves the outputs and, when no language draft is being edited, restarts the draft from the
    /// changed outputs so the language page shows them.
    /// </summary>
    private void CommitRouteChange()
    {
        if (!HasLanguageChanges)
        {
            BeginLanguageDraft();
        }
        NotifyCounts();
        SaveConfigurationCore(false);
    }

    /// <summary>
    /// Watches one output. Status, language and enable changes move the counters; volume and mute
    /// reach a running session at once and are kept in the saved outputs.
    /// </summary>
    private void RouteChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (sender is not OutputRouteViewModel route)
        {
            return;
        }
        switch (args.PropertyName)
        {
            case nameof(OutputRouteViewModel.Status):
            case nameof(OutputRouteViewModel.Enabled):
            case nameof(OutputRouteViewModel.Language):
            case nameof(OutputRouteViewModel.LanguageCode):
                NotifyCounts();
                break;
            case nameof(OutputRouteViewModel.Volume):
            case nameof(OutputRouteViewModel.IsMuted):
                if (IsRunning)
                {
                    session.SetRouteGain(route.Id, route.Volume, route.IsMuted);
                }
                SaveConfigurationCore(false);
                break;
        }
    }

    private void NotifyCounts()
    {
        OnPropertyChanged(nameof(ActiveRouteCount));
        OnPropertyChanged(nameof(PlayingRouteCount));
        OnPropertyChanged(nameof(MissingDeviceCount));
        OnPropertyChanged(nameof(UniqueStreamCount));
        OnPropertyChanged(nameof(HasOutputs));
        OnPropertyChanged(nameof(OutputLanguages));
        OnPropertyChanged(nameof(VisibleRoutes));
        OnPropertyChanged(nameof(LiveRoutes));
    }

    /// <summary>
    /// Whether the translation mode and the provider can be changed depends on pending writes,
    /// closures and restart needs; this re-announces everything that reads them.
    /// </summary>
    private void NotifyModePreferenceAvailability()
    {
        OnPropertyChanged(nameof(CanEditTranslationModel));
        OnPropertyChanged(nameof(CanChangeAiProvider));
        OnPropertyChanged(nameof(CanRequestAiTest));
        OnPropertyChanged(nameof(CanSwitchLiveContext));
        OnPropertyChanged(nameof(NeedsAccountSessionShutdown));
    }

    /// <summary>
    /// Runs a translation-mode preference read or write off the UI thread, after every earlier
    /// one, so a save is never overtaken by an older read. Once the application is closing no new
    /// work is queued and the fallback is returned.
    /// </summary>
    private Task<T> QueueModePreferenceIo<T>(Func<T> operation, T fallback)
    {
        if (applicationShutdownTask is not null)
        {
            return Task.FromResult(fallback);
        }
        var previous = modePreferenceIoCompletion;
        var task = RunAfterPreviousAsync();
        // The completion never faults, so closing code can await it without observing an error
        // that belongs to the caller.
        modePreferenceIoCompletion = task.ContinueWith(static _ => { }, TaskScheduler.Default);
        NotifyModePreferenceAvailability();
        _ = modePreferenceIoCompletion.ContinueWith(
            _ => dispatchSession(NotifyModePreferenceAvailability), TaskScheduler.Default);
        return task;

        async Task<T> RunAfterPreviousAsync()
        {
            await previous;
            return await Task.Run(operation);
        }
    }

    /// <summary>
    /// Remembers the chosen translation mode for the account. A failed write is logged and the
    /// choice stays in effect for this run.
    /// </summary>
    private void SaveModePreference(string userId, string mode)
    {
        var workspace = translationWorkspace;
        if (workspace is null)
        {
            return;
        }
        _ = SaveAsync();

        async Task SaveAsync()
        {
            try
            {
                await QueueModePreferenceIo(() =>
                {
                    workspace.SaveSelectedMode(userId, mode);
                    return true;
                }, false);
            }
            catch (Exception exception)
            {
                diagnosticLog.Write(DiagnosticLogLevel.Warning, "translation_mode.preference_save_failed", exception: exception);
            }
        }
    }

    /// <summary>Numbered guide steps; a step naming chrome://extensions offers to copy it.</summary>
    private static IReadOnlyList<ChromeGuideStep> GuideSteps(params string[] steps) =>
        steps.Select((body, index) => new ChromeGuideStep(
            $"Bước {index + 1}",
            body,
            body.Contains("chrome://extensions", StringComparison.OrdinalIgnoreCase))).ToArray();

    /// <summary>
    /// The upper-case code of a catalog language, for example "Tiếng Anh" gives "EN"; a name the
    /// catalog does not know is kept as it is.
    /// </summary>
    private static string LanguageCode(string name) =>
        SupportedLanguageCatalog.ByDisplayName(name)?.Code.ToUpperInvariant() ?? name;

    /// <summary>
    /// Trims an output name, folds runs of whitespace into one space and keeps at most 80
    /// characters, the length the editor accepts.
    /// </summary>
    private static string NormalizeEditableAlias(string alias)
    {
        var normalized = string.Join(' ', (alias ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length <= 80 ? normalized : normalized[..80].TrimEnd();
    }

    /// <summary>
    /// The profile the domain dialog had active for this user before it was reopened.
    /// </summary>
    private bool IsCurrentDomainIdentity(DomainTranslationProfile profile, string uid) =>
        currentAuthentication?.UserId == uid && activeDomainProfile?.Id == profile.Id;
}
