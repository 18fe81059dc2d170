/*
 * Code-behind for a script-editor control. It routes button clicks, keyboard copy and paste, and
 * drag-and-drop to the MainViewModel taken from DataContext and to the clipboard and storage
 * provider of the control's TopLevel. Each handler looks up the TopLevel or view model when it
 * runs and returns early if either is absent. Async work is started with discards and not awaited,
 * so handlers return before it finishes. The only state kept is the editor host rectangle text.
 */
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
    /// <summary>
    /// Holds the last editor host rectangle text; empty after a reset or when set with null.
    /// </summary>
    private string _editorHostRect = "";

    private void OpenButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ = OpenBookAsync();
        TopLevel? top = TopLevel.GetTopLevel(this);
        MainViewModel? vm = DataContext as MainViewModel;
        // The view model call needs both the window's storage provider and a MainViewModel, so it
        // is skipped if either is missing; the call above still runs regardless.
        if (top == null || vm == null) return;
        _ = vm.OpenBookScriptAsync(top.StorageProvider);
    }

    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+V fails here and falls through to
        // ShouldHandlePasteShortcut; setting Handled keeps the TextBox's built-in handling from
        // also running.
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

    private void SaveButton_OverrideClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        MainViewModel? vm = DataContext as MainViewModel;
        if (vm != null)
        {
            // The editor text is pushed into the view model first so the save works on the current
            // edits.
            vm.Content = GetEditorText();
        }
        _ = SaveButton_Click(null, null);
    }

    private void Editor_DragOver(object? sender, DragEventArgs e)
    {
        bool hasPaths = e.Data.GetFiles() != null;
        e.DragEffects = hasPaths ? DragDropEffects.Move : DragDropEffects.Move;
        // The drop target only claims the drag when it carries files.
        e.Handled = hasPaths;
    }

    private void Editor_DropAsync(object? sender, DragEventArgs e)
    {
        IEnumerable<IStorageFile>? files = e.Data.GetFiles();
        // Only one file from the drop is used, the one FirstFile picks.
        IStorageFile? file = files == null ? null : FirstFile(files);

        if (file != null)
        {
            e.Handled = true;
            // When a drop carries both files and text, the file is used and the text ignored.
            OpenDroppedFileAsync(file);
        }
        else if (e.Data.Contains(DataFormats.Text))
        {
            e.Handled = true;
            _ = DataContextTextBoxPasteAsync(e.Data.GetText());
        }
    }

    private async void OpenDroppedFileAsync(IStorageFile file)
    {
        Stream stream = await file.OpenReadAsync();
        using (StreamReader reader = new(stream))
        {
            string content = await reader.ReadToEndAsync();
            MainViewModel? vm = DataContext as MainViewModel;
            if (vm != null)
            {
                // Content is passed through unchanged when FileTextExists accepts the file;
                // otherwise it goes through FromClipboard first.
                vm.OnDroppedContent(FileTextExists(file) ? content : FromClipboard(content));
            }
        }
    }

    private void OpenFolderButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        string? dir = GetDirectory();
        if (string.IsNullOrEmpty(dir)) return;
        // UseShellExecute lets the operating system open the directory with its default handler.
        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
    }

    private void CopyPathButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        string path = GetScriptPath();
        if (string.IsNullOrEmpty(path)) return;
        // If the TopLevel has no clipboard the null-conditional skips the write; the write itself
        // is not awaited.
        _ = top.Clipboard?.SetTextAsync(path);
    }

    private void SetEditorHostRect(string rectText)
    {
        _editorHostRect = rectText ?? "";
        // Whitespace-only text is still stored but produces no status message.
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
        int start = editor.SelectionStart;
        int end = editor.SelectionEnd;
        if (start == end) return;
        string text = editor.Text ?? "";
        // The selection can run backwards; Min and Max order the bounds, so start 9 and end 4 copy
        // characters 4 through 8.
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
        // A missing clipboard gives null text, which is still passed on to the paste.
        string? clipboard = top.Clipboard == null ? null : await top.Clipboard.GetTextAsync();
        MainViewModel? vm = DataContext as MainViewModel;
        if (vm == null)
        {
            SetStatus("error", ClipboardMessage("no data context"));
            return;
        }
        // The paste call is not awaited, so this method can finish before the paste does.
        DataContextTextBoxPasteAsync(clipboard);
    }
}
