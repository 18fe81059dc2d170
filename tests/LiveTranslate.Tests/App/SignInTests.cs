namespace LiveTranslate.Tests.App;

/// <summary>
/// First start, sign-in, the unpaid entitlement, the usage history and sign-out through the App's
/// view-model against the in-process stand-in. Bob stays unpaid (other App tests make alice paid).
/// </summary>
[Collection("App service roots")]
public sealed class SignInTests
{
    [Fact]
    public Task FirstStartSignsInUnpaidAccountListsHistoryAndSignsOut() =>
        StandInEnvironment.RunAsync("lt-signin-", TimeSpan.FromSeconds(30), async (settings, paths, _) =>
        {
            var model = StandInEnvironment.Open(settings, paths);
            // No settings file yet: the first start keeps the defaults without an alert.
            await model.RestoreLoginAsync();
            Assert.False(model.IsErrorAlertOpen, model.ErrorAlertTitle);

            model.LoginUsername = "bob";
            model.LoginPassword = "wrong";
            await model.SubmitLoginCommand.ExecuteAsync(null);
            Assert.Equal((true, true, "Tên đăng nhập hoặc mật khẩu không đúng."), (model.IsLoginVisible, model.IsLoginError, model.LoginMessage));

            await StandInEnvironment.SignInAsync(model, "bob");
            Assert.Equal(("Không hoạt động", "00:00:00", false), (model.EntitlementStatusLabel, model.EntitlementRemainingLabel, model.CanStartPaidTranslation));
            await model.ShowUsageHistoryCommand.ExecuteAsync(null);
            Assert.Equal(("Chưa có phiên sử dụng nào.", 0), (model.UsageHistoryMessage, model.UsageHistory.Count));

            model.RequestLogoutCommand.Execute(null);
            await model.ConfirmLogoutCommand.ExecuteAsync(null);
            Assert.True(model.IsLoginVisible);
        });
}
