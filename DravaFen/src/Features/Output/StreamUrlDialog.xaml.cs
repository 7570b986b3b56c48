using System.Windows.Controls;

namespace DravaFen.Features.Output
{
    /// <summary>
    /// Dialog that shows a stream's address; its data context is the streaming view model that
    /// opens it.
    /// </summary>
    public partial class StreamUrlDialog : UserControl
    {
        public StreamUrlDialog()
        {
            InitializeComponent();
        }
    }
}
