/*
 * A user control whose only addition to its markup is a bindable StartCommand, which a host sets
 * for the control's markup to use.
 */
namespace SymeBex.FenreRia.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class CameraButton : UserControl
{
	public CameraButton() => InitializeComponent();

	/// <summary>
	/// No default value is registered, so StartCommand is null until bound.
	/// </summary>
	public static readonly DependencyProperty StartCommandProperty = DependencyProperty.Register(nameof(StartCommand), typeof(ICommand), typeof(CameraButton));

	public ICommand StartCommand
	{
		get => (ICommand)GetValue(StartCommandProperty);
		set => SetValue(StartCommandProperty, value);
	}
}
