/*
 * Turns a language count and a chosen card arrangement into a grid plan of columns, rows and
 * per-card cells, then applies each cell to an Avalonia control through the Grid attached
 * properties. Describe runs first to get the plan. Place is then called once per card control with
 * the cell at the same position. PresentationConfiguration supplies the arrangement through
 * EffectiveArrangement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

public partial class OutputsView : UserControl
{
}

internal static class PresentationCardArrangement
{
    /// <summary>
    /// ColumnSpan defaults to 1, so only the wide cells in TwoAboveOne and OneAboveTwo pass 2 to
    /// span both columns.
    /// </summary>
    internal readonly record struct Cell(int Column, int Row, int ColumnSpan = 1);

    /// <summary>
    /// Cells are listed in card order, so the nth card goes into Cells[n].
    /// </summary>
    internal sealed record Plan(int Columns, int Rows, IReadOnlyList<Cell> Cells);

    internal static Plan Describe(int languageCount, PresentationArrangement arrangement)
    {
        // The count is held to 1–4 before it reaches Resolve or sizes any plan, so 0 becomes 1 and
        // 7 becomes 4.
        var count = Math.Clamp(languageCount, 1, 4);
        arrangement = PresentationArrangements.Resolve(count, arrangement);
        // The fixed shapes always list three cells (TwoAboveOne, OneAboveTwo) or four (Grid). The
        // default branch is a single row: a count of 3 gives Plan(3, 1) with cells (0,0), (1,0)
        // and (2,0).
        return arrangement switch
        {
            PresentationArrangement.Vertical => new Plan(
                1,
                count,
                Enumerable.Range(0, count).Select(i => new Cell(0, i)).ToArray()),

            PresentationArrangement.TwoAboveOne => new Plan(
                2,
                2,
                [
                    new Cell(0, 0),
                    new Cell(1, 0),
                    new Cell(0, 1, 2)
                ]),

            PresentationArrangement.OneAboveTwo => new Plan(
                2,
                2,
                [
                    new Cell(0, 0, 2),
                    new Cell(0, 1),
                    new Cell(1, 1)
                ]),

            PresentationArrangement.Grid => new Plan(
                2,
                2,
                [
                    new Cell(0, 0),
                    new Cell(1, 0),
                    new Cell(0, 1),
                    new Cell(1, 1)
                ]),

            _ => new Plan(
                count,
                1,
                Enumerable.Range(0, count).Select(i => new Cell(i, 0)).ToArray())
        };
    }

    /// <summary>
    /// ColumnSpan is set even for ordinary cells, so a control that spanned two columns earlier
    /// goes back to a span of 1.
    /// </summary>
    internal static void Place(Control control, Cell cell)
    {
        Grid.SetColumn(control, cell.Column);
        Grid.SetRow(control, cell.Row);
        Grid.SetColumnSpan(control, cell.ColumnSpan);
    }

    /// <summary>
    /// Any value not matched falls back to the label for the single-row default, just as Describe
    /// does.
    /// </summary>
    internal static string Label(PresentationArrangement arrangement) =>
        arrangement switch
        {
            PresentationArrangement.Vertical => "Hàng dọc",
            PresentationArrangement.TwoAboveOne => "2 trên, 1 dưới",
            PresentationArrangement.OneAboveTwo => "1 trên, 2 dưới",
            PresentationArrangement.Grid => "2 trên, 2 dưới",
            _ => "Hàng ngang"
        };
}

/// <summary>
/// One live output's display configuration.
/// </summary>
/// <param name="BackgroundColor">Custom surface colour; only used together with <paramref name="TextColor"/>.</param>
/// <param name="TextColor">Custom foreground colour; pairs with <paramref name="BackgroundColor"/>.</param>
/// <param name="Arrangement">Explicit card arrangement. Null means "derive from <paramref name="VerticalLayout"/>".</param>
internal sealed record PresentationConfiguration(
    string Name,
    int ScreenIndex,
    int Layout,
    IReadOnlyList<string> LanguageCodes,
    bool ShowSource,
    int RecentSentenceCount,
    double FontScale,
    bool DarkTheme,
    string? BackgroundColor = null,
    string? TextColor = null,
    IReadOnlyList<Guid>? RouteIds = null,
    bool VerticalLayout = false,
    PresentationArrangement? Arrangement = null,
    bool ShowHistory = true,
    bool HistoryFirst = false,
    bool ShowFullSubtitles = false)
{
    /// <summary>True only when both colors are present.</summary>
    internal bool HasCustomTheme => BackgroundColor is not null && TextColor is not null;

    /// <summary>
    /// Layout is passed as the count. With Arrangement null and VerticalLayout true, Vertical is
    /// resolved. With both unset, null is passed.
    /// </summary>
    internal PresentationArrangement EffectiveArrangement =>
        PresentationArrangements.Resolve(
            Layout,
            Arrangement ?? (VerticalLayout ? PresentationArrangement.Vertical : null));
}

/// <summary>One translation in the history panel.</summary>
internal sealed record PresentationHistoryEntry(TimeSpan Timestamp, string Text);
