/*
 * Code-behind for a domain configuration panel. It switches between a two-column layout with a
 * sidebar and a single-column compact layout, and it reacts to its MainViewModel. When the data
 * context changes, the view moves its PropertyChanged subscription to the new model and shows the
 * selected section. A section change scrolls to the matching tab. A save validation request
 * focuses the first field that has an error, checking name, then source language, then
 * description. Scrolling and focusing are posted to the UI dispatcher at background priority
 * instead of running inside the handler.
 */
namespace LiveTranslate.App.Views;

using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

public partial class DomainConfigurationView : UserControl
{
    /// <summary>
    /// The model currently subscribed to, kept so the handler can be detached from it before a new
    /// data context is observed.
    /// </summary>
    private MainViewModel? observedModel;

    public DomainConfigurationView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => ObserveModel();
        SizeChanged += (_, args) => UpdateCompactLayout(args.NewSize.Width);
    }

    private void UpdateCompactLayout(double width)
    {
        // A width of zero or less is ignored, leaving the current layout as it is rather than
        // switching to compact.
        if (width <= 0)
        {
            return;
        }

        // Example: at 899 the sidebar hides and the content fills the single star column 0. At 900
        // the sidebar gets a fixed 230 column and the content moves to column 1.
        var compact = width < 900;
        CompactDomainNavigation.IsVisible = compact;
        DomainTermTabs.Classes.Set("compactDomainTermTabs", compact);
        DomainSectionSidebar.IsVisible = !compact;

        DomainBody.ColumnDefinitions = compact
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("230,*");
        DomainBody.ColumnSpacing = compact ? 0 : 10;
        Grid.SetColumn(DomainSectionContent, compact ? 0 : 1);
        Grid.SetColumnSpan(CompactDomainNavigation, compact ? 1 : 2);
    }

    private void ObserveModel()
    {
        if (observedModel is not null)
        {
            observedModel.PropertyChanged -= OnModelPropertyChanged;
        }

        // A data context that is not a MainViewModel leaves this null, so nothing is subscribed
        // and ShowSelectedTab falls back to the general tab.
        observedModel = DataContext as MainViewModel;
        if (observedModel is not null)
        {
            observedModel.PropertyChanged += OnModelPropertyChanged;
        }

        ShowSelectedTab();
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MainViewModel.SelectedDomainSection))
        {
            ShowSelectedTab();
        }

        if (args.PropertyName == nameof(MainViewModel.DomainSaveValidationRequest))
        {
            // Deferred so that focusing runs after work already queued at higher priority rather
            // than inside the property notification.
            Dispatcher.UIThread.Post(FocusInvalidField, DispatcherPriority.Background);
        }
    }

    private void FocusInvalidField()
    {
        if (observedModel?.HasDomainNameError == true)
        {
            DomainProfileNameInput.BringIntoView();
            DomainProfileNameInput.Focus();
            return;
        }

        if (observedModel?.HasDomainSourceLanguageError == true)
        {
            DomainSourceLanguageInput.BringIntoView();
            // The language input is focused through its inner button named LanguagePickerButton.
            // If no such button is found, nothing gets focus, but the method still returns without
            // checking the description.
            DomainSourceLanguageInput.GetVisualDescendants()
                .OfType<Button>()
                .FirstOrDefault(button => button.Name == "LanguagePickerButton")?
                .Focus();
            return;
        }

        if (observedModel?.HasDomainDescriptionError == true)
        {
            DomainDescriptionInput.BringIntoView();
            DomainDescriptionInput.Focus();
        }
    }

    private void ShowSelectedTab()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The content is scrolled back to the top before the target tab is brought into view.
            DomainSectionContent.Offset = new Vector(0, 0);
            // Section 1, any unlisted number, and a null model all map to the general tab.
            var selected = observedModel?.SelectedDomainSection switch
            {
                2 => DomainCorrectionsTab,
                3 => DomainTermsTab,
                4 => DomainContextTab,
                5 => DomainValidationTab,
                _ => DomainGeneralTab
            };

            // A tab that is not effectively visible is left alone, so only the scroll reset
            // applies.
            if (selected?.IsEffectivelyVisible == true)
            {
                selected.BringIntoView();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Focus on opening: the button of the selected section in whichever navigation is shown,
    /// else its first section button.
    /// </summary>
    internal void FocusPrimaryControl()
    {
        // Only direct Button children of the visible navigation count. With none present, the
        // null-conditional call focuses nothing.
        var tabs = (CompactDomainNavigation.IsVisible ? CompactDomainNavigation.Children : DomainSectionSidebar.Children)
            .OfType<Button>().ToArray();
        (tabs.FirstOrDefault(tab => tab.Classes.Contains("active")) ?? tabs.FirstOrDefault())?.Focus();
    }
}
