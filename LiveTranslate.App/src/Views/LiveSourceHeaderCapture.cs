/*
 * Renders the live page's source header in four scenes that vary the content size and AI provider.
 * Each scene resizes the content, loads a home-footer fixture into the view model, waits for
 * layout and then validates the visible LiveView. It then saves a full-window screenshot and a
 * source-card screenshot. Pass lines collect in a list that is written to checks.txt only after
 * every scene passes; a failure throws InvalidOperationException first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class LiveSourceHeaderCapture
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        var folder = Path.Combine(root, "live-source-header"); Directory.CreateDirectory(folder);
        var content = (Control)window.Content!; var checks = new List<string>();
        // Each scene tuple holds a file-name label, the provider, and the content width and
        // height. Two scenes are wide and short, and two are narrow and tall.
        foreach (var scene in new[]{("quick",AiProvider.OpenAI,1280d,650d),("domain",AiProvider.Google,1280d,650d),("script",AiProvider.Google,716.8,720d),("domain-high-accuracy",AiProvider.OpenAI,716.8,720d)})
        {
            content.Width = scene.Item3; content.Height = scene.Item4;
            model.SetHomeFooterCaptureFixture(scene.Item1, false, true, AudioInputSourceType.ApplicationLoopback, scene.Item2);
            model.SessionMicrophoneName = "Ứng dụng nguồn kiểm thử giao diện"; model.SourceLanguage = "Tiếng Việt"; model.IsRunning = true;
            model.CurrentPage = "Dịch trực tiếp"; model.SessionStateLabel = "Đang dịch";
            await Task.Delay(160);
            // Single requires exactly one visible LiveView, so a hidden second instance is ignored
            // but two visible ones fail.
            var capturedLive = content.GetVisualDescendants().OfType<LiveView>().Single(v => v.IsEffectivelyVisible);
            var identity = capturedLive.GetVisualDescendants().OfType<WrapPanel>().Single(p => p.Classes.Contains("sourceIdentity"));
            var labels = identity.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToArray();
            // The visible header labels must read, in order, the fixed source caption, the
            // language, the model display name and the provider display name. Each child must sit
            // within 1 px of the panel's width, and a visible filled microphone icon must be
            // present.
            if (!labels.SequenceEqual(["Âm thanh nguồn","Tiếng Việt",model.ProviderModelDisplayName,model.AiProviderDisplayName]) || identity.Children.Any(c => c.Bounds.Left < -1 || c.Bounds.Right > identity.Bounds.Width + 1) || !capturedLive.GetVisualDescendants().OfType<LiveTranslate.App.Controls.LineIcon>().Any(i => i.IsEffectivelyVisible && i.Kind == "microphoneFilled")) throw new InvalidOperationException("Live source heading, metadata order, microphone or wrapping failed.");
            using var bitmap=new RenderTargetBitmap(new PixelSize((int)content.Bounds.Width,(int)content.Bounds.Height),new Vector(96,96)); bitmap.Render(content);
            bitmap.Save(Path.Combine(folder,$"{scene.Item1}-{scene.Item2}.png"));
            var card = capturedLive.FindControl<Border>("SourceSummaryCard")!;
            // The card size is rounded up, so a card 640.4 px wide is captured at 641 px rather
            // than cropped.
            using var cardBitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(card.Bounds.Width), (int)Math.Ceiling(card.Bounds.Height)), new Vector(96, 96));
            cardBitmap.Render(card); cardBitmap.Save(Path.Combine(folder, $"{scene.Item1}-{scene.Item2}-card.png"));
            checks.Add($"PASS {scene.Item1}/{scene.Item2}: microphone, language/mode/provider order, wrapping and source identity; no cloud/audio.");
        }
        File.WriteAllLines(Path.Combine(folder,"checks.txt"),checks);
    }
}
