/*
 * A user control whose only addition to its markup is a bindable StartCommand supplied by a host.
 */
namespace SymeBex.FenreRia.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class PresentationVideoInput : UserControl
{
	/// <summary>
	/// Registered without metadata, so StartCommand is null until it is bound.
	/// </summary>
	public static readonly DependencyProperty StartCommandProperty = DependencyProperty.Register(nameof(StartCommand), typeof(ICommand), typeof(PresentationVideoInput));

	public PresentationVideoInput() => InitializeComponent();

	public ICommand StartCommand
	{
		get => (ICommand)GetValue(StartCommandProperty);
		set => SetValue(StartCommandProperty, value);
	}
}
