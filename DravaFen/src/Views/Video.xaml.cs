/*
 * Hosts a camera video view that turns a click or touch into an autofocus-region request for a
 * running Rayfin RTSP input and draws a fading ripple where it landed. It also plays the
 * "FrameGrabTaken" storyboard when a picture is saved, unless grid layout is active. When the
 * DataContext becomes a PriorityVideo, the view subscribes to that video's picture-saved events
 * and to the grid service's saver, and each handler filters by sender. The dependency properties
 * expose button margins and visibility flags to the XAML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Stills;
using DravaFen.Services;

namespace DravaFen.Views
{
    public partial class Video : UserControl
    {
        // Dependency-properties for XAML bindings: EnhancementButtons Thickness = 0 thickness
        public static readonly DependencyProperty EnhancementButtonMarginProperty =
            DependencyProperty.Register(nameof(EnhancementButtonMargin), typeof(Thickness), typeof(Video), new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Each margin property defaults to a zero Thickness, and both Show flags default to true.
        /// </summary>
        public static readonly DependencyProperty OverallButtonMarginProperty =
            DependencyProperty.Register(nameof(OverallButtonMargin), typeof(Thickness), typeof(Video), new PropertyMetadata(new Thickness(0)));

        public static readonly DependencyProperty PopOutButtonMarginProperty =
            DependencyProperty.Register(nameof(PopOutButtonMargin), typeof(Thickness), typeof(Video), new PropertyMetadata(new Thickness(0)));

        public static readonly DependencyProperty ShowEnhancementButtonsProperty =
            DependencyProperty.Register(nameof(ShowEnhancementButtons), typeof(bool), typeof(Video), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowFullscreenProperty =
            DependencyProperty.Register(nameof(ShowFullscreen), typeof(bool), typeof(Video), new PropertyMetadata(true));

        public Thickness EnhancementButtonMargin
        {
            get { return (Thickness)GetValue(EnhancementButtonMarginProperty); }
            set { SetValue(EnhancementButtonMarginProperty, value); }
        }

        public Thickness OverallButtonMargin
        {
            get { return (Thickness)GetValue(OverallButtonMarginProperty); }
            set { SetValue(OverallButtonMarginProperty, value); }
        }

        public Thickness PopOutButtonMargin
        {
            get { return (Thickness)GetValue(PopOutButtonMarginProperty); }
            set { SetValue(PopOutButtonMarginProperty, value); }
        }

        public bool ShowEnhancementButtons
        {
            get { return (bool)GetValue(ShowEnhancementButtonsProperty); }
            set { SetValue(ShowEnhancementButtonsProperty, value); }
        }

        public bool ShowFullscreen
        {
            get { return (bool)GetValue(ShowFullscreenProperty); }
            set { SetValue(ShowFullscreenProperty, value); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Video"/> class.
        /// </summary>
        public Video()
        {
            // Subscribing before InitializeComponent means a DataContext that is set while the
            // XAML loads still reaches the handler.
            this.DataContextChanged += Video_DataContextChanged;

            InitializeComponent();
        }

        /// <summary>
        /// Only the left button triggers autofocus, and the position is measured relative to the
        /// element named control.
        /// </summary>
        private async void AFRegion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                var position = e.GetPosition(control);

                double clickX = position.X;
                double clickY = position.Y;
                await SendAFRegionCoordinatesToCamera(clickX, clickY);
            }
        }

        /// <summary>
        /// Touch input has no button filter, so any touch on the element sends a request.
        /// </summary>
        private async void AFRegion_TouchDown(object sender, TouchEventArgs e)
        {
            var touchPoint = e.GetTouchPoint(control);

            double clickX = touchPoint.Position.X;
            double clickY = touchPoint.Position.Y;

            await SendAFRegionCoordinatesToCamera(clickX, clickY); // Reuse the same function
        }

        /// <summary>
        /// Draws a gray circle 30 units wide that grows to 100 and fades from 0.5 opacity to 0 over
        /// half a second, then is removed from RippleCanvas.
        /// </summary>
        private void CreateRippleEffect(Point position)
        {
            int startSize = 30;
            int endSize = 100;

            Ellipse ripple = new Ellipse
            {
                Width = startSize,
                Height = startSize,
                Fill = new SolidColorBrush(Colors.Gray),
                Opacity = 0.5
            };

            // Integer division gives 15 here, so a click at (200,100) places the ripple's top-left
            // corner at (185,85).
            Canvas.SetLeft(ripple, position.X - startSize / 2);
            Canvas.SetTop(ripple, position.Y - startSize / 2);

            RippleCanvas.Children.Add(ripple);

            DoubleAnimation widthAnimation = new DoubleAnimation
            {
                From = startSize,
                To = endSize,
                Duration = TimeSpan.FromSeconds(0.5)
            };

            DoubleAnimation heightAnimation = new DoubleAnimation
            {
                From = startSize,
                To = endSize,
                Duration = TimeSpan.FromSeconds(0.5)
            };

            DoubleAnimation opacityAnimation = new DoubleAnimation
            {
                From = 0.5,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.5)
            };

            // All three animations last 0.5 s, so removing the ripple when the width animation
            // ends also ends the fade.
            widthAnimation.Completed += (s, e) => RippleCanvas.Children.Remove(ripple);

            ripple.BeginAnimation(WidthProperty, widthAnimation);
            ripple.BeginAnimation(HeightProperty, heightAnimation);
            ripple.BeginAnimation(OpacityProperty, opacityAnimation);

            // The width and height are animated, so without this the circle would grow from its
            // top-left corner; at full size the (200,100) ripple is moved to (150,50).
            ripple.SizeChanged += (s, e) =>
            {
                Canvas.SetLeft(ripple, position.X - ripple.Width / 2);
                Canvas.SetTop(ripple, position.Y - ripple.Height / 2);
            };

        }

        /// <summary>
        /// Raised by the grid service's saver and by the current video's saver, since both are
        /// wired to this handler in Video_DataContextChanged.
        /// </summary>
        private void PictureSavingService_PictureSaved(object sender, FileInfo e)
        {
            // On UI Thread, check not in grid layout
            Dispatcher.Invoke(() =>
            {
                var context = DataContext as PriorityVideo;

                var Locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                if (Locator.GlobalSettingsVM.IsGridLayout) return;

                // An exact type match is required, so a sender of a derived type does not trigger
                // the flash.
                if (sender.GetType() != typeof(PictureSavingService))
                    return;

                Storyboard storyBoard = FindResource("FrameGrabTaken") as Storyboard;
                storyBoard.Begin(this);
            });
        }

        private void RayfinPathService_InternalRayfinPictureSaved(object sender, EventArgs e)
        {
            // On UI Thread, check not in grid layout
            Dispatcher.Invoke(() =>
            {
                var context = DataContext as PriorityVideo;
                var Locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                if (Locator.GlobalSettingsVM.IsGridLayout) return;

                if (context is null) return;

                // Only this view's own RDIVM or PictureTakingVM triggers the flash, so a capture
                // from another video does not flash this one.
                if (sender != context.RDIVM &&
                sender != context.MediaCaptureService.PictureTakingVM)
                    return;

                Storyboard storyBoard = FindResource("FrameGrabTaken") as Storyboard;
                storyBoard.Begin(this);
            });
        }

        /// <summary>
        /// Does nothing unless the DataContext is a PriorityVideo whose selected input is a started
        /// RayfinRTSPInputVM.
        /// </summary>
        private async Task SendAFRegionCoordinatesToCamera(double x, double y)
        {
            if (DataContext is not PriorityVideo context) return;
            if (context.InputMonitorService?.SelectedInput is not RayfinRTSPInputVM ||
                context.InputMonitorService?.SelectedInput?.IsStarted != true) return;

            // Scales control coordinates to a 4056 by 3040 range, so a click at (320,240) on a 640
            // by 480 control becomes (2028,1520).
            var normalisedX = x / control.ActualWidth * 4056;
            var normalisedY = y / control.ActualHeight * 3040;

            var point = new Point(normalisedX, normalisedY);
            // When the AF region is disabled the click is ignored and no ripple is drawn. The
            // ripple uses the unscaled control position.
            if (context.RayfinService.RayfinControl.IsAFRegionEnabled)
            {
                CreateRippleEffect(new Point(x, y));

                await context.RayfinService.RayfinControl.SetAFRegionAsync(point);
            }
        }

        /// <summary>
        /// Skips wiring for a non-PriorityVideo, when no capture source is present, when
        /// MediaCaptureService is null, or in grid layout.
        /// </summary>
        private void Video_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var priorityVideo = e.NewValue as PriorityVideo;
            if (priorityVideo == null)
                return;

            if (priorityVideo.MediaCaptureService?.PictureSavingService == null &&
                priorityVideo.MediaCaptureService?.PictureTakingVM == null &&
                priorityVideo.RDIVM == null)
                return;

            if (priorityVideo.MediaCaptureService == null) return;

            var Locator = Application.Current.Resources["Locator"] as ViewModelLocator;
            if (Locator.GlobalSettingsVM.IsGridLayout) return;

            if (Locator != null)
            {
                // Removing before adding keeps at most one copy of the handler per source when the
                // DataContext changes repeatedly.
                Locator.GridService.PictureSavingService.PictureSaved -= PictureSavingService_PictureSaved;
                Locator.GridService.PictureSavingService.PictureSaved += PictureSavingService_PictureSaved;
            }

            if (priorityVideo.MediaCaptureService.PictureSavingService != null)
            {
                priorityVideo.MediaCaptureService.PictureSavingService.PictureSaved -= PictureSavingService_PictureSaved;
                priorityVideo.MediaCaptureService.PictureSavingService.PictureSaved += PictureSavingService_PictureSaved;
            }

            // The same -= / += pairing applies to the Rayfin events, so a view that is rebound to
            // the same PriorityVideo flashes only once per save.
            priorityVideo.MediaCaptureService.PictureTakingVM.InternalRayfinPictureSaved -= RayfinPathService_InternalRayfinPictureSaved;
            priorityVideo.MediaCaptureService.PictureTakingVM.InternalRayfinPictureSaved += RayfinPathService_InternalRayfinPictureSaved;

            if (priorityVideo.RDIVM != null)
            {
                priorityVideo.RDIVM.InternalRayfinPictureSaved -= RayfinPathService_InternalRayfinPictureSaved;
                priorityVideo.RDIVM.InternalRayfinPictureSaved += RayfinPathService_InternalRayfinPictureSaved;
            }

        }
    }
}
