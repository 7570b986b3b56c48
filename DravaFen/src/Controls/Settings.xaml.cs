using System.Windows.Controls;

namespace DravaFen.Controls;
/// <summary>
/// Interaction logic for Settings.xaml
/// </summary>
public partial class Settings : UserControl
{
    /// <summary>
    /// Settings view built entirely in XAML.
    /// </summary>
    public Settings()
    {
        InitializeComponent();
    }
}
