/*
 * Lets the user drag output route rows to reorder them inside OutputTableScroll, and adapts the
 * statistics panel to the view's width. Pressing the left button on a row records the route and
 * captures the pointer. Moving more than 5 pixels starts the drag, which marks the row under the
 * pointer with a dropBefore or dropAfter class. Near the top or bottom edge, a timer scrolls the
 * table. Releasing over a row calls MoveRouteRelative. EndDrag resets the shared drag fields and
 * runs on Escape, capture loss, detach, a data context change or a page change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using System.Linq;

namespace LiveTranslate.App.Views;

public partial class OutputsView : UserControl
{
    /// <summary>
    /// Defaults to 4; UpdateResponsiveLayout sets it to 2 or 4.
    /// </summary>
    public static readonly StyledProperty<int> StatisticColumnsProperty =
        AvaloniaProperty.Register<OutputsView, int>(nameof(StatisticColumns), 4);

    public int StatisticColumns
    {
        get => GetValue(StatisticColumnsProperty);
        set => SetValue(StatisticColumnsProperty, value);
    }

    /// <summary>
    /// Ticks every 50 ms while the pointer stays near an edge, so holding still keeps scrolling.
    /// </summary>
    private readonly DispatcherTimer dragScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private MainViewModel? model;
    private OutputRouteViewModel? draggedRoute;
    private IPointer? dragPointer;
    private Point dragOrigin;
    private bool dragStarted;
    private Border? dropRow;
    private bool dropAfter;
    private Point dragPosition;

    public OutputsView()
    {
        InitializeComponent();
        dragScrollTimer.Tick += ScrollDrag;
        DetachedFromVisualTree += (_, _) => EndDrag();
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        // Unhooks the previous model first, so an old view model no longer triggers EndDrag or
        // layout updates here.
        DataContextChanged += (_, _) =>
        {
            EndDrag();
            if (model is not null)
                model.PropertyChanged -= ModelChanged;
            model = DataContext as MainViewModel;
            if (model is not null)
                model.PropertyChanged += ModelChanged;
            UpdateResponsiveLayout();
        };
    }

    /// <summary>
    /// A row qualifies only if it is a visible routeRow whose own bounds contain dragPosition after
    /// dragPosition is translated from scroll-viewer coordinates.
    /// </summary>
    private bool CanDrag(Border row)
    {
        if (!row.Classes.Contains("routeRow") || !row.IsEffectivelyVisible)
            return false;

        var point = OutputTableScroll.TranslatePoint(dragPosition, row);
        return point is { }
               && new Rect(row.Bounds.Size).Contains(point.Value);
    }

    private void ScrollDrag(object? sender, EventArgs args)
    {
        if (!dragStarted || dragPointer?.Captured is null)
        {
            dragScrollTimer.Stop();
            return;
        }

        // Within 17 px of either edge the table scrolls 11 px per tick. For example, Y = 10 gives
        // delta -1, so an offset of 5 becomes -6 and is clamped to 0.
        var delta = dragPosition.Y < 17 ? -1 : dragPosition.Y > OutputTableScroll.Bounds.Height - 17 ? 1 : 0;
        if (delta == 0)
        {
            dragScrollTimer.Stop();
            return;
        }

        OutputTableScroll.Offset = new Vector(
            OutputTableScroll.Offset.X,
            Math.Clamp(OutputTableScroll.Offset.Y + delta * 11,
                0, Math.Max(0, OutputTableScroll.Extent.Height - OutputTableScroll.Viewport.Height)));
        // Rows move under a stationary pointer while scrolling, so the drop target is recomputed.
        UpdateDropTarget();
    }

    private void UpdateDropTarget()
    {
        ClearDropRow();
        // Takes the first matching Border in visual-tree order.
        dropRow = this.GetVisualDescendants().OfType<Border>().FirstOrDefault(CanDrag);
        if (dropRow is null)
            return;

        // The null-forgiving operator relies on CanDrag having already translated this same point
        // for this row.
        dropAfter = OutputTableScroll.TranslatePoint(dragPosition, dropRow)!.Value.Y
            > dropRow.Bounds.Height / 2;
        dropRow.Classes.Add(dropAfter ? "dropAfter" : "dropBefore");
    }

    private void RowDragPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control source || source.DataContext is not OutputRouteViewModel route
            || !e.GetCurrentPoint(source).Properties.IsLeftButtonPressed)
            return;

        draggedRoute = route;
        dragOrigin = e.GetPosition(this);
        dragPointer = e.Pointer;
        dragStarted = false;
        // Focusing the row lets its key events bubble up to OnKeyDown, where Escape cancels the
        // drag.
        source.Focus();
        e.Pointer.Capture(source);
        e.Handled = true;
    }

    private void RowDragMoved(object? sender, PointerEventArgs e)
    {
        if (draggedRoute is null)
            return;

        var delta = e.GetPosition(this) - dragOrigin;
        // Compares squared distance with 25, a 5 px threshold. A move of (3, 3) gives 18, which is
        // still treated as a press.
        if (!dragStarted && delta.X * delta.X + delta.Y * delta.Y < 25)
            return;

        dragStarted = true;
        ClearDropRow();

        var position = e.GetPosition(OutputTableScroll);
        // Outside the scroll viewer the highlight stays cleared, so a release there moves nothing.
        if (!new Rect(OutputTableScroll.Bounds.Size).Contains(position))
        {
            dragScrollTimer.Stop();
            return;
        }

        dragPosition = position;
        UpdateDropTarget();
        if (position.Y < 17 || position.Y > OutputTableScroll.Bounds.Height - 17)
            dragScrollTimer.Start();
        else
            dragScrollTimer.Stop();
        e.Handled = true;
    }

    private void RowDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        dragPosition = e.GetPosition(OutputTableScroll);
        if (dragStarted && new Rect(OutputTableScroll.Bounds.Size).Contains(dragPosition))
            UpdateDropTarget();

        // Copies the values before EndDrag clears draggedRoute, dropRow and the drag state.
        var route = draggedRoute;
        var target = dropRow?.DataContext as OutputRouteViewModel;
        var after = dropAfter;
        var releaseInside = dragStarted && route is not null && target is not null
                            && new Rect(OutputTableScroll.Bounds.Size).Contains(
                                e.GetPosition(OutputTableScroll));
        EndDrag();
        if (releaseInside)
            model?.MoveRouteRelative(route!, target!, after);
        e.Handled = true;
    }

    private void RowDragLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Ignores capture loss from other pointers.
        if (ReferenceEquals(e.Pointer, dragPointer))
            EndDrag();
    }

    private void ClearDropRow()
    {
        dropRow?.Classes.Remove("dropBefore");
        dropRow?.Classes.Remove("dropAfter");
        dropRow = null;
    }

    private void EndDrag()
    {
        dragScrollTimer.Stop();
        // dragPointer is nulled before capture is released, so the capture-lost event that follows
        // no longer matches in RowDragLost.
        var pointer = dragPointer;
        dragPointer = null;
        draggedRoute = null;
        dragStarted = false;
        ClearDropRow();
        pointer?.Capture(null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && draggedRoute is not null)
        {
            EndDrag();
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // The whole pattern is tested before the &&. A drag survives these property changes only
        // while the settings modal is open on its outputs page.
        if (args.PropertyName is nameof(MainViewModel.CurrentPage)
            or nameof(MainViewModel.SettingsModalPage)
            or nameof(MainViewModel.IsSettingsModalOpen)
            && !(model?.IsSettingsModalOpen == true && model.IsSettingsOutputs))
            EndDrag();
        if (args.PropertyName is nameof(MainViewModel.IsEditorOpen))
            UpdateResponsiveLayout();
    }

    private void UpdateResponsiveLayout()
    {
        // Below 770 px the statistics use two columns and are hidden while the editor is open.
        var isNarrow = Bounds.Width < 770;
        StatisticColumns = isNarrow ? 2 : 4;
        StatisticsPanel.IsVisible = !isNarrow || model?.IsEditorOpen != true;
    }
}
