/*
 * Code-behind for the ExpansionOutput control; it only loads the XAML layout.
 */
namespace DravaFen.Features.Rayfin
{
    using System.Windows.Controls;

    public partial class ExpansionOutput : UserControl
    {
        public ExpansionOutput()
        {
            this.InitializeComponent();
        }
    }
}
