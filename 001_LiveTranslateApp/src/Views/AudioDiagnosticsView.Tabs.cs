using System.ComponentModel;
using Avalonia.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class AudioDiagnosticsView
{
    private MainViewModel? tabModel;

    private RadioButton[] DiagnosticsTabButtons => [DiagnosticsTab0, DiagnosticsTab1, DiagnosticsTab2, DiagnosticsTab3];

    /// <summary>Index of the checked tab: 0 overview, 1 input, 2 output, 3 technical.</summary>
    internal int SelectedDiagnosticsTab => Array.FindIndex(DiagnosticsTabButtons, tab => tab.IsChecked == true);

    /// <summary>
    /// Shows one tab; the shared scroll offset is left as it is.
    /// </summary>
    internal void ShowTab(int index) => DiagnosticsTabButtons[index].IsChecked = true;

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
