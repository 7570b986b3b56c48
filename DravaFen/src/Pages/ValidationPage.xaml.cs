/*
 * Code-behind for the validation page; it only loads its XAML component.
 */
using System.Windows.Controls;

namespace DravaFen.Pages;

public partial class ValidationPage : UserControl
{
    public ValidationPage() => InitializeComponent();
}
