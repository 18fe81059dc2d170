using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LiveTranslate.App.Views;

sealed partial class PresentationManagerView
{
    /// <summary>
    /// Creates the form's controls; Build lays them out and wires them on first Initialize, and
    /// ResetForm loads the saved preferences into them. The debounced save writes 500 ms after
    /// the last change.
    /// </summary>
    public PresentationManagerView()
    {
        nameBox = new TextBox { PlaceholderText = "Tên cửa sổ trình chiếu" };
        screenBox = new ComboBox();
        sentenceBox = new ComboBox();
        sizeSlider = new Slider { Maximum = PresentationFontScale.Maximum, SmallChange = 0.05, LargeChange = 0.1 };
        sizeValue = new TextBlock { FontSize = 12, MinWidth = 42 };
        themeBox = new ComboBox();
        backgroundPicker = new ColorPicker();
        textPicker = new ColorPicker();
        customColors = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 9 };
        preferencesTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        preferencesTimer.Tick += (_, _) => FlushPreferences();
        sourceBox = new CheckBox { Content = "Hiện câu gốc" };
        historyBox = new CheckBox { Content = "Hiện lịch sử phụ đề" };
        fullSubtitlesBox = new CheckBox { Content = "Hiển thị đầy đủ phụ đề" };
        languageOptions = new WrapPanel { Orientation = Orientation.Horizontal };
        layoutChoices = new WrapPanel { Orientation = Orientation.Horizontal };
        previewCards = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        previewSource = new TextBlock { TextWrapping = TextWrapping.Wrap };
        previewMode = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        arrangementOptions = new StackPanel { Spacing = 5 };
    }

    /// <summary>
    /// --capture-ui only: builds the form ahead of the capture run and waits one layout pass, so
    /// the dialog's first capture is laid out.
    /// </summary>
    internal async Task PrepareForCaptureAsync()
    {
        if (Content is null) Build();
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
    }
}
