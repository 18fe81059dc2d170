/*
 * Holds the observable state behind the main window's entitlement labels, usage history paging, AI
 * test mode, API key storage and domain review filter. For each field, the CommunityToolkit source
 * generator creates a PascalCase property whose setter raises PropertyChanged only when the value
 * actually changes. The NotifyPropertyChangedFor attributes also raise change events for the
 * listed computed properties, and NotifyCanExecuteChangedFor makes the listed commands re-query
 * CanExecute.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private string entitlementActivatedAtLabel = "Not recorded";

    [ObservableProperty]
    private string entitlementExpiresAtLabel = "Unavailable";

    [ObservableProperty]
    private string entitlementModeLabel = "Pre-flight";

    /// <summary>
    /// Starts from the shared unavailable-minutes text in QuotaDisplay, so it matches other quota
    /// labels until a real total is set.
    /// </summary>
    [ObservableProperty]
    private string entitlementTotalLabel = QuotaDisplay.UnavailableMinutes;

    [ObservableProperty]
    private string entitlementStartCaption = "Remaining at session start";

    [ObservableProperty]
    private string entitlementEndCaption = "Remaining after the latest refresh";

    [ObservableProperty]
    private string entitlementTimingNotice = "Exact period unavailable; required balance is a conservative per-modality upper bound";

    /// <summary>
    /// Both page-navigation flags depend on this, so the view disables paging while a load is in
    /// flight and re-enables it when loading ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowPreviousUsageHistoryPage))]
    [NotifyPropertyChangedFor(nameof(CanShowNextUsageHistoryPage))]
    private bool isUsageHistoryLoading;

    [ObservableProperty]
    private string usageHistoryMessage = "Usage history loading.";

    /// <summary>
    /// Only the previous-page and page-label properties are notified here; next-page availability
    /// is driven by the cursor field below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreviousUsageHistoryPage))]
    [NotifyPropertyChangedFor(nameof(CanShowPreviousUsageHistoryPage))]
    [NotifyPropertyChangedFor(nameof(UsageHistoryPageLabel))]
    private int usageHistoryPageNumber;

    /// <summary>
    /// Changing the cursor recomputes next-page availability, so the cursor must be updated for
    /// each loaded page.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNextUsageHistoryPage))]
    [NotifyPropertyChangedFor(nameof(CanShowNextUsageHistoryPage))]
    private string? usageHistoryNextCursor;

    /// <summary>
    /// Many dashboard properties and two audio-health commands read this flag. Any new property or
    /// command that depends on AI test mode must be added to this list, or the view will keep its
    /// old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiTestPage))]
    [NotifyPropertyChangedFor(nameof(IsLiveDashboard))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(ShowPaidSessionControls))]
    [NotifyPropertyChangedFor(nameof(LiveRouteCardHeight))]
    [NotifyPropertyChangedFor(nameof(IsContextualLiveTimelineVisible))]
    [NotifyPropertyChangedFor(nameof(IsQuickAudioHealthVisible))]
    [NotifyPropertyChangedFor(nameof(CanStartAfterAudioTest))]
    [NotifyPropertyChangedFor(nameof(CanRecheckAudioHealth))]
    [NotifyPropertyChangedFor(nameof(CanPlayAudioHealthTone))]
    [NotifyPropertyChangedFor(nameof(ShowAiTestEndControl))]
    [NotifyPropertyChangedFor(nameof(ShowIdleSessionControls))]
    [NotifyPropertyChangedFor(nameof(CanStartPaidTranslation))]
    [NotifyCanExecuteChangedFor(nameof(StartAfterAudioTestCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecheckAudioHealthCommand))]
    private bool isAiTestActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    private bool isAiTestCooldown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiTestPage))]
    [NotifyPropertyChangedFor(nameof(IsLiveDashboard))]
    [NotifyPropertyChangedFor(nameof(ShowIdleSessionControls))]
    private bool isAiTestResultOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    private bool isAiTestEnabled;

    /// <summary>
    /// The session header time text is recomputed from this label whenever the countdown updates.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SessionHeaderTimeLabel))]
    private string aiTestRemainingLabel = "2:00";

    [ObservableProperty]
    private string aiTestCooldownLabel = "3:00";

    [ObservableProperty]
    private string aiRetestButtonLabel = "Check quality bonus again";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCredentialPreferenceCommand))]
    private bool rememberApiKey;

    [ObservableProperty]
    private bool hasStoredApiKey;

    /// <summary>
    /// While the secret store is busy, saving, deleting and connection-test commands re-evaluate
    /// CanExecute, which keeps overlapping store operations from being started.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeCredentialPreference))]
    [NotifyCanExecuteChangedFor(nameof(SaveCredentialPreferenceCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteStoredApiKeyCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestProviderConnectionCommand))]
    private bool isSecretStoreBusy;

    [ObservableProperty]
    private string secretStoreMessage = "Your API key stays on this device unless you turn on storage.";

    [ObservableProperty]
    private string domainReviewFilter = string.Empty;
}
