/*
 * A preview panel control that exposes layout, visibility and title properties plus a full-screen
 * command for its markup to bind. Whenever its DataContext becomes a PreviewVM, it waits one
 * second. It then sets the margin of the image named RawImage to 1 and back to 0, which forces the
 * image to be laid out again.
 */
namespace SymeBex.FenreRia.Controls;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.FenreRia.ViewModels;

public partial class Preview : UserControl
{
	/// <summary>
	/// The three margin properties default to a zero Thickness, and both gradient heights default
	/// to 0.
	/// </summary>
	public static readonly DependencyProperty EnhancementButtonMarginProperty = DependencyProperty.Register(nameof(EnhancementButtonMargin), typeof(Thickness), typeof(Preview), new PropertyMetadata(new Thickness(0)));
	public static readonly DependencyProperty FooterGradientHeightProperty = DependencyProperty.Register(nameof(FooterGradientHeight), typeof(int), typeof(Preview), new PropertyMetadata(0));
	/// <summary>
	/// Typed as RelayCommand rather than ICommand, so only a RelayCommand instance can be bound to
	/// this property.
	/// </summary>
	public static readonly DependencyProperty FullScreenCommandProperty = DependencyProperty.Register(nameof(FullScreenCommand), typeof(RelayCommand), typeof(Preview), new PropertyMetadata());
	public static readonly DependencyProperty HeaderGradientHeightProperty = DependencyProperty.Register(nameof(HeaderGradientHeight), typeof(int), typeof(Preview), new PropertyMetadata(0));
	public static readonly DependencyProperty OverallButtonMarginProperty = DependencyProperty.Register(nameof(OverallButtonMargin), typeof(Thickness), typeof(Preview), new PropertyMetadata(new Thickness(0)));
	public static readonly DependencyProperty PopOutButtonMarginProperty = DependencyProperty.Register(nameof(PopOutButtonMargin), typeof(Thickness), typeof(Preview), new PropertyMetadata(new Thickness(0)));
	public static readonly DependencyProperty ShowEnhancementButtonsProperty = DependencyProperty.Register(nameof(ShowEnhancementButtons), typeof(bool), typeof(Preview), new PropertyMetadata(true));
	public static readonly DependencyProperty ShowFullscreenProperty = DependencyProperty.Register(nameof(ShowFullscreen), typeof(bool), typeof(Preview), new PropertyMetadata(true));
	/// <summary>
	/// ShowIsPreviewing is the only visibility flag here that defaults to false; enhancement
	/// buttons and fullscreen default to shown.
	/// </summary>
	public static readonly DependencyProperty ShowIsPreviewingProperty = DependencyProperty.Register(nameof(ShowIsPreviewing), typeof(bool), typeof(Preview), new PropertyMetadata(false));
	/// <summary>
	/// Defaults to an empty string, not null, so markup bound to Title always receives a string
	/// until a host sets null.
	/// </summary>
	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(Preview), new PropertyMetadata(string.Empty));

	public Preview()
	{
		// Workaround for the Image being positioned incorrectly the first time it is shown; the issue is fixed by changing a Margin of 0 to anything else then back again.
		this.DataContextChanged += Preview_DataContextChanged;

		// The handler is attached before InitializeComponent, so a DataContext assigned while the
		// markup loads also triggers the workaround.
		this.InitializeComponent();
	}

	public Thickness EnhancementButtonMargin
	{
		get => (Thickness)GetValue(EnhancementButtonMarginProperty);
		set => SetValue(EnhancementButtonMarginProperty, value);
	}

	public int FooterGradientHeight
	{
		get => (int)GetValue(FooterGradientHeightProperty);
		set => SetValue(FooterGradientHeightProperty, value);
	}

	public RelayCommand FullScreenCommand
	{
		get => (RelayCommand)GetValue(FullScreenCommandProperty);
		set => SetValue(FullScreenCommandProperty, value);
	}

	public int HeaderGradientHeight
	{
		get => (int)GetValue(HeaderGradientHeightProperty);
		set => SetValue(HeaderGradientHeightProperty, value);
	}

	public Thickness OverallButtonMargin
	{
		get => (Thickness)GetValue(OverallButtonMarginProperty);
		set => SetValue(OverallButtonMarginProperty, value);
	}

	public Thickness PopOutButtonMargin
	{
		get => (Thickness)GetValue(PopOutButtonMarginProperty);
		set => SetValue(PopOutButtonMarginProperty, value);
	}

	public bool ShowEnhancementButtons
	{
		get => (bool)GetValue(ShowEnhancementButtonsProperty);
		set => SetValue(ShowEnhancementButtonsProperty, value);
	}

	public bool ShowFullscreen
	{
		get => (bool)GetValue(ShowFullscreenProperty);
		set => SetValue(ShowFullscreenProperty, value);
	}

	public bool ShowIsPreviewing
	{
		get => (bool)GetValue(ShowIsPreviewingProperty);
		set => SetValue(ShowIsPreviewingProperty, value);
	}

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	/// <summary>
	/// Declared async void because it is an event handler. It returns at once unless the new
	/// DataContext is a PreviewVM, so clearing the context or setting another type leaves the
	/// margin alone.
	/// </summary>
	private async void Preview_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if(this.DataContext is not PreviewVM) return;

		// The delay runs on every change to a PreviewVM, not only the first. The await resumes on
		// the UI thread's captured context, so RawImage can be touched safely afterwards.
		await Task.Delay(1000);

		// Force a small change to Margin and back to 0 (see constructor for explanation)
		RawImage.Margin = new Thickness(1);
		// The final value is always 0, so any margin given to RawImage in markup is replaced by 0
		// once this handler has run.
		RawImage.Margin = new Thickness(0);
	}
}
