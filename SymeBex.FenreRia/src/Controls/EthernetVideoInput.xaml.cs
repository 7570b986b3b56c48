/*
 * A user control that exposes visibility flags and a start command for its markup to bind. Connect
 * button, transport and framerate are shown by default, and recent addresses are hidden. A
 * preview-mouse-down handler on an editable combo box moves keyboard focus into the combo's inner
 * text box. It then places the caret at the clicked character.
 */
namespace SymeBex.FenreRia.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SymeBex.FenreRia.ViewModels;

public partial class EthernetVideoInput : UserControl
{
	public static readonly DependencyProperty ShowConnectButtonProperty = DependencyProperty.Register(nameof(ShowConnectButton), typeof(bool), typeof(EthernetVideoInput), new PropertyMetadata(true));
	/// <summary>
	/// This flag defaults to false, unlike the other visibility flags, so recent addresses stay
	/// hidden unless a host turns them on.
	/// </summary>
	public static readonly DependencyProperty ShowRecentAddressesProperty = DependencyProperty.Register(nameof(ShowRecentAddresses), typeof(bool), typeof(EthernetVideoInput), new PropertyMetadata(false));
	public static readonly DependencyProperty ShowTransportProperty = DependencyProperty.Register(nameof(ShowTransport), typeof(bool), typeof(EthernetVideoInput), new PropertyMetadata(true));
	public static readonly DependencyProperty ShowFramerateProperty = DependencyProperty.Register(nameof(ShowFramerate), typeof(bool), typeof(EthernetVideoInput), new PropertyMetadata(true));
	/// <summary>
	/// Registered without metadata, so StartCommand is null until a host binds or sets it.
	/// </summary>
	public static readonly DependencyProperty StartCommandProperty = DependencyProperty.Register(nameof(StartCommand), typeof(ICommand), typeof(EthernetVideoInput));

	public EthernetVideoInput() => InitializeComponent();

	public bool ShowConnectButton
	{
		get => (bool)GetValue(ShowConnectButtonProperty);
		set => SetValue(ShowConnectButtonProperty, value);
	}

	public bool ShowRecentAddresses
	{
		get => (bool)GetValue(ShowRecentAddressesProperty);
		set => SetValue(ShowRecentAddressesProperty, value);
	}

	public bool ShowTransport
	{
		get => (bool)GetValue(ShowTransportProperty);
		set => SetValue(ShowTransportProperty, value);
	}

	public bool ShowFramerate
	{
		get => (bool)GetValue(ShowFramerateProperty);
		set => SetValue(ShowFramerateProperty, value);
	}

	public ICommand StartCommand
	{
		get => (ICommand)GetValue(StartCommandProperty);
		set => SetValue(StartCommandProperty, value);
	}

	/// <summary>
	/// Does nothing when the sender isn't a ComboBox or its template holds no TextBox named
	/// PART_EditableTextBox.
	/// </summary>
	private void ComboBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		// Focus the editable text box inside the ComboBox
		if(sender is not ComboBox combo || combo.Template.FindName("PART_EditableTextBox", combo) is not TextBox textBox) return;

		textBox.Focus();

		// The caret is placed in a callback queued at Input priority rather than at once, so it
		// runs after the focus change has been processed.
		textBox.Dispatcher.BeginInvoke(() =>
		{
			// The position is taken relative to the text box so the hit test uses its coordinates.
			// Because snapToText is true, a click beyond the text maps to the nearest character
			// instead of -1.
			var mousePos = e.GetPosition(textBox);

			// Figure out what character is being pointed at and place the caret there
			var charPos = textBox.GetCharacterIndexFromPoint(mousePos, true);

			// Set the caret to the character index
			textBox.CaretIndex = charPos;
		}, DispatcherPriority.Input);
	}
}
