using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LiveTranslate.App.Views;

public partial class RecordingArchivesView : UserControl
{
    public RecordingArchivesView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateResponsiveLayout();
    }

    // The column counts and widths can't be expressed in the styles alone
    // (the columns have to actually collapse) - the XAML holds each
    // surface's widest arrangement, and this rewrites the live
    // column/row/spacing maps: under 900px the review player, transcript
    // header and info summary all collapse from their desktop arrangement
    // to one stacked column.
    private void UpdateResponsiveLayout()
    {
        // Bounds can be zero before the first layout pass; skipping then keeps the XAML's desktop
        // arrangement instead of collapsing to compact on a zero width.
        if (Bounds.Width <= 0) return;
        var compact = Bounds.Width < 900;

        // Player: at 900px or wider the summary sits in the 330px left column and the main player
        // on the right; below that the summary takes row 0 and the player drops to row 1.
        RecordingReviewPlayerGrid.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "330,*");
        RecordingReviewPlayerGrid.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto" : "Auto");
        RecordingReviewPlayerGrid.ColumnSpacing = compact ? 0 : 14;
        RecordingReviewPlayerGrid.RowSpacing = compact ? 14 : 0;
        Grid.SetColumn(RecordingReviewPlayerMain, compact ? 0 : 1);
        Grid.SetRow(RecordingReviewPlayerMain, compact ? 1 : 0);

        RecordingReviewTranscriptHeader.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,300");
        RecordingReviewTranscriptHeader.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto" : "Auto");
        RecordingReviewTranscriptHeader.RowSpacing = compact ? 8 : 0;
        // The search box moves under the header row when compact, so its fixed 300px column is
        // dropped.
        Grid.SetColumn(RecordingReviewTranscriptSearch, compact ? 0 : 1);
        Grid.SetRow(RecordingReviewTranscriptSearch, compact ? 1 : 0);

        RecordingReviewInfoSummary.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,*,*");
        RecordingReviewInfoSummary.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto,Auto" : "Auto");
        RecordingReviewInfoSummary.ColumnSpacing = compact ? 0 : 10;
        RecordingReviewInfoSummary.RowSpacing = compact ? 10 : 0;
        // Start stays at column 0, row 0 in both layouts; only duration and languages move, to
        // rows 1 and 2.
        Grid.SetColumn(RecordingReviewInfoStart, compact ? 0 : 0);
        Grid.SetRow(RecordingReviewInfoStart, compact ? 0 : 0);
        Grid.SetColumn(RecordingReviewInfoDuration, compact ? 0 : 1);
        Grid.SetRow(RecordingReviewInfoDuration, compact ? 1 : 0);
        Grid.SetColumn(RecordingReviewInfoLanguages, compact ? 0 : 2);
        Grid.SetRow(RecordingReviewInfoLanguages, compact ? 2 : 0);
    }
}
