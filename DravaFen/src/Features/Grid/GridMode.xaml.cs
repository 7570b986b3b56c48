/*
 * Code-behind for the grid view that flashes a border animation when a frame grab or still is
 * taken, and that forwards a tile's preview to the priority-video command. Whenever the data
 * context changes, it looks up the shared view-model locator in the application resources and
 * attaches to the picture-saved and still-taken events. The handlers marshal onto the UI thread
 * with Dispatcher.Invoke before starting the FrameGrabTaken storyboard from the control's
 * resources.
 */
using MPLATFORMLib;
using DravaFen.Features.Rayfin;
using GaldeLio;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using SymeBex.FenreRia.ViewModels;
using DravaFen.Features.Stills;

namespace DravaFen.Features.Grid
{
    /// <summary>
    /// Interaction logic for GridMode.xaml
    /// </summary>
    public partial class GridMode : UserControl
    {
        public GridMode()
        {
            InitializeComponent();
            DataContextChanged += GridMode_DataContextChanged;
        }

        private void GridMode_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ViewModelLocator vml = (ViewModelLocator)Application.Current.Resources["Locator"];
            if (vml == null) return;
            // Because && binds tighter than ||, this returns when the control VM is missing, or
            // when the still VM is missing and the control VM is inactive.
            if (vml.MultiRayfinControlVM == null || vml.MultiRayfinStillVM == null && !vml.MultiRayfinControlVM.IsActive)
            {
                return;
            }

            // Removing before adding leaves at most one subscription of this handler, even when
            // the data context changes many times.
            vml.GridService.PictureSavingService.PictureSaved -= PictureSavingService_PictureSaved;
            vml.GridService.PictureSavingService.PictureSaved += PictureSavingService_PictureSaved;

            if (vml.MultiRayfinStillVM != null)
            {
                vml.MultiRayfinStillVM.StillTaken -= MultiRayfinStillVM_StillTaken;
                vml.MultiRayfinStillVM.StillTaken += MultiRayfinStillVM_StillTaken;
            }
        }

        private void PictureSavingService_PictureSaved(object? sender, System.IO.FileInfo e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                object? dataContext = DataContext;
                ViewModelLocator vml = (ViewModelLocator)Application.Current.Resources["Locator"];
                // Only flashes for events raised by an object whose exact type is
                // PictureSavingService, not a derived type.
                if (sender.GetType() != typeof(PictureSavingService))
                {
                    return;
                }
                //Flash border
                Storyboard storyboard = (Storyboard)FindResource("FrameGrabTaken");
                storyboard.Begin(this);
            }));
        }
        private void MultiRayfinStillVM_StillTaken(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                ViewModelLocator vml = (ViewModelLocator)Application.Current.Resources["Locator"];
                // Ignores still events from any sender other than the locator's current still VM.
                if (sender != vml.MultiRayfinStillVM)
                {
                    return;
                }
                //Flash border
                Storyboard storyboard = (Storyboard)FindResource("FrameGrabTaken");
                storyboard.Begin(this);
            }));
        }

        private void SelectVideo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var button = (Button)sender;
            // The button's data context is the grid tile's item, which is passed on as the command
            // parameter.
            var preview = button.DataContext;
            var locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            locator.PriorityVideoService.SetPriorityVideoCmd.Execute(preview);
            System.Console.WriteLine();
        }

        public void DeselectAll()
        {
            GridView.DeselectAll();
        }
    }
}
