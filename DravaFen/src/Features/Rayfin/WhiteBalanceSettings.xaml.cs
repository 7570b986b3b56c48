/*
 * Gives the white balance control seven ICommand dependency properties: up and down pairs for B, G
 * and R, and ToggleModeCmd. A parent view binds its commands to them. Each wrapper only forwards
 * to GetValue and SetValue. WPF bindings set the value directly and skip the wrapper, so logic
 * added to a setter would not run for bound values.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace DravaFen.Features.Rayfin {
	/// <summary>
	/// Interaction logic for WhiteBalanceSettings.xaml
	/// </summary>
	public partial class WhiteBalanceSettings : UserControl {
		/// <summary>
		/// Loads the XAML markup, which can bind its buttons to the command properties.
		/// </summary>
		public WhiteBalanceSettings() {
			InitializeComponent();
		}
		public ICommand BUpCmd {
			get => (ICommand)GetValue(BUpCmdProperty);
			set => SetValue(BUpCmdProperty, value);
		}
		/// <summary>
		/// Registered with this control as owner and a default of null, so the command stays null
		/// until a binding or setter supplies one.
		/// </summary>
		public static readonly System.Windows.DependencyProperty BUpCmdProperty =
			System.Windows.DependencyProperty.Register(nameof(BUpCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new System.Windows.PropertyMetadata(default(ICommand)));

		public ICommand BDownCmd {
			get => (ICommand)GetValue(BDownCmdProperty);
			set => SetValue(BDownCmdProperty, value);
		}
		/// <summary>
		/// Same registration pattern as BUpCmdProperty, paired with it as its down counterpart.
		/// </summary>
		public static readonly System.Windows.DependencyProperty BDownCmdProperty =
			System.Windows.DependencyProperty.Register(nameof(BDownCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new System.Windows.PropertyMetadata(default(ICommand)));

		public ICommand GUpCmd {
			get => (ICommand)GetValue(GUpCmdProperty);
			set => SetValue(GUpCmdProperty, value);
		}
		public static readonly System.Windows.DependencyProperty GUpCmdProperty =
			System.Windows.DependencyProperty.Register(nameof(GUpCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new System.Windows.PropertyMetadata(default(ICommand)));

		public ICommand GDownCmd {
			get => (ICommand)GetValue(GDownCmdProperty);
			set => SetValue(GDownCmdProperty, value);
		}
		/// <summary>
		/// The default is null here as for the others, so an unbound G down button has no command.
		/// </summary>
		public static readonly System.Windows.DependencyProperty GDownCmdProperty =
			System.Windows.DependencyProperty.Register(nameof(GDownCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new System.Windows.PropertyMetadata(default(ICommand)));

		public ICommand RUpCmd {
			get => (ICommand)GetValue(RUpCmdProperty);
			set => SetValue(RUpCmdProperty, value);
		}
		public static readonly System.Windows.DependencyProperty RUpCmdProperty =
			System.Windows.DependencyProperty.Register(nameof(RUpCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new System.Windows.PropertyMetadata(default(ICommand)));

		public ICommand RDownCmd {
			get => (ICommand)GetValue(RDownCmdProperty);
			set => SetValue(RDownCmdProperty, value);
		}
		/// <summary>
		/// The property name comes from nameof, so renaming the wrapper keeps the registration in
		/// step.
		/// </summary>
		public static readonly System.Windows.DependencyProperty RDownCmdProperty =
			System.Windows.DependencyProperty.Register(nameof(RDownCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new System.Windows.PropertyMetadata(default(ICommand)));

		public ICommand ToggleModeCmd {
			get => (ICommand)GetValue(ToggleModeCmdProperty);
			set => SetValue(ToggleModeCmdProperty, value);
		}
		/// <summary>
		/// A single command with no up or down pair, unlike the three channel pairs above.
		/// </summary>
		public static readonly System.Windows.DependencyProperty ToggleModeCmdProperty =
			System.Windows.DependencyProperty.Register(nameof(ToggleModeCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new System.Windows.PropertyMetadata(default(ICommand)));
	}
}
