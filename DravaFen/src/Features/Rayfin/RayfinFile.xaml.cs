/*
 * Code-behind for a user control that loads its XAML and registers a bool dependency property,
 * CanChangeRecord, defaulting to true, so that bindings and styles can set it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for RayfinFile.xaml
    /// </summary>
    public partial class RayfinFile : UserControl
    {
        /// <summary>
        /// Identifies the CanChangeRecord dependency property
        /// </summary>
        public static readonly DependencyProperty CanChangeRecordProperty =
            DependencyProperty.Register(nameof(CanChangeRecord), typeof(bool), typeof(RayfinFile), new PropertyMetadata(true));

        public RayfinFile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The wrapper only forwards to GetValue and SetValue; WPF bindings and XAML set the
        /// property directly, so logic added here would not run for them.
        /// </summary>
        public bool CanChangeRecord
        {
            get => (bool)GetValue(CanChangeRecordProperty);
            set => SetValue(CanChangeRecordProperty, value);
        }
    }
}
