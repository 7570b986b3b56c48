/*
 * Code-behind for a settings view that only loads its XAML layout; the aliases pick the WPF types
 * where the imported Windows Forms namespace uses the same names.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace DravaFen.Views
{
    /// <summary>
    /// Interaction logic for BlackBoxSettings.xaml
    /// </summary>
    public partial class BlackBoxSettings : UserControl
    {
        public BlackBoxSettings()
        {
            InitializeComponent();
        }
    }
}
