/*
 * Holds the observable state for the login form, the signed-in account footer, the entitlement
 * summary and the Chrome source failure alert. The MVVM Toolkit source generator supplies each
 * partial property's backing storage and change notification. The attributes chain notifications,
 * so setting one property also raises PropertyChanged for the dependent properties listed on it.
 * Where listed, it also makes the named commands re-check CanExecute, so bound views and buttons
 * refresh without manual calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// This alert flag and the busy flag below both notify the same two Can properties and the same
    /// two commands, so changing either one re-checks whether the choose and stop actions are
    /// enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGenericErrorAlertActionVisible))]
    [NotifyPropertyChangedFor(nameof(CanChooseChromeFailureSource))]
    [NotifyPropertyChangedFor(nameof(CanStopChromeFailureSession))]
    [NotifyCanExecuteChangedFor(nameof(ChooseChromeFailureSourceCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopChromeFailureSessionCommand))]
    public partial bool IsChromeSourceFailureAlert { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChooseChromeFailureSource))]
    [NotifyPropertyChangedFor(nameof(CanStopChromeFailureSession))]
    [NotifyCanExecuteChangedFor(nameof(ChooseChromeFailureSourceCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopChromeFailureSessionCommand))]
    public partial bool IsChromeSourceFailureActionBusy { get; set; }

    /// <summary>
    /// DeviceId and DeviceCode both notify DeviceDisplayId and DeviceFooterLabel, so those labels
    /// are re-read whichever of the two changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeviceDisplayId))]
    [NotifyPropertyChangedFor(nameof(DeviceFooterLabel))]
    public partial string DeviceId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeviceDisplayId))]
    [NotifyPropertyChangedFor(nameof(DeviceFooterLabel))]
    public partial string DeviceCode { get; set; }

    /// <summary>
    /// Starts as true, so a new instance shows login first; each change also notifies
    /// IsApplicationVisible so its bindings update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsApplicationVisible))]
    public partial bool IsLoginVisible { get; set; } = true;

    [ObservableProperty]
    public partial string LoginUsername { get; set; }

    [ObservableProperty]
    public partial string LoginPassword { get; set; }

    [ObservableProperty]
    public partial bool RememberLogin { get; set; }

    [ObservableProperty]
    public partial bool IsPasswordVisible { get; set; }

    [ObservableProperty]
    public partial bool IsLoginBusy { get; set; }

    [ObservableProperty]
    public partial bool IsPaidStartBusy { get; set; }

    [ObservableProperty]
    public partial bool IsDeviceTestStartBusy { get; set; }

    [ObservableProperty]
    public partial string LoginMessage { get; set; }

    [ObservableProperty]
    public partial bool IsLoginError { get; set; }

    /// <summary>
    /// Display name and username both notify AccountFooterLabel, so the footer is refreshed when
    /// either field is updated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountFooterLabel))]
    public partial string AccountDisplayName { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountFooterLabel))]
    public partial string AccountUsername { get; set; }

    [ObservableProperty]
    public partial string AccountConnectionLabel { get; set; } = "Connected";

    [ObservableProperty]
    public partial string AccountConnectionColor { get; set; } = "#047857";

    [ObservableProperty]
    public partial bool IsLogoutConfirmationOpen { get; set; }

    [ObservableProperty]
    public partial bool IsUsageDetailsOpen { get; set; }

    /// <summary>
    /// Only this flag is stored; IsUsageInformationSelected is notified with it, so both bindings
    /// change together from one field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUsageInformationSelected))]
    public partial bool IsUsageHistorySelected { get; set; }

    [ObservableProperty]
    public partial string EntitlementPlanName { get; set; } = "Not connected";

    /// <summary>
    /// Replacing this string re-notifies IsEntitlementExpired, CanStartPaidTranslation and
    /// StartPaidButtonLabel. Its default is the text shown before any sign-in or trial.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEntitlementExpired))]
    [NotifyPropertyChangedFor(nameof(CanStartPaidTranslation))]
    [NotifyPropertyChangedFor(nameof(StartPaidButtonLabel))]
    public partial string EntitlementStatusLabel { get; set; } = "Sign in or start trial";

    [ObservableProperty]
    public partial string EntitlementStatusColor { get; set; } = "#667085";

    [ObservableProperty]
    public partial string EntitlementRemainingLabel { get; set; }

    [ObservableProperty]
    public partial string EntitlementUsedLabel { get; set; }

    [ObservableProperty]
    public partial double EntitlementProgress { get; set; }

    [ObservableProperty]
    public partial string EntitlementProgressColor { get; set; } = "#2563EB";
}
