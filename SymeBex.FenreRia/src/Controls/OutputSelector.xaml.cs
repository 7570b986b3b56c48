namespace SymeBex.FenreRia.Controls;

using System.Windows.Controls;

/// <summary>
/// Interaction logic for OutputSelector.xaml
/// </summary>
public partial class OutputSelector : UserControl
{
	/// <summary>
	/// A view with no code-behind logic; everything comes from its XAML and bindings.
	/// </summary>
	public OutputSelector() => InitializeComponent();
}
