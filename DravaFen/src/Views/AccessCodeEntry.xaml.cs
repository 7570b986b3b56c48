using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Views
{
    /// <summary>
    /// Interaction logic for AccessCodeEntry.xaml
    /// </summary>
    public partial class AccessCodeEntry : UserControl
    {
        /// <summary>
        /// All behaviour is declared in the XAML; the code-behind only loads it.
        /// </summary>
        public AccessCodeEntry()
        {
            InitializeComponent();
        }
    }
}
