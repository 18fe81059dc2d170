/*
 * Runs the main window through a scripted release-highlights scenario and saves a PNG of each
 * step. Each step builds a MainViewModel with stub devices, stub sign-in and a real
 * ReleaseHighlightsService that reads a fixture notes file and a fresh state file. The checks
 * cover opening after login, blocking of the background, initial focus, keeping the "do not show
 * again" choice across simulated restarts, and reappearing for a newer version. The first failed
 * check stops the run, the window's original DataContext is put back, and the exception is then
 * rethrown.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class ReleaseHighlightsCapture
{
    internal static async Task RunAsync(MainWindow window, MainViewModel original, string folder)
    {
        var checks = new List<string>();
        // Throws on the first false condition, so no later step runs and checks.txt, which is
        // written only at the end of the try block, is never created for a failed run.
        void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
            checks.Add("PASS " + message);
        }

        folder = Path.Combine(folder, "release-highlights");
        Directory.CreateDirectory(folder);
        var notesPath = Path.Combine(folder, "fixture-notes.json");
        // A new GUID-named state file per run means no stored dismissal exists at the start, and
        // earlier runs cannot change the outcome.
        var statePath = Path.Combine(folder, Guid.NewGuid().ToString("N") + "-state.json");
        // The notes file must be written before the first model is created, because every model's
        // service points at this path.
        WriteNotes("1.0.14", 20);

        // Only the devices, authentication and release-highlights dependencies are real objects;
        // the version and build passed in decide which release the service treats as current.
        MainViewModel Model(string version, long build) => new(new Devices(), null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, new Authentication(), null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, false, null!, new ReleaseHighlightsService(notesPath, statePath, "prod", version, build));
        void WriteNotes(string version, long build, bool longContent = false)
        {
            var items = new[]
            {
                new ReleaseHighlight("captions", "Phụ đề theo sát giọng đọc", "Hiển thị đầy đủ câu ngay khi bắt đầu phát bản dịch, giúp theo dõi bài thuyết trình dễ hơn."),
                new ReleaseHighlight("alignLeft", "Trình chiếu linh hoạt hơn", "Canh chữ trái, giữa hoặc phải. Bố cục nguồn ổn định và có nút đóng khi toàn màn hình."),
                new ReleaseHighlight("download", "Cập nhật đúng phiên bản", "Nhận bản DEV theo quyền tài khoản và chuyển sang bản PROD mới hơn khi có bản phát hành.")
            };
            // Replaces the three items with eight, each body repeating one sentence six times, so
            // the notes overflow the modal and need scrolling.
            if (longContent) items = [.. Enumerable.Range(0, 8).Select(index => new ReleaseHighlight("file", $"Nội dung kiểm thử dài {index + 1}", string.Join(" ", Enumerable.Repeat("Kiểm tra văn bản xuống dòng và cuộn đầy đủ trong cửa sổ nhỏ.", 6))))];
            // Overwrites the shared notes path, so any model created afterwards sees the new
            // version and build.
            File.WriteAllText(notesPath, JsonSerializer.Serialize(new ReleaseHighlightsDocument(1, "prod", version, build, "v1.0.13", new string('a', 40), new string('b', 40), items)));
        }
        var model = Model("1.0.14", 20);
        // Waits briefly for layout, checks that the footer and close controls lie fully inside the
        // window while the modal is open, then renders the whole content to a PNG named after the
        // step.
        async Task Capture(string name)
        {
            await Task.Delay(120);
            var root = (Control)window.Content!;
            if (model.IsReleaseHighlightsOpen)
            {
                var candidates = new Control[]
                {
                    window.FindControl<Button>("CloseReleaseHighlightsButton")!,
                    window.FindControl<Button>("ReleaseHighlightsUnderstood")!,
                    window.FindControl<CheckBox>("HideReleaseHighlightsCheckBox")!
                };
                foreach (var control in candidates)
                {
                    // TranslatePoint gives null when there is no shared visual ancestor; the
                    // property pattern then fails, so a detached control fails the check.
                    var point = control.TranslatePoint(new Point(), root);
                    Check(control.IsEffectivelyVisible && point is { X: >= 0, Y: >= 0 }
                        && point.Value.X + control.Bounds.Width <= root.Bounds.Width
                        && point.Value.Y + control.Bounds.Height <= root.Bounds.Height,
                        name + ": footer/close fully visible");
                }
            }
            // Bounds are truncated to whole pixels, so a width of 1280.6 gives a 1280-pixel bitmap
            // at 96 DPI.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)root.Bounds.Width, (int)root.Bounds.Height), new Avalonia.Vector(96, 96));
            bitmap.Render(root);
            bitmap.Save(Path.Combine(folder, name + ".png"), Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
        }
        // The failure is held rather than thrown right away, so the finally block can restore the
        // window before it is rethrown.
        Exception? failure = null;
        try
        {
            window.DataContext = model;
            await Task.Delay(160);
            // Before RestoreLoginAsync runs, the login screen must show and the highlights modal
            // must stay closed.
            Check(!model.IsReleaseHighlightsOpen && model.IsLoginVisible, "no modal before login");
            await Capture("01-login-no-highlights");
            // The stub authentication always hands back a session valid for one more hour, so the
            // restore always reaches the home view.
            await model.RestoreLoginAsync();
            await Task.Delay(250);
            Check(model.IsHome && !model.IsLoginVisible && model.IsReleaseHighlightsOpen, "automatically opens on presented home after restore");
            Check(!window.FindControl<Control>("MainContent")!.IsHitTestVisible, "background pointer blocked");
            Check(KeyboardNavigation.GetTabNavigation(window.FindControl<Control>("MainContent")!) == KeyboardNavigationMode.None, "background Tab blocked");
            var primary = window.FindControl<Button>("ReleaseHighlightsUnderstood")!;
            var hide = window.FindControl<CheckBox>("HideReleaseHighlightsCheckBox")!;
            Check(primary.Content?.ToString() == "Đã hiểu" && hide.IsChecked == false, "approved footer and unchecked default");
            Check(window.FocusManager?.GetFocusedElement() == primary, "initial focus in modal");
            await Capture("02-highlights-home");
            // Dismissing with the checkbox unchecked must close the modal without writing a choice
            // that hides it later.
            primary.Command!.Execute(null);
            await Task.Delay(150);
            Check(!model.IsReleaseHighlightsOpen, "unchecked close does not reopen in same run");
            // Simulate restarting without mutating the user's real state path.
            await model.ShutdownApplicationAsync();
            // A new model on the same state path stands in for an app restart; earlier models are
            // shut down first.
            model = Model("1.0.14", 20);
            window.DataContext = model;
            await model.RestoreLoginAsync();
            await Task.Delay(250);
            Check(model.IsReleaseHighlightsOpen, "unchecked close reappears after restart");
            // Set on the control, so the check below proves the two-way binding reaches the view
            // model.
            hide.IsChecked = true;
            await Task.Delay(100);
            Check(model.DoNotShowReleaseHighlightsAgain, "checkbox binding");
            await Capture("03-hide-current-version");
            window.FindControl<Button>("CloseReleaseHighlightsButton")!.Command!.Execute(null);
            await Task.Delay(150);
            // Closing with X while the box is checked must persist the choice, which is seen as
            // the state file now existing.
            Check(!model.IsReleaseHighlightsOpen && File.Exists(statePath), "X saves checked choice");
            await model.ShutdownApplicationAsync();
            model = Model("1.0.14", 20);
            window.DataContext = model;
            await model.RestoreLoginAsync();
            await Task.Delay(250);
            Check(!model.IsReleaseHighlightsOpen, "checked close remains hidden after restart");
            await Capture("04-same-version-hidden");
            await model.ShutdownApplicationAsync();

            // A newer version and build with long content must show the modal again, with the
            // checkbox unchecked despite the stored choice.
            WriteNotes("1.0.15", 30, true);
            model = Model("1.0.15", 30);
            window.DataContext = model;
            await model.RestoreLoginAsync();
            await Task.Delay(250);
            Check(model.IsReleaseHighlightsOpen && !model.DoNotShowReleaseHighlightsAgain, "newer version reappears unchecked");
            var scroll = window.FindControl<ScrollViewer>("ReleaseHighlightsScroll")!;
            Check(scroll.Extent.Height > scroll.Viewport.Height, "long content scrolls");
            await Capture("05-new-version-long-content");
            // Moves the offset to the full extent height so the second screenshot shows the end of
            // the list.
            scroll.Offset = new Avalonia.Vector(0, scroll.Extent.Height);
            await Capture("06-long-content-bottom");
            // Raised on the footer button so that Escape has to travel up from a focused control
            // inside the modal to close it.
            window.FindControl<Button>("ReleaseHighlightsUnderstood")!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            await Task.Delay(100);
            Check(!model.IsReleaseHighlightsOpen, "Escape key routed from focused modal control closes");

            // A capture owner or a bridge port here would show that this scenario started audio or
            // network resources.
            Check(!model.AudioInputsForTests.HasCaptureOwner && model.ChromeBridgePort is null, "no audio/network bridge resources");
            File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);
        }
        catch (Exception error)
        {
            failure = error;
        }
        finally
        {
            // Also shuts down the last model, which the try block leaves running, and does the
            // same for whichever model was active when a check failed.
            await model.ShutdownApplicationAsync();
            window.DataContext = original;
        }
        // ExceptionDispatchInfo rethrows with the original stack trace rather than one starting
        // here.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private sealed class Authentication : IAuthenticationService
    {
        /// <summary>
        /// Builds a new session on each read, so its expiry is always one hour after the time of
        /// the call.
        /// </summary>
        static AuthenticationSession Session => new("capture-user", "fixture", DateTimeOffset.UtcNow.AddHours(1), "user");
        public Task<AuthenticationSession> SignInAsync(string username, string password, bool remember, CancellationToken token = default) => Task.FromResult(Session);
        public Task<AuthenticationSession?> TryRestoreAsync(CancellationToken token = default) => Task.FromResult<AuthenticationSession?>(Session);
        public Task<AuthenticationSession?> GetValidSessionAsync(CancellationToken token = default) => Task.FromResult<AuthenticationSession?>(Session);
        public Task LogoutAsync(CancellationToken token = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Lists no endpoints, and the microphone and speaker tests throw, so any device test reached
    /// during the scenario fails the run.
    /// </summary>
    private sealed class Devices : IAudioDeviceService
    {
        public IReadOnlyList<AudioEndpoint> Enumerate() => [];
        public Task TestMicrophoneAsync(string id, Action<float> peak, CancellationToken token) => throw new InvalidOperationException();
        public Task TestSpeakerAsync(string id, CancellationToken token) => throw new InvalidOperationException();
    }
}
