/*
 * Code-behind for the still settings control, plus a binding converter that is true when the
 * picture source produces JPEG. That is always the case for RayfinStillService, and for a
 * frame-grab service only when its IsJpeg is set.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Enums;
using DravaFen.Features.Rayfin;
using Newtonsoft.Json;

namespace DravaFen.Features.Stills
{
    /// <summary>
    /// Interaction logic for StillSettings.xaml
    /// </summary>
    public partial class StillSettings : UserControl
    {
        public StillSettings()
        {
            InitializeComponent();
        }
    }

    public class TakerIsJPEG : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var stillVal = value is RayfinStillService;
            // Any other value, null included, gives false.
            var framegrabVal = value is Services.FrameGrabService f && f.IsJpeg;
            return (stillVal || framegrabVal);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
