using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Views
{
    /// <summary>
    /// Interaction logic for DVROSettings.xaml
    /// </summary>
    public partial class DVROSettings : UserControl
    {
        /// <summary>
        /// Only loads the XAML-declared layout; no logic lives in code-behind.
        /// </summary>
        public DVROSettings()
        {
            InitializeComponent();
        }
    }
}
