/*
 * A settings user control with two bindable bool dependency properties: whether audio is enabled,
 * which defaults to true, and whether output is saved as separate, which defaults to false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DravaFen.Features.Recording
{
    /// <summary>
    /// Interaction logic for RecordingSettings.xaml
    /// </summary>
    public partial class RecordingSettings : UserControl
    {
        /// <summary>
        /// Bindings read and write through GetValue and SetValue directly, so any logic added to
        /// the CLR wrappers below would be bypassed.
        /// </summary>
        public static readonly DependencyProperty IsAudioEnabledProperty = DependencyProperty.Register(nameof(IsAudioEnabled), typeof(bool), typeof(RecordingSettings), new PropertyMetadata(true));
        public static readonly DependencyProperty SaveAsSeparateProperty = DependencyProperty.Register(nameof(SaveAsSeparate), typeof(bool), typeof(RecordingSettings), new PropertyMetadata(false));

        public RecordingSettings()
        {
            InitializeComponent();
        }

        public bool IsAudioEnabled { get => (bool)GetValue(IsAudioEnabledProperty); set => SetValue(IsAudioEnabledProperty, value); }
        public bool SaveAsSeparate { get => (bool)GetValue(SaveAsSeparateProperty); set => SetValue(SaveAsSeparateProperty, value); }
    }
}
