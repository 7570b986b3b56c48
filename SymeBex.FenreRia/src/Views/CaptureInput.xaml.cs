/*
 * Code-behind for a WPF user control with three bindable dependency properties. ShowAudio and
 * ShowImageManipulation are flags that default to true, and StartCommand has no default. The CLR
 * properties only forward to GetValue and SetValue, so bindings and XAML setters write the
 * registered properties directly.
 */
#region Using Directives
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
#endregion

namespace SymeBex.FenreRia.Views
{
    /// <summary>
    /// Interaction logic for CaptureInput.xaml
    /// </summary>
    public partial class CaptureInput : UserControl
    {
        public CaptureInput()
        {
            this.InitializeComponent();
        }

        public bool ShowAudio
        {
            get { return (bool)GetValue(ShowAudioProperty); }
            set { SetValue(ShowAudioProperty, value); }
        }

        public bool ShowImageManipulation
        {
            get { return (bool)GetValue(ShowImageManipulationProperty); }
            set { SetValue(ShowImageManipulationProperty, value); }
        }

        public ICommand StartCommand
        {
            get { return (ICommand)GetValue(StartCommandProperty); }
            set { SetValue(StartCommandProperty, value); }
        }

        public static readonly DependencyProperty ShowAudioProperty = DependencyProperty.Register("ShowAudio"
            , typeof(bool), typeof(CaptureInput), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowImageManipulationProperty = DependencyProperty.Register("ShowImageManipulation"
            , typeof(bool), typeof(CaptureInput), new PropertyMetadata(true));

        /// <summary>
        /// The default value is null, so StartCommand stays empty until a command is bound or set.
        /// </summary>
        public static readonly DependencyProperty StartCommandProperty = DependencyProperty
            .Register("StartCommand", typeof(ICommand), typeof(CaptureInput), new PropertyMetadata());
    }
}
