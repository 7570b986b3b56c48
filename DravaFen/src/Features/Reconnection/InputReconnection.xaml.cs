/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace DravaFen.Features.Reconnection
{
    public partial class InputReconnection : UserControl
    {
        public InputReconnection()
        {
            InitializeComponent();
        }
    }
}
