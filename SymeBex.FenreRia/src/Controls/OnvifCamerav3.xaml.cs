/*
 * A user control with two bindable properties for its markup: SingleLine, which defaults to true,
 * and a ConnectCommand supplied by a host.
 */
namespace SymeBex.FenreRia.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class OnvifCamerav3 : UserControl
{
	public static readonly DependencyProperty SingleLineProperty = DependencyProperty.Register(nameof(SingleLine), typeof(bool), typeof(OnvifCamerav3), new PropertyMetadata(true));
	/// <summary>
	/// No default value is given, so ConnectCommand is null until a host binds or sets it.
	/// </summary>
	public static readonly DependencyProperty ConnectCommandProperty = DependencyProperty.Register(nameof(ConnectCommand), typeof(ICommand), typeof(OnvifCamerav3));

	public OnvifCamerav3() => InitializeComponent();

	public bool SingleLine
	{
		get => (bool)GetValue(SingleLineProperty);
		set => SetValue(SingleLineProperty, value);
	}

	public ICommand ConnectCommand
	{
		get => (ICommand)GetValue(ConnectCommandProperty);
		set => SetValue(ConnectCommandProperty, value);
	}
}
