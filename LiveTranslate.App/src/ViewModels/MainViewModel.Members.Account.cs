using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Identifies this running copy of the app to the account session service, so two windows of
    /// the same device are told apart.
    /// </summary>
    private readonly string clientInstanceId = Guid.NewGuid().ToString("N");

    private void SetAccountConnectionState(string label, string color)
    {
        AccountConnectionLabel = label;
        AccountConnectionColor = color;
    }

    /// <summary>
    /// Shows the footer state from the network alone, or, when the server is required, only as
    /// connected while an account session is open.
    /// </summary>
    private void ApplyAccountConnectivity(bool requireServer)
    {
        var connected = NetworkInterface.GetIsNetworkAvailable()
            && (!requireServer || activeAccountSession is not null);
        SetAccountConnectionState(
            connected ? "Đã kết nối" : "Mất kết nối",
            connected ? "#078A42" : "#B42318");
    }

    /// <summary>
    /// Reads the account and its entitlement for a signed-in session and applies them. A paid
    /// session this device left open is ended first, so the entitlement shown is the one a new
    /// start will use.
    /// </summary>
    private async Task LoadAccountAsync(AuthenticationSession signedIn)
    {
        if (accountBootstrap is null)
        {
            return;
        }
        var account = await accountBootstrap.LoadAsync(signedIn.IdToken);
        var entitlement = await EndOrphanedPaidSessionAsync(account.Entitlement, signedIn);
        // A sign-out or another sign-in during the requests leaves this result unused.
        if (currentAuthentication?.UserId != signedIn.UserId)
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(account.Username))
        {
            AccountUsername = account.Username;
        }
        if (!string.IsNullOrWhiteSpace(account.DisplayName))
        {
            AccountDisplayName = account.DisplayName;
        }
        entitlementSnapshot = entitlement;
        SetEntitlementServerBaseline(entitlement.ServerNow);
        IsAiTestEnabled = entitlement.TestEnabled;
        IsRecordingAllowed = entitlement.RecordingEnabled;
        ServerOutputLanguageCount = entitlement.OutputLanguageCount;
        // A cooldown the server still reports keeps the device test locked until it ends.
        if (entitlement.NextTestAllowedAt is { } nextTest && nextTest > entitlement.ServerNow)
        {
            IsAiTestCooldown = true;
            StartCooldownTimer(nextTest, entitlement.ServerNow);
        }
        OnPropertyChanged(nameof(CanRequestAiTest));
        await ApplyAccountTranslationModeAsync(
            signedIn.UserId, entitlement.TranslationMode, entitlement.CanChangeTranslationMode);
        UpdateEntitlementPresentation();
        // The remaining time counts down on screen while a paid session runs.
        entitlementTimer?.Stop();
        entitlementTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        entitlementTimer.Tick += (_, _) =>
        {
            UpdateEntitlementPresentation();
            // Paid time that runs out while a paid session runs ends the session, once.
            if (IsRunning && activeBackendSession is { Purpose: "paid" } paid &&
                paid.ExpiresAt <= CurrentEntitlementServerTime() && accountExpiryTask is not { IsCompleted: false })
            {
                accountExpiryTask = ExpirePaidSessionAsync();
            }
        };
        entitlementTimer.Start();
        diagnosticLog.Write(DiagnosticLogLevel.Information, "auth.account_loaded", new Dictionary<string, object?>
        {
            ["planMode"] = entitlement.Mode,
            ["paidSessionActive"] = entitlement.PaidSessionActive,
            ["outputLimit"] = entitlement.OutputLanguageCount
        });
    }

    /// <summary>
    /// Opens the account session of this device with the backend. The returned device code is
    /// shown in the footer, and the session id goes with every translation request.
    /// </summary>
    private async Task StartAccountSessionAsync(AuthenticationSession signedIn)
    {
        if (accountBootstrap is not IAccountSessionService accountSessions)
        {
            return;
        }
        var request = new AccountSessionRequest(
            DeviceId,
            clientInstanceId,
            AppBuildIdentity.VersionLabel,
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString());
        var started = await accountSessions.StartAsync(signedIn.IdToken, request);
        // A session opened for an account that is no longer signed in is ended again at once.
        if (currentAuthentication?.UserId != signedIn.UserId)
        {
            await accountSessions.EndAsync(signedIn.IdToken, started.SessionId, "account_changed");
            return;
        }
        activeAccountSession = started;
        if (!string.IsNullOrWhiteSpace(started.DeviceCode))
        {
            DeviceCode = started.DeviceCode;
        }
        MarkAccountConnected();
        diagnosticLog.Write(DiagnosticLogLevel.Information, "auth.account_session_started", new Dictionary<string, object?>
        {
            ["maxConcurrentSessions"] = started.MaxConcurrentSessions
        });
    }

    /// <summary>
    /// Ends the open account session with the backend. True means no account session is left open
    /// on the server as far as this device knows; false means the end was not confirmed. The local
    /// session is dropped either way, since the credentials that could end it are being cleared.
    /// </summary>
    private async Task<bool> EndAccountSessionAsync(string reason)
    {
        var accountSession = activeAccountSession;
        if (accountSession is null)
        {
            return true;
        }
        try
        {
            if (accountBootstrap is not IAccountSessionService accountSessions || authentication is null)
            {
                return false;
            }
            var signedIn = await authentication.GetValidSessionAsync();
            await accountSessions.EndAsync(signedIn.IdToken, accountSession.SessionId, reason);
            diagnosticLog.Write(DiagnosticLogLevel.Information, "auth.account_session_ended", new Dictionary<string, object?>
            {
                ["reason"] = reason
            });
            return true;
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "auth.account_session_end_failed", new Dictionary<string, object?>
            {
                ["reason"] = reason
            }, exception);
            return false;
        }
        finally
        {
            // Only the session this call ended is cleared; one opened meanwhile stays.
            if (ReferenceEquals(activeAccountSession, accountSession))
            {
                activeAccountSession = null;
            }
        }
    }

    /// <summary>
    /// A paid grant starts the entitlement clock: the deadline comes from the grant, measured on
    /// the server's clock, until FreezePaidEntitlement stops it again.
    /// </summary>
    private void ApplyPaidAuthorization(TranslationAuthorizationSession authorization)
    {
        SetEntitlementServerBaseline(authorization.ServerNow);
        if (entitlementSnapshot is { } snapshot)
        {
            entitlementSnapshot = snapshot with
            {
                ExpiresAt = authorization.ExpiresAt,
                ServerNow = authorization.ServerNow,
                RemainingSeconds = authorization.RemainingSeconds ?? snapshot.RemainingSeconds,
                ActivatedAt = snapshot.ActivatedAt ?? authorization.StartsAt,
                PaidSessionActive = true,
                ActiveSessionId = authorization.SessionId,
                ActiveSessionDeviceId = DeviceId
            };
        }
        EntitlementExpiresAtLabel = authorization.ExpiresAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        UpdateEntitlementPresentation();
        OnPropertyChanged(nameof(CanChangeAiProvider));
        OnPropertyChanged(nameof(CanRequestStop));
        OnPropertyChanged(nameof(ShowPaidSessionControls));
        OnPropertyChanged(nameof(ShowIdleSessionControls));
    }

    /// <summary>
    /// Stops the session as the Stop command does (recording and outputs closed, the backend paid
    /// session ended), reads the entitlement again and tells the user the paid time has run out.
    /// </summary>
    private async Task ExpirePaidSessionAsync()
    {
        diagnosticLog.Write(DiagnosticLogLevel.Information, "entitlement.expired_during_session");
        await StopForReasonAsync("expired");
        if (currentAuthentication is { } signedIn)
        {
            await LoadAccountAsync(signedIn);
        }
        ShowErrorAlert("Đã hết thời gian dịch",
            "Thời gian dịch trả phí của tài khoản đã hết nên phiên dịch đã dừng. Hãy gia hạn để tiếp tục.");
    }

    /// <summary>
    /// Refreshes the plan card from the entitlement snapshot and the server clock. While a paid
    /// session runs the remaining time counts down to its deadline; otherwise the balance the
    /// server last reported is shown as it is.
    /// </summary>
    private void UpdateEntitlementPresentation()
    {
        if (entitlementSnapshot is not { } snapshot)
        {
            return;
        }
        var now = CurrentEntitlementServerTime();
        var total = Math.Max(0L, snapshot.DurationSeconds);
        long remaining = snapshot.ExpiresAt is { } expiresAt
            ? Math.Max(0L, (long)Math.Floor((expiresAt - now).TotalSeconds))
            : snapshot.RemainingSeconds is { } balance
                ? Math.Max(0L, balance)
                : snapshot.ValidUntil is { } validUntil
                    ? Math.Max(0L, (long)Math.Floor((validUntil - now).TotalSeconds))
                    : total;
        if (total > 0)
        {
            remaining = Math.Min(remaining, total);
        }
        var status = snapshot.Status.Trim().ToLowerInvariant();
        var label =
            status is "suspended" or "locked" ? "Tạm khóa"
            : status is "expired" ? "Đã hết hạn"
            : status != "active" ? "Không hoạt động"
            : snapshot.ValidFrom is { } validFrom && validFrom > now ? "Chưa đến giờ"
            : snapshot.ValidUntil is { } until && until <= now ? "Đã hết hạn"
            : snapshot.ActivatedAt is null && !snapshot.PaidSessionActive ? "Chưa kích hoạt"
            : remaining <= 0 ? "Đã hết hạn"
            : "Đang hoạt động";
        var color = label switch
        {
            "Đang hoạt động" => "#08A44A",
            "Chưa kích hoạt" or "Chưa đến giờ" => "#576D8D",
            _ => "#D92344"
        };
        EntitlementPlanName = snapshot.PlanName;
        // An activation-duration plan spends time only while paid sessions run; other plans run
        // out on their end date.
        EntitlementModeLabel = snapshot.Mode == "activation_duration" ? "Theo thời lượng dịch" : "Theo thời hạn sử dụng";
        EntitlementStatusLabel = label;
        EntitlementStatusColor = color;
        EntitlementRemainingLabel = FormatEntitlementDuration(remaining);
        EntitlementUsedLabel = FormatEntitlementDuration(Math.Max(0L, total - remaining));
        EntitlementTotalLabel = FormatEntitlementDuration(total);
        // The bar shows the share still available, so a fresh plan starts full.
        EntitlementProgress = total > 0 ? Math.Round(100d * remaining / total) : 0;
        EntitlementProgressColor = label == "Đang hoạt động" ? "#168CFF" : "#D92344";
        EntitlementActivatedAtLabel = snapshot.ActivatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Chưa kích hoạt";
        if (snapshot.ExpiresAt is { } deadline)
        {
            EntitlementExpiresAtLabel = deadline.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        }
        else if (snapshot.ValidUntil is { } end)
        {
            EntitlementExpiresAtLabel = end.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        }
    }

    /// <summary>
    /// Whole hours are kept, so 36 hours read 36:00:00 rather than wrapping at a day.
    /// </summary>
    private static string FormatEntitlementDuration(long seconds)
    {
        var value = TimeSpan.FromSeconds(seconds);
        return $"{(long)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// A paid session the server still lists for this device, with a known deadline, belongs to an
    /// earlier run of the app that ended without closing it.
    /// </summary>
    private static bool IsOrphanedPaidSessionOnThisDevice(EntitlementSnapshot entitlement, string deviceId) =>
        entitlement.PaidSessionActive
        && entitlement.ExpiresAt is not null
        && !string.IsNullOrEmpty(entitlement.ActiveSessionId)
        && !string.IsNullOrEmpty(deviceId)
        && string.Equals(entitlement.ActiveSessionDeviceId, deviceId, StringComparison.Ordinal);

    /// <summary>
    /// Background work started for one signed-in user stays current only while that user is still
    /// signed in and nothing is closing the account or the application.
    /// </summary>
    private bool IsCurrentSession(string? uid) =>
        uid is not null && currentAuthentication?.UserId == uid
        && !HasPendingAccountClosure && applicationShutdownTask is null;

    /// <summary>
    /// The identity token of the signed-in user for backend calls; an expired sign-in shows the
    /// login screen and throws.
    /// </summary>
    private async Task<string> TokenAsync(CancellationToken token) =>
        (await RequireValidAuthenticationAsync(token)).IdToken;
}
