/*
 * WPF user control whose code-behind only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    public partial class EdgeServer : UserControl
    {
        public EdgeServer()
        {
            InitializeComponent();
        }
    }
}
