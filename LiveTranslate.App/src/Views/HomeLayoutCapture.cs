/*
 * Swaps the view model's routes, microphone, page and status for fixed fixture values, then checks
 * the home view's layout. It verifies that the entitlement panels sit left to right without
 * overlap and that large windows show no vertical scroll overflow, and it dumps the first slider's
 * template styling. After rendering a PNG, it tests two-way volume binding between that slider's
 * Track and the first route. State is saved before anything changes and restored in finally, so
 * the window returns to its prior content even when a check throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class HomeLayoutCapture
{
    public static async Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        // ToArray takes a snapshot, so the original routes can be re-added after Routes.Clear
        // below.
        var restoredRoutes = model.Routes.ToArray();
        var restoredPage = model.CurrentPage;
        var restoredSettingsWasOpen = model.IsSettingsModalOpen;
        var restoredSettingsPage = model.SettingsModalPage;
        var restoredStatusMessage = model.StatusMessage;
        var restoredMicrophone = model.SelectedMicrophone;
        // The same endpoint instance is added to Microphones and later removed by reference in
        // finally.
        var fixtureMicrophone = new AudioEndpoint("layout-only-microphone", "Microphone USB", true, true);
        try
        {
            // Deterministic, non-product-claim fixture data for user visual
            // review only. Device names and statuses are placeholders; no
            // audio/process API or translation service is exercised.
            model.CurrentPage = "Cấu hình phiên";
            model.StatusMessage = "KIỂM THỬ BỐ CỤC — thiết bị minh họa; không thu âm, phát loa hoặc gọi AI.";
            model.Microphones.Add(fixtureMicrophone);
            model.SelectedMicrophone = fixtureMicrophone;
            model.Routes.Clear();
            // Routes was just cleared, so Count + 1 numbers the four outputs 1 to 4, with volumes
            // 80, 75, 70 and 85.
            foreach (var fixture in new[]
            {
                ("EN", "Tiếng Anh", "Loa USB Logitech", 80),
                ("JA", "Tiếng Nhật", "Loa USB JBL", 75),
                ("KO", "Tiếng Hàn", "Tai nghe USB Sony", 70),
                ("ZH", "Tiếng Trung", "USB DAC", 85),
            }) model.Routes.Add(new($"Đầu ra {model.Routes.Count + 1}", fixture.Item1, fixture.Item2, fixture.Item3, "Unconfigured", fixture.Item4));
            // The delay lets bindings and layout produce real bounds before they are measured.
            await Task.Delay(300);

            var target = (Control)window.Content!;
            var home = window.GetVisualDescendants().OfType<HomeView>().Single();
            var details = home.FindControl<Grid>("HomeEntitlementDetails")!;
            var remaining = home.FindControl<StackPanel>("HomeEntitlementRemaining")!;
            var progress = home.FindControl<Grid>("HomeEntitlementProgress")!;
            // A zero width means a panel was never laid out. The 0.5 slack absorbs rounding:
            // details ending at 200.3 with remaining starting at 200 still passes.
            if (details.Bounds.Width <= 0 || remaining.Bounds.Width <= 0 || progress.Bounds.Width <= 0
                || details.Bounds.Right > remaining.Bounds.Left + 0.5
                || remaining.Bounds.Right > progress.Bounds.Left + 0.5)
                throw new InvalidOperationException($"Home entitlement layout overlaps: details={details.Bounds}, remaining={remaining.Bounds}, progress={progress.Bounds}");

            // This Select is lazy; WriteAllLines enumerates it and writes one line per templated
            // control.
            var sliderAppearance = home.GetVisualDescendants()
                .OfType<Slider>()
                .First()
                .GetVisualDescendants()
                .OfType<TemplatedControl>()
                .Select(c => $"{c.GetType().Name} {c.Name} background={c.Background} border={c.BorderThickness}");
            File.WriteAllLines(Path.Combine(folder, "slider-appearance.txt"), sliderAppearance);

            var viewport = home.GetVisualDescendants().OfType<ScrollViewer>().First();
            // Overflow is enforced only when the content is at least 1396×1048, with 1 unit of
            // tolerance.
            if (target.Bounds.Width >= 1396 && target.Bounds.Height >= 1048 && viewport.Extent.Height > viewport.Viewport.Height + 1)
                throw new InvalidOperationException($"Home reference layout overflows: {viewport.Extent.Height} > {viewport.Viewport.Height}");

            using var bitmap = new RenderTargetBitmap(new PixelSize((int)target.Bounds.Width, (int)target.Bounds.Height), new Vector(96, 96));
            bitmap.Render(target);
            bitmap.Save(Path.Combine(folder, "13_home_four_routes_fixture.png"), PngBitmapEncoderOptions.Default);

            // The checks below expect the first slider in the home view to be bound to Routes[0].
            var bar = home.GetVisualDescendants().OfType<Slider>().First();
            var track = bar.GetVisualDescendants().OfType<Track>().Single();
            var knob = bar.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "Knob");
            if (knob.BorderThickness != new Thickness(1) || knob.CornerRadius != new CornerRadius(7))
                throw new InvalidOperationException("Volume thumb appearance was not applied.");
            // SetCurrentValue changes the value without replacing the binding. So 37 should reach
            // Routes[0], while Routes[1] keeps its fixture 75.
            track.SetCurrentValue(Track.ValueProperty, 37);
            if (model.Routes[0].Volume != 37 || model.Routes[1].Volume != 75)
                throw new InvalidOperationException("Volume track did not update only its bound route.");
            // This is the reverse direction: a model change must reach both the Slider and its
            // inner Track.
            model.Routes[0].Volume = 80;
            if (bar.Value != 80 || track.Value != 80)
                throw new InvalidOperationException("Route volume did not update the slider track.");
            File.WriteAllText(Path.Combine(folder, "slider-binding-checks.txt"), "PASS: bordered round thumb; Track -> route and route -> Track binding; sibling route unchanged. Programmatic checks, not physical pointer input.");
        }
        finally
        {
            // Both cancel commands run before the saved page, modal and status fields are written
            // back, so those saved values are the last ones set.
            model.CancelEditorCommand.Execute(null);
            model.SelectedMicrophone = restoredMicrophone;
            model.Microphones.Remove(fixtureMicrophone);
            model.Routes.Clear();
            // The original route objects are re-added in their saved order.
            foreach (var route in restoredRoutes) model.Routes.Add(route);
            model.CancelLanguageSettingsCommand.Execute(null);
            model.IsSettingsModalOpen = restoredSettingsWasOpen;
            model.SettingsModalPage = restoredSettingsPage;
            model.CurrentPage = restoredPage;
            model.StatusMessage = restoredStatusMessage;
        }
    }
}
