/*
 * WPF user control whose code-behind loads its XAML and exposes six boolean dependency properties
 * that a host can set or bind to, one per named section. Each public property is a thin wrapper
 * over its registered dependency property. The markup can bind to these flags to decide what it
 * shows. No other state or logic lives here.
 */
using System.Windows;
using System.Windows.Controls;
using DravaFen.Features.Output;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for StreamingControls.xaml
    /// </summary>
    public partial class StreamingControls : UserControl
    {
        /// <summary>
        /// ShowNetworkFactor is registered with a default of false, while the other five flags
        /// default to true, so a host that sets nothing gets every flag on except this one.
        /// </summary>
        public static readonly DependencyProperty ShowNetworkFactorProperty = DependencyProperty.Register(nameof(ShowNetworkFactor), typeof(bool), typeof(StreamingControls), new PropertyMetadata(false));
        public static readonly DependencyProperty ShowPresentationProperty = DependencyProperty.Register(nameof(ShowPresentation), typeof(bool), typeof(StreamingControls), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowServerProperty = DependencyProperty.Register(nameof(ShowServer), typeof(bool), typeof(StreamingControls), new PropertyMetadata( true ));
        public static readonly DependencyProperty ShowTransmissionTypeProperty = DependencyProperty.Register(nameof(ShowTransmissionType), typeof(bool), typeof(StreamingControls), new PropertyMetadata( true ));
        public static readonly DependencyProperty ShowAudioProperty = DependencyProperty.Register(nameof(ShowAudio), typeof(bool), typeof(StreamingControls), new PropertyMetadata( true ));
        public static readonly DependencyProperty ShowOneTimeAddressProperty = DependencyProperty.Register(nameof(ShowOneTimeAddress), typeof(bool), typeof(StreamingControls), new PropertyMetadata( true ));

        public StreamingControls()
        {
            // Loads the XAML and creates its named elements, so it must run before any code
            // touches those elements.
            InitializeComponent();
        }

        #region Public Properties

        public bool ShowNetworkFactor
        {
            // Keep these wrappers as plain GetValue and SetValue calls, because WPF bindings,
            // styles and XAML set the dependency property directly and skip the CLR setter, so any
            // extra logic added here would not run in those cases.
            get { return (bool)GetValue(ShowNetworkFactorProperty); }
            set { SetValue(ShowNetworkFactorProperty, value); }
        }
        public bool ShowPresentation
        {
            get { return (bool)GetValue(ShowPresentationProperty); }
            set { SetValue(ShowPresentationProperty, value); }
        }
        public bool ShowServer
        {
            get { return (bool)GetValue(ShowServerProperty); }
            set { SetValue(ShowServerProperty, value); }
        }
        public bool ShowAudio
        {
            get { return (bool)GetValue(ShowAudioProperty); }
            set { SetValue(ShowAudioProperty, value); }
        }
        public bool ShowTransmissionType
        {
            get { return (bool)GetValue(ShowTransmissionTypeProperty); }
            set { SetValue(ShowTransmissionTypeProperty, value); }
        }

        public bool ShowOneTimeAddress
        {
            get { return (bool)GetValue(ShowOneTimeAddressProperty); }
            set { SetValue(ShowOneTimeAddressProperty, value); }
        }
        #endregion

    }
}
