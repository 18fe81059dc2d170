using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class AudioDiagnosticsView
{
    private MainViewModel? tabModel;

    private Button[] DiagnosticsTabButtons => [DiagnosticsTab0, DiagnosticsTab1, DiagnosticsTab2, DiagnosticsTab3];

    private StackPanel[] DiagnosticsPages => [DiagnosticsPage0, DiagnosticsPage1, DiagnosticsPage2, DiagnosticsPage3];

    /// <summary>Index of the active tab: 0 overview, 1 input, 2 output, 3 technical.</summary>
    internal int SelectedDiagnosticsTab => Array.FindIndex(DiagnosticsTabButtons, tab => tab.Classes.Contains("active"));

    /// <summary>
    /// Shows one tab; the shared scroll offset is left as it is.
    /// </summary>
    internal void ShowTab(int index)
    {
        for (var i = 0; i < 4; i++)
        {
            DiagnosticsTabButtons[i].Classes.Set("active", i == index);
            DiagnosticsPages[i].IsVisible = i == index;
        }
    }

    /// <summary>A tab clicked by the user opens at the top of its page.</summary>
    private void TabClick(object? sender, RoutedEventArgs args)
    {
        ShowTab(int.Parse((string)((Button)sender!).Tag!));
        AudioDiagnosticsScroll.Offset = default;
    }

    private void HelpClick(object? sender, RoutedEventArgs args) =>
        ToolTip.SetIsOpen(DiagnosticsHelpButton, !ToolTip.GetIsOpen(DiagnosticsHelpButton));

    private void ToggleTechnicalClick(object? sender, RoutedEventArgs args) =>
        TechnicalColumns.IsVisible = !TechnicalColumns.IsVisible;

    private void EventFilterClick(object? sender, RoutedEventArgs args) =>
        tabModel?.SetAudioEventFilter((string)((Button)sender!).Tag!);

    private void ModalKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || tabModel is null) return;
        tabModel.CloseAudioDiagnosticsCommand.Execute(null);
        args.Handled = true;
    }

    /// <summary>
    /// Below 850 px the overview cards stack in one column, the second of each pair under the
    /// first.
    /// </summary>
    private void SurfaceSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        var narrow = args.NewSize.Width < 850;
        foreach (var cards in new[] { OverviewTop, OverviewBottom })
        {
            cards.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,*");
            Grid.SetColumn(cards.Children[1], narrow ? 0 : 1);
            Grid.SetRow(cards.Children[1], narrow ? 1 : 0);
        }
    }

    /// <summary>
    /// Each opening of the diagnostics starts on the overview tab.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (tabModel is not null) tabModel.PropertyChanged -= TabModelChanged;
        tabModel = DataContext as MainViewModel;
        if (tabModel is not null) tabModel.PropertyChanged += TabModelChanged;
    }

    private void TabModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MainViewModel.IsAudioDiagnosticsOpen) && tabModel?.IsAudioDiagnosticsOpen == true)
            ShowTab(0);
    }
}
