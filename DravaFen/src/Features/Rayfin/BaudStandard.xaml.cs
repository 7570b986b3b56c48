/*
 * Code-behind for the BaudStandard control; it only loads the XAML layout.
 */
namespace DravaFen.Features.Rayfin
{
    using System.Windows.Controls;

    public partial class BaudStandard : UserControl
    {
        public BaudStandard()
        {
            this.InitializeComponent();
        }
    }
}
