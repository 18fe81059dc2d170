/*
 * Runs a scripted check of drag-to-reorder on output route rows by raising synthetic pointer and
 * key events on a row's grip, then asserting route order, pointer capture, drop highlighting and
 * autoscroll. RunAsync snapshots model and window state, maximizes the window and swaps in two
 * test routes. It then runs, in order, drop after, drop before, Escape, drop outside, capture
 * loss, tab change and edge autoscroll. Each passing check appends its label to the caller's list,
 * the first failing one throws, and the finally block restores the snapshot either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

internal static class OutputDragVerification
{
    public static async Task RunAsync(MainWindow window, MainViewModel model, List<string> checks)
    {
        // ToArray copies the routes so that Routes.Clear below does not lose the originals that
        // finally puts back.
        var originalRoutes = model.Routes.ToArray();
        var originalPage = model.CurrentPage;
        var originalModal = model.IsSettingsModalOpen;
        var originalModalPage = model.SettingsModalPage;
        var originalSearch = model.OutputSearch;
        var originalWindowState = window.WindowState;
        // A single mouse pointer serves every press, move and release, so Captured shows what the
        // grip did with it across all steps.
        using var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        var pressed = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        var released = new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased);
        try
        {
            // Maximizing and the delays give layout time to build the row visuals that Find
            // searches for in the visual tree.
            window.WindowState = WindowState.Maximized;
            await Task.Delay(200);
            model.SelectSettingsTabCommand.Execute("Quản lý đầu ra");
            model.OutputSearch = "";
            model.Routes.Clear();
            // The two routes get different volumes, so the check after the first drop can confirm
            // the moved route kept its own volume of 37.
            var first = new OutputRouteViewModel("Kiểm thử A", "EN", "Tiếng Anh", "Chưa chọn thiết bị", "Unconfigured", 37);
            var second = new OutputRouteViewModel("Kiểm thử B", "JA", "Tiếng Nhật", "Chưa chọn thiết bị", "Unconfigured", 63);
            model.Routes.Add(first);
            model.Routes.Add(second);
            await Task.Delay(200);

            var grip = Find(first);
            // A fraction of .85 aims low on the second row and expects a drop after it; .15 below
            // aims high and expects a drop before.
            var target = Point(Find(second), .85);
            Begin(grip);
            Check(ReferenceEquals(pointer.Captured, grip), "Drag grip captures synthetic pointer");
            Move(grip, target);
            Check(window.GetVisualDescendants().OfType<Border>().Any(row =>
                row.Classes.Contains("dropAfter") || row.Classes.Contains("dropBefore")), $"Drag highlights target at {target}");
            End(grip, target);
            Check(ReferenceEquals(model.Routes[1], first) && first.Volume == 37 && pointer.Captured is null,
                $"Synthetic drag moves route after target and releases capture; first={model.Routes[0].Alias}; capture={pointer.Captured is not null}; volume={first.Volume}");
            await Task.Delay(100);

            // The grip is looked up again after each reorder, since the row visuals can change
            // when the collection moves.
            grip = Find(first);
            target = Point(Find(second), .15);
            Begin(grip);
            Check(ReferenceEquals(pointer.Captured, grip), "Drag grip captures synthetic pointer");
            Move(grip, target);
            Check(window.GetVisualDescendants().OfType<Border>().Any(row =>
                row.Classes.Contains("dropAfter") || row.Classes.Contains("dropBefore")), $"Drag highlights target at {target}");
            End(grip, target);
            // After the first drop the order is [second, first], so dropping first before second
            // restores [first, second].
            Check(ReferenceEquals(model.Routes[0], first), "Synthetic drag moves route before target");
            await Task.Delay(100);

            grip = Find(first);
            var beforeCancelDragTarget = Point(Find(second), .85);
            Begin(grip);
            Move(grip, beforeCancelDragTarget);
            // Escape is raised on the grip before release, so the release at a valid target must
            // leave the order unchanged.
            grip.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            End(grip, beforeCancelDragTarget);
            Check(ReferenceEquals(model.Routes[0], first) && pointer.Captured is null, "Escape cancels pending output drag");

            Begin(grip);
            Move(grip, beforeCancelDragTarget);
            // (-10, -10) in window coordinates lies outside the table.
            End(grip, new Point(-10, -10));
            Check(ReferenceEquals(model.Routes[0], first), "Drop outside table leaves order unchanged");

            Begin(grip);
            Move(grip, beforeCancelDragTarget);
            // Clearing capture mid-drag stands for the grip losing the pointer.
            pointer.Capture(null);
            End(grip, beforeCancelDragTarget);
            Check(ReferenceEquals(model.Routes[0], first), "Capture loss cancels pending output drag");

            Begin(grip);
            Move(grip, beforeCancelDragTarget);
            // The tab is switched back afterwards so that later steps can find the grip again.
            model.SelectSettingsTabCommand.Execute("Thiết bị âm thanh");
            Check(pointer.Captured is null && ReferenceEquals(model.Routes[0], first), "Changing page cancels output drag");
            model.SelectSettingsTabCommand.Execute("Quản lý đầu ra");

            // Ten more routes make the table tall enough to scroll.
            for (var i = 0; i < 10; i++)
                model.Routes.Add(new OutputRouteViewModel($"Kiểm thử {i}", "EN", "Tiếng Anh", "Chưa chọn thiết bị", "Unconfigured", 80));
            await Task.Delay(200);
            var table = window.GetVisualDescendants().OfType<OutputsView>().Single().FindControl<ScrollViewer>("OutputTableScroll")!;
            // Resetting the offset to zero means the > 16 check measures only scrolling caused by
            // this drag.
            table.Offset = new Vector();
            grip = Find(first);
            Begin(grip);
            // The pointer rests at 99% of the table's height with no further moves, so any growth
            // in offset during the wait must come from repeated scrolling.
            Move(grip, Point(table, .99));
            await Task.Delay(250);
            Check(table.Offset.Y > 16, "Holding synthetic drag at table edge scrolls repeatedly");
            grip.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            // If the offset recorded after Escape is still the same 150 ms later, the autoscroll
            // has stopped.
            var scrolledOffset = table.Offset.Y;
            await Task.Delay(150);
            Check(table.Offset.Y == scrolledOffset && pointer.Captured is null,
                "Cancel stops drag autoscroll timer");
            table.Offset = new Vector();
        }
        finally
        {
            // Capture is released first in case a check threw during a drag.
            pointer.Capture(null);
            model.Routes.Clear();
            foreach (var route in originalRoutes) model.Routes.Add(route);
            model.OutputSearch = originalSearch;
            model.IsSettingsModalOpen = originalModal;
            model.SettingsModalPage = originalModalPage;
            model.CurrentPage = originalPage;
            window.WindowState = originalWindowState;
        }

        // A failure throws with the label so the caller sees which step failed; labels used twice,
        // such as the capture check, are added twice.
        void Check(bool ok, string label)
        {
            if (!ok) throw new InvalidOperationException("Drag verification: " + label);
            checks.Add(label);
        }

        // Single throws unless exactly one grip border is bound to the route, so each route's grip
        // must be present and unique.
        Control Find(OutputRouteViewModel route) => window.GetVisualDescendants().OfType<Border>().Single(b =>
            ReferenceEquals(b.DataContext, route) && AutomationProperties.GetName(b) == "Kéo sắp xếp đầu ra");

        // The point is the control's horizontal centre at the given fraction of its height, turned
        // into window coordinates.
        Point Point(Control control, double fraction = .5) =>
            control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height * fraction), window)!.Value;

        // Press, move and release use timestamps 1, 2 and 3, so they arrive in increasing order.
        void Begin(Control grip) => grip.RaiseEvent(new PointerPressedEventArgs(grip, pointer, window, Point(grip), 1, pressed, KeyModifiers.None, 1));

        void Move(Control grip, Point destination) => grip.RaiseEvent(
            new PointerEventArgs(InputElement.PointerMovedEvent, grip, pointer, window, destination, 2, pressed, KeyModifiers.None));

        void End(Control grip, Point destination) => grip.RaiseEvent(
            new PointerReleasedEventArgs(grip, pointer, window, destination, 3, released, KeyModifiers.None, MouseButton.Left));
    }
}
