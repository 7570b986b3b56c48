/*
 * Code-behind for a WPF video input control with bindable start and stop commands and three flags,
 * ShowAudio, ShowImageManipulation and ShowStopButton, all true by default. Each CLR property only
 * forwards to its registered dependency property. XAML bindings skip the wrappers, so any logic
 * added to a setter here would not run for them.
 */
#region Using Directives
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
#endregion

namespace SymeBex.FenreRia.Views
{
    /// <summary>
    /// Interaction logic for VideoInput.xaml
    /// </summary>
    public partial class VideoInput : UserControl
    {
        public VideoInput()
        {
            this.InitializeComponent();
        }

        public ICommand StartCommand
        {
            get { return (ICommand)GetValue(StartCommandProperty); }
            set { SetValue(StartCommandProperty, value); }
        }

        public ICommand StopCommand
        {
            get { return (ICommand)GetValue(StopCommandProperty); }
            set { SetValue(StopCommandProperty, value); }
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

        public bool ShowStopButton
        {
            get { return (bool)GetValue(ShowStopButtonProperty); }
            set { SetValue(ShowStopButtonProperty, value); }
        }

        public static readonly DependencyProperty ShowAudioProperty = DependencyProperty.Register("ShowAudio"
            , typeof(bool), typeof(VideoInput), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowImageManipulationProperty = DependencyProperty.Register("ShowImageManipulation"
            , typeof(bool), typeof(VideoInput), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowStopButtonProperty = DependencyProperty
            .Register("ShowStopButton", typeof(bool), typeof(VideoInput), new PropertyMetadata(true));

        /// <summary>
        /// Both commands default to null until bound. Nothing in this class executes them; it only
        /// stores them for the markup to use.
        /// </summary>
        public static readonly DependencyProperty StartCommandProperty = DependencyProperty
           .Register("StartCommand", typeof(ICommand), typeof(VideoInput), new PropertyMetadata());

        public static readonly DependencyProperty StopCommandProperty = DependencyProperty
         .Register("StopCommand", typeof(ICommand), typeof(VideoInput), new PropertyMetadata());
    }
}
