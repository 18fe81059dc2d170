using System.Security.Cryptography;
using System.Text.Json;
using LiveTranslate.App;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.Tests.App;

/// <summary>
/// The update check and download, the release highlights, the stored API key and the refused
/// device test, each through the App's view-model against the in-process stand-in (bob, unpaid).
/// </summary>
[Collection("App service roots")]
public sealed class AppJobsTests
{
    [Fact]
    public Task ManualUpdateCheckFindsTheNewerBuildAndTheDownloadIsVerified() => RunAsync(async (model, host) =>
    {
        var installer = Path.Combine(Path.GetDirectoryName(host.Paths.Root)!, "standin", "updates", "dev", "LiveTranslate-Setup-9.9.9-dev-win-x64.exe");

        await model.CheckForUpdatesManuallyCommand.ExecuteAsync(null);
        // The error alert's title and messages become the failure text, so a failed check shows
        // why.
        Assert.True(model.IsUpdateModalOpen, model.ErrorAlertTitle + " " + string.Join(" ", model.ErrorAlertMessages));
        Assert.Equal("9.9.9-dev", model.SelectedUpdateCandidate?.Version);

        await model.DownloadAndInstallUpdateCommand.ExecuteAsync(null);
        Assert.True(model.InstallUpdateOnExit, model.UpdateMessage);
        // The download lands under the App's updates folder, in a subfolder for the channel, and
        // keeps the published file name.
        Assert.Equal(Path.Combine(host.Paths.Updates, "dev", Path.GetFileName(installer)), model.UpdateInstallerPath);
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(model.UpdateInstallerPath!));
    }, standin =>
    {
        var folder = Directory.CreateDirectory(Path.Combine(standin, "updates", "dev")).FullName;
        // Random bytes, so the comparison above can only pass if this exact file was fetched.
        File.WriteAllBytes(Path.Combine(folder, "LiveTranslate-Setup-9.9.9-dev-win-x64.exe"), RandomNumberGenerator.GetBytes(300_000));
    });

    [Fact]
    public Task AProdBuildSignedOutFindsItsStableReleaseDespiteTheDevChannelsSignInError() => RunAsync(async (_, host) =>
    {
        // No id token, so the dev manifest fails with the sign-in error before any request.
        var client = new AppUpdateClient(new HttpClient(), host.Paths.Root, releaseChannel: "prod",
            currentVersion: new Version(99, 0, 0), currentBuildNumber: 0);

        // Version 99 is above every release, so LatestAsync still names prod 1.0.1 while
        // AvailableAsync has nothing newer to offer.
        var latest = await client.LatestAsync();
        Assert.Equal(("prod", "1.0.1"), (latest?.Channel, latest?.Version));
        Assert.Empty(await client.AvailableAsync());
    });

    [Fact]
    public Task ShippedReleaseHighlightsOpenOnceAndDoNotShowAgainKeepsThemClosed() => RunAsync(async (first, host) =>
    {
        first.NotifyHomePresented();
        Assert.True(first.IsReleaseHighlightsOpen);
        // The choice is set before closing, so closing stores it.
        first.DoNotShowReleaseHighlightsAgain = true;
        first.CloseReleaseHighlightsCommand.Execute(null);
        Assert.False(first.IsReleaseHighlightsOpen, first.ReleaseHighlightsError);

        // A second view-model over the same settings and paths shows that the choice outlives the
        // first one.
        var next = await host.SignedInAsync();
        next.NotifyHomePresented();
        Assert.False(next.IsReleaseHighlightsOpen);
    });

    [Fact]
    public Task SavingTheApiKeyStoresItAndClearingDeletesIt() => RunAsync(async (model, host) =>
    {
        // Reads the same file the App writes under its secrets folder.
        var store = new LiveTranslate.Stubs.Desktop.FileSecretStore(Path.Combine(host.Paths.Secrets, "api-key.txt"));
        model.ApiKeyInput = "sk-test-key";
        model.RememberApiKey = true;
        await model.SaveCredentialPreferenceCommand.ExecuteAsync(null);
        Assert.Equal(("sk-test-key", true), (await store.ReadAsync(), model.HasStoredApiKey));

        await model.DeleteStoredApiKeyCommand.ExecuteAsync(null);
        Assert.Equal((null, false), (await store.ReadAsync(), model.HasStoredApiKey));
    });

    [Fact]
    public Task DeviceTestIsRefusedForAnUnpaidAccount() => RunAsync(async (model, _) =>
    {
        await model.RequestAiTestCommand.ExecuteAsync(null);
        Assert.True(model.IsErrorAlertOpen);
        // Exactly one message is expected in the alert.
        Assert.Equal(("Không thể Test thiết bị", "Test thiết bị đang bị tắt cho tài khoản này."),
            (model.ErrorAlertTitle, Assert.Single(model.ErrorAlertMessages)));
        Assert.False(model.IsAiTestActive);
    });

    /// <summary>
    /// Keeps the settings and paths so a test can open another view-model over the same data.
    /// </summary>
    private sealed record Host(DesktopSettings Settings, LiveTranslateDataPaths Paths)
    {
        /// <summary>A view-model from the start's method, restored as the start does, bob signed in.</summary>
        public async Task<MainViewModel> SignedInAsync()
        {
            var model = StandInEnvironment.Open(Settings, Paths);
            await model.RestoreLoginAsync();
            await StandInEnvironment.SignInAsync(model, "bob");
            return model;
        }
    }

    private static Task RunAsync(Func<MainViewModel, Host, Task> body, Action<string>? prepareStandIn = null) =>
        StandInEnvironment.RunAsync("lt-jobs-", TimeSpan.FromSeconds(30), async (settings, paths, _) =>
        {
            var host = new Host(settings, paths);
            await body(await host.SignedInAsync(), host);
        }, (_, standin) => prepareStandIn?.Invoke(standin));
}
