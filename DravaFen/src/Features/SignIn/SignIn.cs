/*
 * Code-behind for a user control; the constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DravaFen.Features.SignIn;

public partial class SignIn : UserControl
{
    public SignIn()
    {
        this.InitializeComponent();
    }
}
