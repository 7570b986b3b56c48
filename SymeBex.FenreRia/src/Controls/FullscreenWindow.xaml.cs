namespace SymeBex.FenreRia.Controls;

using System;
using System.Windows;

/// <summary>
/// Interaction logic for FullscreenWindow.xaml
/// </summary>
public partial class FullscreenWindow : Window
{
	/// <summary>
	/// A borderless window that follows the lifetime of the main window.
	/// </summary>
	public FullscreenWindow()
	{
		InitializeComponent();

		// Close this if the main window is closed
		Application.Current.MainWindow.Closed += MainWindow_Closed;
	}

	/// <summary>
	/// The close button is hidden unless a caller turns it on.
	/// </summary>
	public static readonly DependencyProperty ShowCloseProperty = DependencyProperty.Register(nameof(ShowClose), typeof(bool), typeof(FullscreenWindow), new PropertyMetadata(false));

	public bool ShowClose
	{
		get => (bool)GetValue(ShowCloseProperty);
		set => SetValue(ShowCloseProperty, value);
	}

	private void MainWindow_Closed(object sender, EventArgs e)
	{
		Close();
	}
}
