/*
 * Keeps full-screen presentation windows in step with the live transcript. The coordinator listens
 * to the view model's transcript, property and route events and raises a shared dirty flag. It
 * then pushes the latest snapshot to every open window, either at once on the UI thread or through
 * a single coalesced dispatcher post. A 100 ms timer also refreshes windows that ask for it, and
 * every twentieth tick it moves windows that sit on no screen. PresentationFullSubtitles builds
 * one language's running text and splits it into completed text and the current sentence, while
 * PresentationInputStatus picks a status message; Dispose detaches every subscription the
 * constructor takes.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;
internal sealed class PresentationCoordinator : IDisposable
{
    private readonly MainWindow main;
    private readonly MainViewModel model;
    private readonly List<PresentationWindow> windows = [];
    /// <summary>
    /// Written from any thread with Volatile.Write and read on the UI thread with Volatile.Read.
    /// </summary>
    private SessionTranscriptSnapshot latestSnapshot;
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private PresentationManagerView? manager;
    /// <summary>
    /// Set to 1 by any change that needs every window repainted; whichever of RefreshCaptions or
    /// UpdateTick exchanges it back to 0 does the forced refresh, so several changes collapse into
    /// one.
    /// </summary>
    private int dirty;
    /// <summary>
    /// Is 1 while a RefreshCaptions post is pending, so a burst of off-thread transcript changes
    /// queues at most one dispatcher callback.
    /// </summary>
    private int refreshQueued;
    private int nextNumber = 1; private int monitorTick; private bool disposed;
    /// <summary>
    /// Routes already in the collection are subscribed here because RoutesChanged only sees later
    /// additions and removals; the snapshot is seeded so a window opened before the first change
    /// still has content.
    /// </summary>
    internal PresentationCoordinator(MainWindow main, MainViewModel model)
    { this.main = main; this.model = model; latestSnapshot = model.PresentationTranscriptSnapshot; model.PresentationTranscriptChanged += TranscriptChanged; model.PropertyChanged += ModelChanged; model.Routes.CollectionChanged += RoutesChanged; foreach (var route in model.Routes) route.PropertyChanged += RouteChanged; updateTimer.Tick += UpdateTick; }
    internal MainWindow Main => main; internal MainViewModel Model => model; internal IReadOnlyList<PresentationWindow> Windows => windows; internal PresentationManagerView? ManagerView => manager; internal int NextNumber => nextNumber;
    /// <summary>
    /// The manager control is looked up by name once and reused, but Initialize and both refreshes
    /// run on every open; scrolling is posted at Background priority so it runs after the more
    /// urgent work already queued.
    /// </summary>
    internal void OpenManager()
    { if (disposed) return; manager ??= main.FindControl<PresentationManagerView>("PresentationManager")!; manager.Initialize(this); manager.RefreshLanguages(); manager.RefreshScreens(); model.IsPresentationManagerOpen = true; Dispatcher.UIThread.Post(manager.ScrollToTop, DispatcherPriority.Background); }
    internal void CloseManager() { manager?.CancelLanguageDrag(); manager?.FlushPreferences(); model.IsPresentationManagerOpen = false; }
    /// <summary>
    /// Binds the configuration to the current route ids, language codes and enabled flags, places
    /// the window before it goes full screen, and paints the latest snapshot at once instead of
    /// waiting for a timer tick.
    /// </summary>
    internal void Create(PresentationConfiguration configuration)
    {
        configuration = PresentationRouteBinding.Bind(
            configuration,
            [.. model.Routes.Select(route => (route.Id, route.LanguageCode, route.Enabled))]);
        var window = new PresentationWindow(configuration, WindowClosed, SaveWindowPreferences, model.PresentationPreferences); Place(window, configuration.ScreenIndex); windows.Add(window); window.OpenFullScreen(); window.Show(); window.Refresh(latestSnapshot, model); updateTimer.Start(); nextNumber++;
    }
    /// <summary>
    /// Merges one window's settings into the stored preferences. Theme picks Custom over Dark over
    /// Light, null colours keep the stored ones, and the arrangement map is copied with only this
    /// layout's entry replaced: stored {2: Vertical} plus a 3-language Horizontal window gives {2:
    /// Vertical, 3: Horizontal}. LanguageOrder is seeded from this window only when none is stored.
    /// </summary>
    private void SaveWindowPreferences(PresentationConfiguration configuration) { var current = model.PresentationPreferences; model.SavePresentationPreferences(current with { Name = configuration.Name, RecentSentenceCount = configuration.RecentSentenceCount, FontScale = configuration.FontScale, ShowSource = configuration.ShowSource, ShowHistory = configuration.ShowHistory, ShowFullSubtitles = configuration.ShowFullSubtitles, HistoryFirst = configuration.HistoryFirst, Theme = (int)(configuration.HasCustomTheme ? PresentationThemeMode.Custom : configuration.DarkTheme ? PresentationThemeMode.Dark : PresentationThemeMode.Light), BackgroundColor = configuration.BackgroundColor ?? current.BackgroundColor, TextColor = configuration.TextColor ?? current.TextColor, VerticalLayout = configuration.EffectiveArrangement == PresentationArrangement.Vertical, LanguageCount = configuration.Layout, Arrangements = new Dictionary<int, PresentationArrangement>(current.Arrangements ?? new Dictionary<int, PresentationArrangement>()) { [configuration.Layout] = configuration.EffectiveArrangement }, LanguageOrder = current.LanguageOrder ?? [.. configuration.LanguageCodes], SelectedLanguages = [.. configuration.LanguageCodes], ScreenIndex = configuration.ScreenIndex }); }
    /// <summary>
    /// An out-of-range index falls back to the primary screen, then the first: index 5 with two
    /// screens gives null from ElementAtOrDefault and so the primary. With no screens the window is
    /// not moved.
    /// </summary>
    private void Place(PresentationWindow window, int index)
    { var screens = main.Screens.All; if (screens.Count == 0) return; window.PlaceOnScreen(screens.ElementAtOrDefault(index) ?? main.Screens.Primary ?? screens[0]); }
    /// <summary>
    /// May run on any thread. The snapshot is stored before dirty is set, so a refresh that sees
    /// the flag reads this snapshot or a newer one.
    /// </summary>
    internal void TranscriptChanged(SessionTranscriptSnapshot snapshot)
    {
        Volatile.Write(ref latestSnapshot, snapshot);
        Interlocked.Exchange(ref dirty, 1);
        if (Dispatcher.UIThread.CheckAccess()) { RefreshCaptions(); return; }
        if (Interlocked.Exchange(ref refreshQueued, 1) == 0)
            Dispatcher.UIThread.Post(() => { Interlocked.Exchange(ref refreshQueued, 0); RefreshCaptions(); }, DispatcherPriority.Input);
    }
    private void RefreshCaptions()
    {
        // Returns when the timer has already consumed the flag, so the same snapshot is not
        // painted twice.
        if (disposed || Interlocked.Exchange(ref dirty, 0) == 0) return;
        var snapshot = Volatile.Read(ref latestSnapshot);
        // Iterates a copy because WindowClosed removes entries from the list.
        foreach (var window in windows.ToArray()) window.Refresh(snapshot, model);
    }
    private void ModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Microphone level only affects the input status line, so it returns without marking
        // captions dirty.
        if (args.PropertyName == nameof(MainViewModel.MicrophoneLevel))
        {
            foreach (var window in windows.ToArray()) window.RefreshInputStatus(model);
            return;
        }
        // Posted so the windows and manager close on the UI thread, outside this notification.
        if (args.PropertyName == nameof(MainViewModel.IsLoginVisible) && model.IsLoginVisible) { Dispatcher.UIThread.Post(CloseWindows); return; }
        // These only mark dirty; the next timer tick repaints, and nothing repaints while no
        // window is open and the timer is stopped.
        if (args.PropertyName is nameof(MainViewModel.IsRunning) or nameof(MainViewModel.IsPaused) or nameof(MainViewModel.SourceLanguage) or nameof(MainViewModel.SessionStateLabel))
            Interlocked.Exchange(ref dirty, 1);
    }
    private void RoutesChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        Interlocked.Exchange(ref dirty, 1);
        if (args.OldItems is not null) foreach (OutputRouteViewModel route in args.OldItems) route.PropertyChanged -= RouteChanged;
        if (args.NewItems is not null) foreach (OutputRouteViewModel route in args.NewItems) route.PropertyChanged += RouteChanged;
        // manager stays null until the manager has been opened once, in which case nothing is
        // refreshed.
        Dispatcher.UIThread.Post(() => manager?.RefreshLanguages());
    }
    private void RouteChanged(object? sender, PropertyChangedEventArgs args)
    { if (args.PropertyName is nameof(OutputRouteViewModel.Enabled) or nameof(OutputRouteViewModel.Language) or nameof(OutputRouteViewModel.LanguageCode)) { Interlocked.Exchange(ref dirty, 1); Dispatcher.UIThread.Post(() => manager?.RefreshLanguages()); } }
    /// <summary>
    /// Stops itself when no window remains. A forced tick repaints every window; otherwise only
    /// windows reporting NeedsCaptionRefresh for the same moment are repainted, all from one
    /// snapshot read.
    /// </summary>
    private void UpdateTick(object? sender, EventArgs args)
    {
        if (windows.Count == 0) { updateTimer.Stop(); return; }
        var forced = Interlocked.Exchange(ref dirty, 0) == 1;
        var now = DateTimeOffset.UtcNow;
        if (forced || windows.Any(window => window.NeedsCaptionRefresh(now)))
        {
            var snapshot = Volatile.Read(ref latestSnapshot);
            foreach (var window in windows.ToArray())
                if (forced || window.NeedsCaptionRefresh(now)) window.Refresh(snapshot, model);
        }
        // Every 20 ticks of 100 ms, about every two seconds.
        if (++monitorTick % 20 == 0) CheckScreens();
    }
    /// <summary>
    /// A window whose top-left position lies on no screen is moved to the primary screen. Full
    /// screen is left first so the move takes effect, then restored.
    /// </summary>
    private void CheckScreens()
    {
        var screens = main.Screens.All; if (screens.Count == 0) return;
        foreach (var window in windows)
        {
            if (screens.Any(screen => screen.Bounds.Contains(window.Position))) continue;
            var full = window.WindowState == WindowState.FullScreen; window.WindowState = WindowState.Normal;
            window.PlaceOnScreen(main.Screens.Primary ?? screens[0]); if (full) window.OpenFullScreen();
        }
    }
    /// <summary>
    /// Prefixes each batch: a second capture with two windows writes 02-main.png,
    /// 02-presentation-1.png and 02-presentation-2.png.
    /// </summary>
    private int captureNumber;
    /// <summary>
    /// --capture-ui only: saves a PNG of the main window and of every open presentation window,
    /// numbered in capture order, under the temp folder's LiveTranslateCapture.
    /// </summary>
    internal void CaptureAndExport()
    {
        var folder = Path.Combine(Path.GetTempPath(), "LiveTranslateCapture"); Directory.CreateDirectory(folder); captureNumber++;
        Save(main, Path.Combine(folder, $"{captureNumber:00}-main.png"));
        for (var index = 0; index < windows.Count; index++) Save(windows[index], Path.Combine(folder, $"{captureNumber:00}-presentation-{index + 1}.png"));
        static void Save(Window window, string path)
        {
            // A window that has not been laid out yet has nothing to render.
            if (window.Content is not Control content || content.Bounds.Width < 1 || content.Bounds.Height < 1) return;
            // Pixel size is the ceiling of the layout bounds at 96 DPI, so 800.4 × 600 becomes 801
            // × 600.
            using var bitmap = new RenderTargetBitmap(new Avalonia.PixelSize((int)Math.Ceiling(content.Bounds.Width), (int)Math.Ceiling(content.Bounds.Height)), new Avalonia.Vector(96, 96));
            bitmap.Render(content); bitmap.Save(path);
        }
    }
    /// <summary>
    /// Stopping the timer at zero windows is undone by Create, which starts it again.
    /// </summary>
    private void WindowClosed(PresentationWindow window) { windows.Remove(window); if (windows.Count == 0) updateTimer.Stop(); }
    /// <summary>
    /// Iterates a copy because WindowClosed removes entries from windows.
    /// </summary>
    private void CloseWindows() { foreach (var window in windows.ToArray()) window.Close(); CloseManager(); }
    public void Dispose()
    {
        // Runs once only; the timer is stopped before CloseWindows so no tick fires while windows
        // are closing.
        if (disposed) return; disposed = true; updateTimer.Stop(); updateTimer.Tick -= UpdateTick;
        model.PresentationTranscriptChanged -= TranscriptChanged; model.PropertyChanged -= ModelChanged;
        model.Routes.CollectionChanged -= RoutesChanged;
        foreach (var route in model.Routes) route.PropertyChanged -= RouteChanged;
        CloseWindows();
    }
}

internal sealed class PresentationFullSubtitles
{
    private readonly List<Entry> entries = [];
    /// <summary>
    /// Maps stream, generation and segment id to an index in entries, so a revision updates its
    /// entry in place and keeps the order of first appearance.
    /// </summary>
    private readonly Dictionary<(Guid Stream, long Generation, string SegmentId), int> latest = [];
    private Guid session;
    private string rendered = "";
    internal string Completed { get; private set; } = "";
    internal string Current { get; private set; } = "";
    internal string Update(SessionTranscriptSnapshot snapshot, string language, bool finalizedOnly)
    {
        // A new session, or no session, discards everything accumulated.
        if (session != snapshot.SessionId || snapshot.SessionId == Guid.Empty)
        {
            entries.Clear(); latest.Clear(); session = snapshot.SessionId; rendered = ""; Completed = Current = "";
        }
        if (session == Guid.Empty) return "";
        var changed = false;
        var translation = snapshot.Translations.FirstOrDefault(item => item.TargetLanguage.Equals(language, StringComparison.OrdinalIgnoreCase));
        if (translation is not null)
        {
            // Keeps only non-blank segments of the active generation that are not interrupted, and
            // only final ones when finalizedOnly is set.
            foreach (var incoming in translation.Segments.Where(item =>
                item.Generation == snapshot.ActiveGeneration
                && item.State != TranscriptSegmentState.Interrupted
                && (!finalizedOnly || item.State == TranscriptSegmentState.Final)
                && !string.IsNullOrWhiteSpace(item.Text)))
            {
                var key = (translation.StreamId, incoming.Generation, incoming.Id);
                if (latest.TryGetValue(key, out var index))
                {
                    var current = entries[index];
                    // An older revision than the stored one is ignored.
                    if (incoming.Revision < current.Revision) continue;
                    // The incoming text starts at TextStartOffset, so the stored prefix up to that
                    // point is kept. Stored offset 0 "Hello wor" plus incoming offset 6 "world."
                    // gives relative 6 and "Hello world.".
                    var relative = incoming.TextStartOffset - current.Offset;
                    if (relative >= 0 && relative <= current.Text.Length)
                    {
                        var text = current.Text[..checked((int)relative)] + incoming.Text;
                        changed |= current.Text != text;
                        entries[index] = current with { Text = text, Revision = incoming.Revision };
                        continue;
                    }
                    // An incoming start before the stored one replaces the whole entry. A start
                    // past the stored text's end falls through: a new entry is appended and the
                    // key points to it, while the old entry stays in place.
                    if (relative < 0) { entries[index] = new(incoming.TextStartOffset, incoming.Text, incoming.Revision); changed = true; continue; }
                }
                latest[key] = entries.Count; entries.Add(new(incoming.TextStartOffset, incoming.Text, incoming.Revision)); changed = true;
            }
        }
        // When nothing changed, the previous text and split are returned as they were.
        if (changed)
        {
            rendered = string.Join(" ", entries.Select(entry => entry.Text.Trim()));
            var currentText = entries[^1].Text.Trim();
            // The last entry ends the rendered text, so its start plus its last-sentence start
            // gives the split. With rendered "A. B. C" and last entry "B. C", the start is 3; if
            // LastSentenceStart returns 3, Completed is "A. B. " and Current is "C".
            var currentStart = rendered.Length - currentText.Length + PresentationCaptionFlow.LastSentenceStart(currentText);
            Completed = rendered[..currentStart];
            Current = rendered[currentStart..];
        }
        return rendered;
    }
    private sealed record Entry(long Offset, string Text, long Revision);
}

/// <summary>
/// Picks a status message from session state. Whether speech was heard stays latched per session
/// and generation.
/// </summary>
internal sealed class PresentationInputStatus
{
    private Guid session;
    private long generation = -1;
    private bool heardSpeech;
    internal string Update(SessionTranscriptSnapshot snapshot, double microphoneLevel)
    {
        if (session != snapshot.SessionId || generation != snapshot.ActiveGeneration)
        {
            session = snapshot.SessionId;
            generation = snapshot.ActiveGeneration;
            heardSpeech = false;
        }
        // State checks run before the speech check, so a paused or connecting session never
        // reports readiness.
        if (snapshot.SessionId == Guid.Empty) return "Chưa bắt đầu phiên dịch";
        if (snapshot.State is SessionState.Paused or SessionState.Pausing) return "Đã tạm dừng";
        if (snapshot.State is SessionState.Stopped or SessionState.Stopping) return "Phiên đã kết thúc";
        if (snapshot.State == SessionState.Faulted) return "Phiên bị gián đoạn";
        if (snapshot.State is SessionState.Validating or SessionState.Connecting or SessionState.Reconnecting) return "Đang kết nối…";
        // A finite level of 2 or more counts as speech; NaN and infinity are ignored.
        var hasPartialSpeech = double.IsFinite(microphoneLevel) && microphoneLevel >= 2;
        // Once true it stays true until the session or generation changes. A null Source makes the
        // count comparison false.
        heardSpeech |= hasPartialSpeech || snapshot.Source?.Segments.Count > 0;
        return heardSpeech ? "Đang chuẩn bị bản dịch…" : "Sẵn sàng nhận giọng nói…";
    }
}
