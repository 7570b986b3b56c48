using SymeBex.DVR.ViewModels;
using System.Windows.Controls;

namespace DravaFen.Features.Cloud {
    /// <summary>
    /// Interaction logic for CloudServer.xaml
    /// </summary>
    public partial class CloudServer : UserControl {
        /// <summary>
        /// Builds the visual tree declared in CloudServer.xaml.
        /// </summary>
        public CloudServer() {
            InitializeComponent();
        }
    }
}
