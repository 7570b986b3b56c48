/*
 * Code-behind for an input selector that keeps SelectedIndex, default 0, off a choice whose
 * visibility flag is collapsed. Index 0 goes with ShowHDSD and index 1 with ShowEthernet. The two
 * property-changed callbacks move the selection to the other index when its flag collapses.
 * ShowAudio and ShowFile are plain flags with no rule attached.
 */
#region Using Directives
using SymeBex.SubCUI.Controls;
using System.Windows;
#endregion

namespace SymeBex.FenreRia.Views
{
    /// <summary>
    /// Interaction logic for Input.xaml
    /// </summary>
    public partial class Input : UserControlBase
    {
        public Input()
        {
            InitializeComponent();
        }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        public bool ShowAudio
        {
            get { return (bool)GetValue(ShowAudioProperty); }
            set { SetValue(ShowAudioProperty, value); }
        }

        public Visibility ShowEthernet
        {
            get { return (Visibility)GetValue(ShowEthernetProperty); }
            set
            {
                // This check runs only when code sets the property through this wrapper. Bindings
                // and styles set the dependency property directly, so EthernetVisibilityChanged
                // applies the same rule on every path.
                if(value == Visibility.Collapsed && SelectedIndex == 1)
                {
                    SelectedIndex = 0;
                }
                SetValue(ShowEthernetProperty, value);
            }
        }

        public Visibility ShowFile
        {
            get { return (Visibility)GetValue(ShowFileProperty); }
            set { SetValue(ShowFileProperty, value); }
        }

        public Visibility ShowHDSD
        {
            get { return (Visibility)GetValue(ShowHDSDProperty); }
            set { SetValue(ShowHDSDProperty, value); }
        }

        private static void EthernetVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only on Input's own property, so d is always an Input
            // here.
            var input = d as Input;
            if ((Visibility)e.NewValue == Visibility.Collapsed && input.SelectedIndex == 1)
            {
                input.SelectedIndex = 0;
            }
        }

        private static void HDSDVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var input = d as Input;
            // Example: starting at index 1, collapsing Ethernet moves the selection to 0.
            // Collapsing HDSD afterwards moves it back to 1, the Ethernet index, even though
            // Ethernet is hidden.
            if ((Visibility)e.NewValue == Visibility.Collapsed && input.SelectedIndex == 0)
            {
                input.SelectedIndex = 1;
            }
        }

        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty
            .Register("SelectedIndex", typeof(int), typeof(Input), new PropertyMetadata(0));

        public static readonly DependencyProperty ShowAudioProperty = DependencyProperty
            .Register("ShowAudio", typeof(bool), typeof(Input), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowEthernetProperty = DependencyProperty
            .Register("ShowEthernet", typeof(Visibility), typeof(Input), new PropertyMetadata(Visibility.Visible, EthernetVisibilityChanged));

        public static readonly DependencyProperty ShowFileProperty = DependencyProperty
            .Register("ShowFile", typeof(Visibility), typeof(Input), new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty ShowHDSDProperty = DependencyProperty
            .Register("ShowHDSD", typeof(Visibility), typeof(Input), new PropertyMetadata(Visibility.Visible, HDSDVisibilityChanged));
    }
}
