/*
 * User control whose four bool dependency properties let a parent show or hide parts of the edge
 * streaming view. By default audio, server and transmission type are shown and the network factor
 * is hidden.
 */
using DravaFen.Features.Edge;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for EdgeStreamingControls.xaml
    /// </summary>
    public partial class EdgeStreamingControls : UserControl
    {
        /// <summary>
        /// The registered names must match the CLR property names below so that XAML bindings and
        /// setters resolve them.
        /// </summary>
        public static readonly DependencyProperty ShowAudioProperty =
                    DependencyProperty.Register("ShowAudio", typeof(bool), typeof(EdgeStreamingControls), new PropertyMetadata(defaultValue: true));

        public static readonly DependencyProperty ShowNetworkFactorProperty =
                    DependencyProperty.Register("ShowNetworkFactor", typeof(bool), typeof(EdgeStreamingControls), new PropertyMetadata(defaultValue: false));

        public static readonly DependencyProperty ShowServerProperty =
                    DependencyProperty.Register("ShowServer", typeof(bool), typeof(EdgeStreamingControls), new PropertyMetadata(defaultValue: true));

        public static readonly DependencyProperty ShowTransmissionTypeProperty =
                    DependencyProperty.Register("ShowTransmissionType", typeof(bool), typeof(EdgeStreamingControls), new PropertyMetadata(defaultValue: true));

        public EdgeStreamingControls()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The wrappers only forward to GetValue and SetValue, because WPF bindings and styles set
        /// the dependency properties directly and skip these accessors.
        /// </summary>
        public bool ShowAudio { get => (bool)GetValue(ShowAudioProperty); set => SetValue(ShowAudioProperty, value); }
        public bool ShowNetworkFactor { get => (bool)GetValue(ShowNetworkFactorProperty); set => SetValue(ShowNetworkFactorProperty, value); }
        public bool ShowServer { get => (bool)GetValue(ShowServerProperty); set => SetValue(ShowServerProperty, value); }
        public bool ShowTransmissionType { get => (bool)GetValue(ShowTransmissionTypeProperty); set => SetValue(ShowTransmissionTypeProperty, value); }
    }
}
