/*
 * Code-behind for a XAML control whose constructor only loads its markup through
 * InitializeComponent.
 */
using DravaFen.Models;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for RayfinTime.xaml
    /// </summary>
    public partial class RayfinTime : UserControl
    {
        public RayfinTime()
        {
            InitializeComponent();
        }
    }
}
