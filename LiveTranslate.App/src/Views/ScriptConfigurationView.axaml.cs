/*
 * Lays out the script configuration panel according to the control's width, scrolls the section
 * content back to its start when the view model's selected script section changes, and accepts a
 * single dropped .txt, .docx or .pdf file for import. Width changes drive the layout. Each
 * DataContext change moves the PropertyChanged subscription from the previous model to the new
 * one.
 */
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class ScriptConfigurationView : UserControl
{
    /// <summary>
    /// Model currently subscribed to, kept so its handler can be detached when the DataContext
    /// changes.
    /// </summary>
    private MainViewModel? observedModel;

    public ScriptConfigurationView()
    {
        InitializeComponent();
        SizeChanged += (_, args) => UpdateCompactLayout(args.NewSize.Width);
        DataContextChanged += (_, _) => ObserveModel();
    }

    [SuppressMessage(
        "Usage",
        "AVLN3001:Unnamed part",
        Justification = "These are local geometry helpers, not bindable Avalonia parts.")]
    private void UpdateCompactLayout(double width)
    {
        // Non-positive widths are ignored, leaving the previous arrangement in place.
        if (width <= 0) return;

        // Example: at width 850 the sidebar column is 190 and the outline and live cards stack in
        // rows 1 and 2 of one column; at 1000 the sidebar is 230 and those cards sit in columns 1
        // and 2 of one row.
        var narrow = width < 900;
        CompactScriptNavigation.IsVisible = false;
        ScriptSectionSidebar.IsVisible = true;
        ScriptBody.ColumnDefinitions = new ColumnDefinitions(narrow ? "190,*" : "230,*");
        ScriptBody.ColumnSpacing = 10;
        Grid.SetColumn(ScriptSectionContent, 1);

        ScriptKindChoices.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,*,*");
        ScriptKindChoices.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto,Auto" : "Auto");
        ScriptKindChoices.RowSpacing = narrow ? 8 : 0;
        Grid.SetColumn(ScriptOutlineKindCard, narrow ? 0 : 1);
        Grid.SetRow(ScriptOutlineKindCard, narrow ? 1 : 0);
        Grid.SetColumn(ScriptLiveKindCard, narrow ? 0 : 2);
        Grid.SetRow(ScriptLiveKindCard, narrow ? 2 : 0);
    }

    private void ObserveModel()
    {
        // Detaching first stops an earlier model from still resetting this view's scroll position.
        if (observedModel is not null)
            observedModel.PropertyChanged -= OnModelPropertyChanged;
        observedModel = DataContext as MainViewModel;
        if (observedModel is not null)
            observedModel.PropertyChanged += OnModelPropertyChanged;
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MainViewModel.SelectedScriptSection))
            ScriptSectionContent.Offset = default;
    }

    private static bool IsSupportedFile(IStorageFile file)
    {
        var extension = Path.GetExtension(file.Name).ToLowerInvariant();
        // The extension check ignores case, so "Notes.PDF" passes; the path must also be a local
        // file so that LocalPath can be read on drop.
        return (extension is ".txt" or ".docx" or ".pdf") && file.Path.IsFile;
    }

    private void ScriptDragOver(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles()?.ToArray();
        // Copy is offered only when no script work is running and exactly one supported file is
        // dragged; dragging two files shows None.
        e.DragEffects = DataContext is MainViewModel { IsScriptBusy: false } &&
                        files is [IStorageFile file] &&
                        IsSupportedFile(file)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private async void ScriptDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles()?.ToArray();
        // The file count and type checks are repeated against the dropped data.
        if (DataContext is not MainViewModel model ||
            files is not [IStorageFile file] ||
            !IsSupportedFile(file))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        // The effect is set before the first await.
        e.DragEffects = DragDropEffects.Copy;
        await model.ImportDroppedScriptFileAsync(file.Path.LocalPath);
    }
}
