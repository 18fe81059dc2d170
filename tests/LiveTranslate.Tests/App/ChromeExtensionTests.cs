using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using LiveTranslate.App;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Tests.ChromeBridge;

namespace LiveTranslate.Tests.App;

/// <summary>
/// The chooser's extension download against the stand-in's published ZIP, and two Chrome tab tests
/// in a row with the extension connected automatically (bootstrap pipe, then the bridge socket).
/// </summary>
[Collection("App service roots")]
public sealed class ChromeExtensionTests
{
    [Fact]
    public async Task DownloadButtonFetchesAndChecksThePublishedExtensionZip()
    {
        await StandInEnvironment.RunAsync("lt-extension-", TimeSpan.FromSeconds(30), async (settings, paths, token) =>
        {
            var model = StandInEnvironment.Open(settings, paths);
            await StandInEnvironment.SignInAsync(model, "alice");
            await model.DownloadChromeExtensionCommand.ExecuteAsync(null);
            Assert.StartsWith("Đã tải và kiểm tra ZIP phiên bản 1.0.28.", model.ChromeExtensionDownloadStatus);
            // Assert.Single fails if the download left no file or more than one file in the
            // ChromeExtension folder.
            var zip = Assert.Single(Directory.GetFiles(Path.Combine(paths.Root, "ChromeExtension")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(paths.Root, "..", "standin", "chrome-extension", Path.GetFileName(zip))),
                File.ReadAllBytes(zip));
            // A usable extension ZIP must have manifest.json at its top level.
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Contains(archive.Entries, entry => entry.FullName == "manifest.json");
        });
    }

    [Fact]
    public async Task TwoChromeTabTestsInARowBothShowALevel()
    {
        await StandInEnvironment.RunAsync("lt-chrome-test-", TimeSpan.FromSeconds(60), async (settings, paths, token) =>
        {
            var model = StandInEnvironment.Open(settings, paths);
            await StandInEnvironment.SignInAsync(model, "alice");
            await using var extension = await StandInEnvironment.ConnectExtensionAsync(model, token);
            // Every message reuses one browser instance id and one tab nonce, so the tab keeps the
            // same identity across the listing and both shares.
            var (browser, nonce) = (Guid.NewGuid(), Guid.NewGuid());
            // Sends a one-tab snapshot as BEGIN, PAGE and END messages that share a snapshotId.
            // The requestId is added only when the listing answers a request from the App.
            async Task PublishTabs(string? requestId)
            {
                var snapshotId = Guid.NewGuid();
                await extension.SendAsync(requestId is null
                    ? new { type = "TAB_LIST_BEGIN", snapshotId, browserInstanceId = browser, count = 1 }
                    : new { type = "TAB_LIST_BEGIN", snapshotId, browserInstanceId = browser, count = 1, requestId });
                await extension.SendAsync(new { type = "TAB_LIST_PAGE", snapshotId, page = 0,
                    tabs = new[] { new { tabId = 7, windowId = 1, tabNonce = nonce, title = "Lecture", audioState = "playing" } } });
                await extension.SendAsync(new { type = "TAB_LIST_END", snapshotId });
            }
            // Reads messages in order and drops every one whose type differs, so replies the test
            // does not care about cannot break the sequence.
            async Task<JsonElement> Next(string type)
            {
                while (true) if (await extension.ReceiveAsync() is var message && Type(message) == type) return message;
            }
            // Listed, then shared from the popup ("Chia sẻ âm thanh tab này").
            await PublishTabs(null);
            // The first share is user-initiated from the popup, before the chooser opens, so the
            // listed tab already has a live stream.
            var streamId = await ShareAsync(null);
            // With a requestId the START_STREAM answers the App's CAPTURE_TAB; without one it is
            // userInitiated. The cast to object is needed because the two anonymous types differ.
            async Task<Guid> ShareAsync(string? requestId)
            {
                var captureSessionId = Guid.NewGuid();
                await extension.SendAsync(requestId is null
                    ? new { type = "START_STREAM", userInitiated = true, browserInstanceId = browser, windowId = 1, tabId = 7,
                        tabNonce = nonce, title = "Lecture", captureSessionId }
                    : (object)new { type = "START_STREAM", requestId, browserInstanceId = browser, windowId = 1, tabId = 7,
                        tabNonce = nonce, title = "Lecture", captureSessionId });
                // The App assigns the streamId in STREAM_ALLOWED; audio packets and the stop check
                // must use it.
                var stream = (await Next("STREAM_ALLOWED")).GetProperty("streamId").GetGuid();
                await extension.SendAsync(new
                {
                    type = "STREAM_CONFIG", streamId = stream, trackLive = true, audioContextState = "running",
                    format = new { encoding = 1, sampleRate = 48_000, channels = 1 },
                });
                // Audio is only sent after STREAM_READY confirms the App accepted the config.
                await Next("STREAM_READY");
                return stream;
            }

            await model.OpenAudioInputChooserCommand.ExecuteAsync(null);
            model.SelectedAudioInputGroup = model.AudioInputGroups.Single(group => group.Type == AudioInputSourceType.ChromeTab);
            // Waits for discovery of the Chrome group; otherwise AudioInputChoices may not yet
            // hold "Lecture".
            await model.AudioInputDiscoveryCompletion;
            model.DraftAudioInputChoice = Assert.Single(model.AudioInputChoices, choice => choice.Name == "Lecture");
            model.ConfirmAudioInputChoiceCommand.Execute(null);

            // 960 floats of 0.25 make 3,840 bytes, which is 20 ms of mono audio at 48 kHz,
            // matching the configured format.
            var pcm = MemoryMarshal.AsBytes(Enumerable.Repeat(0.25f, 960).ToArray().AsSpan()).ToArray();
            for (var run = 0; run < 2; run++)
            {
                // The test is not awaited here. In the second run the App waits on CAPTURE_TAB,
                // which this code must answer first.
                var test = model.StartMicTestCommand.ExecuteAsync(null);
                if (run == 1)
                {
                    // The second test asks Chrome to capture the tab again.
                    var capture = await Next("CAPTURE_TAB");
                    var requestId = capture.GetProperty("requestId").GetString()!;
                    // The new stream replaces the first one, so the packets and the STOP_STREAM
                    // check below use the recaptured id.
                    streamId = await ShareAsync(requestId);
                    await extension.SendAsync(new { type = "TAB_CAPTURE_RESULT", requestId, status = "READY" });
                }
                // Sequence numbers restart at 0 in each run. Packets keep going every 20 ms until
                // the view-model reports a level above zero.
                for (long sequence = 0; model.MicrophoneLevel <= 0; sequence++)
                {
                    // If the test ended early, the assertion fails at once and shows the App's
                    // error messages.
                    Assert.True(model.IsMicTestActive, string.Join(" | ", model.ErrorAlertMessages));
                    await extension.SendAudioAsync(streamId, 1, sequence, pcm, 960);
                    await Task.Delay(20, token);
                }
                model.StopMicTestCommand.Execute(null);
                // Stopping must close the stream currently in use. The STREAM_STOPPED reply lets
                // the awaited test finish.
                Assert.Equal(streamId, (await Next("STOP_STREAM")).GetProperty("streamId").GetGuid());
                await extension.SendAsync(new { type = "STREAM_STOPPED", streamId, tracksClosed = true, audioContextClosed = true, reason = "desktop_stop" });
                await test;
                Assert.False(model.IsErrorAlertOpen, string.Join(" | ", model.ErrorAlertMessages));
            }
        });
    }

    /// <summary>
    /// GetProperty throws if a message has no "type" member.
    /// </summary>
    private static string? Type(JsonElement message) => message.GetProperty("type").GetString();
}
