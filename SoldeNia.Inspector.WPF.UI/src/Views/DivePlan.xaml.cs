/*
 * Code-behind for the DivePlan view; its only logic resets the directory name box whenever the
 * directory dialog opens.
 */
using System.Windows;
using System.Windows.Controls;

using MaterialDesignThemes.Wpf;

namespace SoldeNia.Inspector.WPF.UI.Views
{
    /// <summary>
    /// Interaction logic for DivePlan.xaml
    /// </summary>
    public partial class DivePlan : UserControl
    {
        #region ctors

        public DivePlan()
        {
            InitializeComponent();
        }

        #endregion ctors

        #region methods

        /// <summary>
        /// Clearing and focusing the box on every opening lets a fresh name be typed straight away.
        /// </summary>
        private void DirectoryDialogHost_DialogOpened(object sender, DialogOpenedEventArgs eventArgs)
        {
            DirectoryTextBox.Clear();
            DirectoryTextBox.Focus();
        }

        #endregion methods
    }
}
