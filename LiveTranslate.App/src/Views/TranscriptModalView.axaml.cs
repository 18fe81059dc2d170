/*
 * Keeps the transcript scroll view pinned to its newest content until the user takes control of
 * it. Tunnel-routed wheel and press handlers watch for input inside TranscriptBodyScroll and clear
 * the shared followTail flag, which shows the jump-to-latest button. After every layout pass,
 * FollowLatest scrolls to the bottom only while that flag and the view model's auto-scroll setting
 * are both on.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class TranscriptModalView : UserControl
{
    /// <summary>
    /// True while each layout pass should snap to the bottom; set again by the button or by
    /// scrolling back down to the end.
    /// </summary>
    private bool followTail = true;

    public TranscriptModalView()
    {
        InitializeComponent();
        // Tunnel routing lets the view see these events before the inner scroll viewer and text
        // blocks handle them.
        AddHandler(PointerWheelChangedEvent, TimelineWheel, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, TimelinePointerPressed, RoutingStrategies.Tunnel);
        LayoutUpdated += (_, _) => FollowLatest();
    }

    private void ModalKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || DataContext is not MainViewModel vm) return;
        vm.CloseTranscriptCommand.Execute(null);
        args.Handled = true;
    }

    /// <summary>
    /// An upward wheel stops following at once; a downward wheel re-checks the offsets at
    /// Background priority, after the scroll has been applied.
    /// </summary>
    private void TimelineWheel(object? sender, PointerWheelEventArgs args)
    {
        if (args.Delta.Y > 0 && IsInsideTimeline(args.Source))
        {
            followTail = false;
            LatestTranscriptButton.IsVisible = true;
        }
        else if (args.Delta.Y < 0 && IsInsideTimeline(args.Source))
            Dispatcher.UIThread.Post(UpdateFollowFromOffsets, DispatcherPriority.Background);
    }

    private void TimelinePointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (!IsInsideTimeline(args.Source)) return;
        // Selecting text or dragging a scrollbar stops following, so the next layout snap does not
        // undo it.
        if (args.Source is SelectableTextBlock || args.Source is Visual v && v.GetVisualAncestors().OfType<ScrollBar>().Any())
        {
            followTail = false;
            LatestTranscriptButton.IsVisible = true;
        }
    }

    private bool IsInsideTimeline(object? source)
    {
        for (var visual = source as Visual; visual != null; visual = visual.GetVisualParent())
            if (ReferenceEquals(visual, TranscriptBodyScroll)) return true;
        return false;
    }

    private void UpdateFollowFromOffsets()
    {
        var scroll = TranscriptBodyScroll;
        // For example, with extent 1000 and viewport 400, any offset of 598 or more counts as the
        // bottom.
        followTail = scroll.Offset.Y >= scroll.Extent.Height - scroll.Viewport.Height - 2;
        LatestTranscriptButton.IsVisible = !followTail;
    }

    private void FollowLatest()
    {
        if (!followTail || DataContext is not MainViewModel { TranscriptAutoScroll: true }) return;
        var scroll = TranscriptBodyScroll;
        if (!scroll.IsEffectivelyVisible) return;
        var target = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        // The half-pixel threshold avoids rewriting an unchanged offset on every layout pass.
        if (Math.Abs(scroll.Offset.Y - target) > 0.5) scroll.Offset = new Vector(scroll.Offset.X, target);
    }

    private void LatestTranscriptClick(object? sender, RoutedEventArgs args)
    {
        followTail = true;
        LatestTranscriptButton.IsVisible = false;
        FollowLatest();
    }
}
