/*
 * Sets the MainViewModel's compact recording-list flag on each resize, true below a width of 850.
 */
using Avalonia.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views
{
    public partial class RecordingListContentView : UserControl
    {
        public RecordingListContentView()
        {
            InitializeComponent();

            SizeChanged += (_, _) =>
            {
                // Resizes are ignored while the data context isn't a MainViewModel.
                if (DataContext is MainViewModel vm)
                    vm.IsRecordingListCompact = Bounds.Width < 850;
            };
        }
    }
}
