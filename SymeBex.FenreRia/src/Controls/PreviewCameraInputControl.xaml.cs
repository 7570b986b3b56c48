/*
 * Code-behind for a WPF user control whose only state is a set of dependency properties: three
 * commands, an integer parameter and a PreviewVM view model. Each CLR property just reads or
 * writes its registered dependency property, so values from bindings, XAML and code share one
 * store. The class holds no logic beyond the constructor loading its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SymeBex.FenreRia.Controls
{
    /// <summary>
    /// Interaction logic for PreviewCameraInputControl.xaml
    /// </summary>
    public partial class PreviewCameraInputControl : UserControl 
    {
        public PreviewCameraInputControl()
        {
            // Builds the control's elements from its XAML; named elements exist only after this
            // call.
            InitializeComponent();
        }

        public ICommand CameraSelectedCommand
        {
            get { return (ICommand)GetValue(CameraSelectedCommandProperty); }
            set { SetValue(CameraSelectedCommandProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so the value is null until set and bindings default to
        /// one-way.
        /// </summary>
        public static readonly DependencyProperty CameraSelectedCommandProperty =
            DependencyProperty.Register(
                nameof(CameraSelectedCommand),
                typeof(ICommand),
                typeof(PreviewCameraInputControl));

        public ICommand LoadedCommand
        {
            get { return (ICommand)GetValue(LoadedCommandProperty); }
            set { SetValue(LoadedCommandProperty, value); }
        }

        public static readonly DependencyProperty LoadedCommandProperty =
            DependencyProperty.Register(
                nameof(LoadedCommand),
                typeof(ICommand),
                typeof(PreviewCameraInputControl));

        public ICommand NextCommand
        {
            get { return (ICommand)GetValue(NextCommandProperty); }
            set { SetValue(NextCommandProperty, value); }
        }

        public static readonly DependencyProperty NextCommandProperty =
            DependencyProperty.Register(
                nameof(NextCommand),
                typeof(ICommand),
                typeof(PreviewCameraInputControl));

        /// <summary>
        /// Reading works before any value is set, because the registration below supplies a default
        /// of 0 to unbox.
        /// </summary>
        public int NextParam
        {
            get { return (int)GetValue(NextParamProperty); }
            set { SetValue(NextParamProperty, value); }
        }

        public static readonly DependencyProperty NextParamProperty =
            DependencyProperty.Register(
                nameof(NextParam),
                typeof(int),
                typeof(PreviewCameraInputControl),
                new PropertyMetadata(0));

        /// <summary>
        /// Typed to the concrete PreviewVM class; WPF rejects values of any other type passed to
        /// SetValue.
        /// </summary>
        public ViewModels.PreviewVM PreviewVM
        {
            get { return (ViewModels.PreviewVM)GetValue(PreviewVMProperty); }
            set { SetValue(PreviewVMProperty, value); }
        }

        public static readonly DependencyProperty PreviewVMProperty =
            DependencyProperty.Register(
                nameof(PreviewVM),
                typeof(ViewModels.PreviewVM),
                typeof(PreviewCameraInputControl));
    }
}
