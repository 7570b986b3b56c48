using System.Windows.Controls;

namespace SymeBex.SubCUI.Controls;

/// <summary>
/// Common base of the library's user controls.
/// </summary>
public class UserControlBase : UserControl
{
}
