using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class ScriptConfigurationView : UserControl
{
    private string _editorHostRect = "";

    /// <summary>
    /// Replaces the template's toolbar row and configures the editor row. It throws if row_23 is
    /// not a WrapPanel or row_24 is not a TextBox, so the template must keep those types.
    /// </summary>
    public ScriptConfigurationView()
    {
        GridHost row23 = FindRow("row_23");
        if (row23.Element is not WrapPanel toolbarWrap)
        {
            throw new InvalidOperationException("ScriptConfigurationView template element 'row_23' was not found or is not WrapPanel.");
        }

        Button openButton = CreateToolbarButton("ScriptOpenButton", ViewModelText.Get("VM_ui_text_53188760"), "secondary");
        openButton.Click += OpenButton_Click;

        Button saveButton = CreateToolbarButton("ScriptSaveButton", ViewModelText.Get("VM_ui_text_f84e09f4"), "accent");
        saveButton.Click += SaveButton_OverrideClick;

        Button resetButton = CreateToolbarButton("ScriptResetButton", ViewModelText.Get("VM_ui_text_68618d8c"), "secondary");
        resetButton.Click += ResetButton_Click;

        Button openFolderButton = CreateToolbarButton("ScriptOpenFolderButton", ViewModelText.Get("VM_ui_text_01c35bed"), "secondary");
        openFolderButton.Click += OpenFolderButton_Click;

        Button copyPathButton = CreateToolbarButton("ScriptCopyPathButton", ViewModelText.Get("VM_ui_text_20099bba"), "secondary");
        copyPathButton.Click += CopyPathButton_Click;

        // Clearing drops whatever the template put in the row. The add order sets the on-screen
        // order, so save comes last even though it is created second.
        toolbarWrap.Children.Clear();
        toolbarWrap.Children.Add(openButton);
        toolbarWrap.Children.Add(resetButton);
        toolbarWrap.Children.Add(openFolderButton);
        toolbarWrap.Children.Add(copyPathButton);
        toolbarWrap.Children.Add(saveButton);

        TextBlock statusText = new()
        {
            FontSize = ThemeResource<double>("UiDescriptionFontSize"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        statusText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("ScriptConfigurationStatus"));
        statusText.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding("ScriptConfigurationStatus"));
        // The toolbar keeps its natural width in column 0 and the status text takes the rest. Long
        // status text is trimmed with an ellipsis, and the tooltip shows it in full.
        row23.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        // This keeps the toolbar from stretching into the status column.
        WrapPanel.SetFillRemainingSpace(toolbarWrap, false);
        Grid.SetColumn(toolbarWrap, 0);
        Grid.SetColumnSpan(toolbarWrap, 1);
        row23.Children.Add(statusText);
        Grid.SetColumn(statusText, 1);

        if (FindRow("row_24").Element is not TextBox editor)
        {
            throw new InvalidOperationException("ScriptConfigurationView template element 'row_24' was not found or is not TextBox.");
        }

        editor.FontFamily = new FontFamily("Consolas");
        // Tab stays free for focus navigation while Return inserts new lines.
        editor.AcceptsTab = false;
        editor.AcceptsReturn = true;
        editor.TextWrapping = TextWrapping.NoWrap;
        editor.Height = 640;
        editor.BorderThickness = new Thickness(0);
        editor.Background = Brushes.Transparent;
        editor.KeyDown += Editor_KeyDown;

        // Tunnel routing lets this view see drag and drop before the TextBox handles them,
        // anywhere inside the view.
        AddHandler(DragDrop.DragOverEvent, Editor_DragOver, RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, Editor_DropAsync, RoutingStrategies.Tunnel);
    }

    private void OpenButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ = OpenBookAsync();
        TopLevel? top = TopLevel.GetTopLevel(this);
        ScriptConfigurationViewModel? vm = DataContext as ScriptConfigurationViewModel;
        if (top == null || vm == null) return;
        _ = vm.OpenBookScriptAsync(top.StorageProvider);
    }

    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        // Handling the key stops the TextBox's built-in paste, so text is not inserted twice. This
        // check matches only plain Control, so other modifiers fall through to the later checks.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.V)
        {
            e.Handled = true;
            _ = VisualPasteAsync((TextBox)sender!);
        }
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C)
        {
            e.Handled = true;
            _ = DataContextTextBoxCopyAsync((TextBox)sender!);
        }
        else if (ShouldHandlePasteShortcut(e) && sender is TextBox editor)
        {
            e.Handled = true;
            _ = VisualPasteAsync(editor);
        }
        else if (ShouldHandleCopyShortcut(e) && sender is TextBox editor2)
        {
            e.Handled = true;
            _ = DataContextTextBoxCopyAsync(editor2);
        }
    }

    /// <summary>
    /// The editor text is pushed into the view model first, so the save uses what is on screen.
    /// </summary>
    private void SaveButton_OverrideClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ScriptConfigurationViewModel? vm = DataContext as ScriptConfigurationViewModel;
        if (vm != null)
        {
            vm.Content = GetEditorText();
        }
        _ = SaveButton_Click(null, null);
    }

    private void Editor_DragOver(object? sender, DragEventArgs e)
    {
        // The event is marked handled only when files are present. Otherwise it continues to the
        // editor.
        bool hasPaths = e.Data.GetFiles() != null;
        e.DragEffects = hasPaths ? DragDropEffects.Move : DragDropEffects.Move;
        e.Handled = hasPaths;
    }

    private void Editor_DropAsync(object? sender, DragEventArgs e)
    {
        IEnumerable<IStorageFile>? files = e.Data.GetFiles();
        IStorageFile? file = files == null ? null : FirstFile(files);

        if (file != null)
        {
            e.Handled = true;
            OpenDroppedFileAsync(file);
        }
        else if (e.Data.Contains(DataFormats.Text))
        {
            e.Handled = true;
            _ = DataContextTextBoxPasteAsync(null);
        }
    }

    /// <summary>
    /// The drop handler does not await this and returns before the file is read.
    /// </summary>
    private async void OpenDroppedFileAsync(IStorageFile file)
    {
        Stream stream = await file.OpenReadAsync();
        // The reader owns the stream and disposes it with itself.
        using (StreamReader reader = new(stream))
        {
            string content = await reader.ReadToEndAsync();
            ScriptConfigurationViewModel? vm = DataContext as ScriptConfigurationViewModel;
            if (vm != null)
            {
                vm.OnDroppedContent(FileTextExists(file) ? content : FromClipboard(content));
            }
        }
    }

    private void OpenFolderButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        string? dir = GetDirectory();
        if (string.IsNullOrEmpty(dir)) return;
        // Shell execution is needed to open a directory. Without it, the path would be started as
        // an executable.
        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
    }

    private void CopyPathButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        string path = GetScriptPath();
        if (string.IsNullOrEmpty(path)) return;
        _ = top.Clipboard?.SetTextAsync(path);
    }

    private void SetEditorHostRect(string rectText)
    {
        // A null input is stored as empty, so the field is never null.
        _editorHostRect = rectText ?? "";
        if (!string.IsNullOrWhiteSpace(rectText))
        {
            SetStatus("ok", $"Editor host: {rectText}");
        }
    }

    private void ResetEditorHostRect()
    {
        _editorHostRect = "";
    }

    private async Task DataContextTextBoxCopyAsync(TextBox editor)
    {
        // A backward selection gives start > end. For example, start 10 and end 4 copies
        // characters 4 to 9.
        int start = editor.SelectionStart;
        int end = editor.SelectionEnd;
        if (start == end) return;
        string text = editor.Text ?? "";
        string selected = text[Math.Min(start, end)..Math.Max(start, end)];
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        if (top.Clipboard != null) await top.Clipboard.SetTextAsync(selected);
    }

    private async Task VisualPasteAsync(TextBox editor)
    {
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top == null)
        {
            SetStatus("error", ClipboardMessage("clipboard unavailable"));
            return;
        }
        string? clipboard = top.Clipboard == null ? null : await top.Clipboard.GetTextAsync();
        ScriptConfigurationViewModel? vm = DataContext as ScriptConfigurationViewModel;
        if (vm == null)
        {
            SetStatus("error", ClipboardMessage("no data context"));
            return;
        }
        DataContextTextBoxPasteAsync(clipboard);
    }
}
