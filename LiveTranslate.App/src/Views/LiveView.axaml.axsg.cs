/*
 * Lays out the live session summary, placing the usage summary card either in a side column or
 * stacked below the other cards. The ShowUsagePanel property and the control's width decide the
 * shape. UpdateUsagePanel applies it on construction, on each resize and whenever ShowUsagePanel
 * changes. It uses the grid and cards found by InitializeComponent without null checks, so they
 * must be resolved first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LiveTranslate.App.Views;

public partial class LiveView : UserControl
{
	/// <summary>
	/// Defaults to true, so the usage card shows unless a style, binding or caller sets it false.
	/// </summary>
	public static readonly global::Avalonia.StyledProperty<bool> ShowUsagePanelProperty = global::Avalonia.AvaloniaProperty.Register<global::LiveTranslate.App.Views.LiveView, bool>("ShowUsagePanel",defaultValue:true);
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.ScrollViewer LiveContentScroll;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.Grid SessionSummaryGrid;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.Border SourceSummaryCard;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::LiveTranslate.App.Controls.LineIcon SourceMicrophoneHero;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.TextBlock LiveSourceLanguage;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.TextBlock LiveSourceMode;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.TextBlock LiveSourceProvider;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.StackPanel DeviceTestInputSummary;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.Border QuickAudioWarningBanner;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.Border UsageSummaryCard;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.Border ContextualSuggestionCard;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.Border ScriptLiveStatusCard;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.Border ScriptCurrentSegmentCard;
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	internal global::Avalonia.Controls.ItemsControl LiveOutputRoutes;

	public bool ShowUsagePanel
	{
		get => GetValue(ShowUsagePanelProperty);
		set => SetValue(ShowUsagePanelProperty, value);
	}

	public LiveView()
	{
		InitializeComponent(true);
		// Width decides stacking, so each resize re-runs the layout. Bounds.Width is 0 before the
		// first layout pass, which gives the side-by-side shape until a real size arrives.
		SizeChanged += (_, _) => UpdateUsagePanel();
		// Applies the initial shape, because the default value of ShowUsagePanel raises no
		// property change.
		UpdateUsagePanel();
	}

	protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// Skips changes raised before InitializeComponent has found the grid, such as a value
		// applied while the XAML is still loading.
		if (change.Property == ShowUsagePanelProperty && SessionSummaryGrid != null)
		{
			UpdateUsagePanel();
		}
	}

	private void UpdateUsagePanel()
	{
		UsageSummaryCard.IsVisible = ShowUsagePanel;
		// Stacks only when the panel is shown and the measured width is below 756. A width of 600
		// stacks, while 900 and the unmeasured 0 do not.
		bool stacked = ShowUsagePanel && Bounds.Width > 0 && Bounds.Width < 756;
		// Shown and not stacked gives a fixed 350-wide second column for the usage card. Otherwise
		// there is a single star column.
		SessionSummaryGrid.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions(ShowUsagePanel && !stacked ? "*,350" : "*");
		// Stacking adds the third row that the usage card moves into below.
		SessionSummaryGrid.RowDefinitions = new global::Avalonia.Controls.RowDefinitions(stacked ? "Auto,Auto,Auto" : "Auto,Auto");
		SessionSummaryGrid.ColumnSpacing = stacked ? 0 : 8.4;
		SessionSummaryGrid.RowSpacing = 0;
		// Once the card sits under the others, this top margin supplies the gap that column
		// spacing gave side by side.
		UsageSummaryCard.Margin = new global::Avalonia.Thickness(0, stacked ? 8.4 : 0, 0, 0);
		Grid.SetColumn(UsageSummaryCard, stacked ? 0 : 1);
		Grid.SetRow(UsageSummaryCard, stacked ? 2 : 0);
		// Side by side, the banner spans both columns while the source card keeps to the first,
		// leaving column 1 of row 0 for the usage card.
		Grid.SetColumnSpan(QuickAudioWarningBanner, ShowUsagePanel && !stacked ? 2 : 1);
		Grid.SetColumnSpan(SourceSummaryCard, ShowUsagePanel && !stacked ? 1 : 2);
	}

	/// <summary>
	/// Resolves each named control from the XAML name scope into its field. A missing scope or an
	/// unknown name leaves that field null.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
	[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			AvaloniaXamlLoader.Load(this);
		}
		var nameScope = this.FindNameScope();
		LiveContentScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("LiveContentScroll");
		SessionSummaryGrid = nameScope?.Find<global::Avalonia.Controls.Grid>("SessionSummaryGrid");
		SourceSummaryCard = nameScope?.Find<global::Avalonia.Controls.Border>("SourceSummaryCard");
		SourceMicrophoneHero = nameScope?.Find<global::LiveTranslate.App.Controls.LineIcon>("SourceMicrophoneHero");
		LiveSourceLanguage = nameScope?.Find<global::Avalonia.Controls.TextBlock>("LiveSourceLanguage");
		LiveSourceMode = nameScope?.Find<global::Avalonia.Controls.TextBlock>("LiveSourceMode");
		LiveSourceProvider = nameScope?.Find<global::Avalonia.Controls.TextBlock>("LiveSourceProvider");
		AudioHealthStatusButton = nameScope?.Find<global::Avalonia.Controls.Button>("AudioHealthStatusButton");
		DeviceTestInputSummary = nameScope?.Find<global::Avalonia.Controls.StackPanel>("DeviceTestInputSummary");
		DeviceTestInputRecheck = nameScope?.Find<global::Avalonia.Controls.Button>("DeviceTestInputRecheck");
		QuickAudioWarningBanner = nameScope?.Find<global::Avalonia.Controls.Border>("QuickAudioWarningBanner");
		UsageSummaryCard = nameScope?.Find<global::Avalonia.Controls.Border>("UsageSummaryCard");
		ContextualSuggestionCard = nameScope?.Find<global::Avalonia.Controls.Border>("ContextualSuggestionCard");
		ScriptLiveStatusCard = nameScope?.Find<global::Avalonia.Controls.Border>("ScriptLiveStatusCard");
		ScriptCurrentSegmentCard = nameScope?.Find<global::Avalonia.Controls.Border>("ScriptCurrentSegmentCard");
		LiveOutputRoutes = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("LiveOutputRoutes");
	}
}
