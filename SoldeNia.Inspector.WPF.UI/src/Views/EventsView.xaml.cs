/*
 * Code-behind for the events view; it only loads its XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldeNia.Inspector.WPF.UI.Views
{
    /// <summary>
    /// Interaction logic for EventsView.xaml
    /// </summary>
    public partial class EventsView : UserControl
    {
        #region ctors

        public EventsView()
        {
            InitializeComponent();
        }

        #endregion ctors
    }
}
