/*
 * Exposes a WPF user control whose state and actions all come from outside through dependency
 * properties: command slots for exposure, ISO, shutter, focus, zoom and lighting actions, numeric
 * readouts, and a sync flag. The control holds no device logic of its own and only stores whatever
 * the host binds in. Four mouse handlers are the exception: they skip these properties and call
 * commands on the view model in DataContext, choosing between two modes with a boolean argument.
 * Named elements from the markup exist only after the constructor has run.
 */
namespace DravaFen.Features.Rayfin
{
    using System.Windows;
    using System.Windows.Controls;
	using System.Windows.Input;

	/// <summary>
	/// Interaction logic for RayfinControls.xaml
	/// </summary>
	public partial class RayfinControls : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the paired XAML. Nothing in this class subscribes the four
        /// private mouse handlers, so only the markup loaded here can attach them. Code that
        /// touches named elements must come after this call.
        /// </summary>
        public RayfinControls()
        {
            InitializeComponent();
        }

        #region Public Properties

        /// <summary>
        /// Each wrapper only forwards to GetValue or SetValue on its registered field. WPF bindings
        /// and styles read and write the dependency property directly and skip these accessors, so
        /// validation or side effects added here would not run for bound values.
        /// </summary>
        public ICommand ExposureDownCmd
        {
            // The cast matches the ICommand type declared in the registration below. An unset
            // command slot reads back as null.
            get => (ICommand)GetValue(ExposureDownCmdProperty);
            set => SetValue(ExposureDownCmdProperty, value);
        }

        public ICommand ExposureUpCmd
        {
            get => (ICommand)GetValue(ExposureUpCmdProperty);
            set => SetValue(ExposureUpCmdProperty, value);
        }

        /// <summary>
        /// GetValue returns a boxed object, and unboxing needs an exact type match. This cast and
        /// the float in ExposureValueProperty must change together. No metadata is given, so the
        /// value reads 0 until something sets it.
        /// </summary>
        public float ExposureValue
        {
            get => (float)GetValue(ExposureValueProperty);
            set => SetValue(ExposureValueProperty, value);
        }
        /// <summary>
        /// Held as long, unlike the int used for ISO and ExposureStops. The cast here and
        /// typeof(long) in ShutterSpeedProperty must agree, or reads throw InvalidCastException.
        /// </summary>
        public long ShutterSpeed
        {
            get => (long)GetValue(ShutterSpeedProperty);
            set => SetValue(ShutterSpeedProperty, value);
        }
        public int ISO
        {
            get => (int)GetValue(ISOProperty);
            set => SetValue(ISOProperty, value);
        }
        public float FocusValue
        {
            get => (float)GetValue(FocusValueProperty);
            set => SetValue(FocusValueProperty, value);
        }
        /// <summary>
        /// Registered as int with no metadata, so it starts at 0 until a binding supplies a value.
        /// </summary>
        public int ExposureStops
        {
            get => (int)GetValue(ExposureStopsProperty);
            set => SetValue(ExposureStopsProperty, value);
        }

        /// <summary>
        /// Paired down and up commands like this one are separate slots, so the host may bind one
        /// without the other. An unbound slot simply stays null.
        /// </summary>
        public ICommand ExposureStopsDownCmd
        {
            get => (ICommand)GetValue(ExposureStopsDownCmdProperty);
            set => SetValue(ExposureStopsDownCmdProperty, value);
        }
        public ICommand ExposureStopsUpCmd
        {
            get => (ICommand)GetValue(ExposureStopsUpCmdProperty);
            set => SetValue(ExposureStopsUpCmdProperty, value);
        }

        public ICommand FocusFarCmd
        {
            get => (ICommand)GetValue(FocusFarCmdProperty);
            set => SetValue(FocusFarCmdProperty, value);
        }

        public ICommand FocusNearCmd
        {
            get => (ICommand)GetValue(FocusNearCmdProperty);
            set => SetValue(FocusNearCmdProperty, value);
        }

        public ICommand FocusFarFasterCmd
        {
            get => (ICommand)GetValue(FocusFarFasterCmdProperty);
            set => SetValue(FocusFarFasterCmdProperty, value);
        }


        public ICommand FocusNearFasterCmd
        {
            get => (ICommand)GetValue(FocusNearFasterCmdProperty);
            set => SetValue(FocusNearFasterCmdProperty, value);
        }

        public ICommand AFLimitCmd
        {
            get => (ICommand)GetValue(AFLimitCmdProperty);
            set => SetValue(AFLimitCmdProperty, value);
        }

        public ICommand ISODownCmd
        {
            get => (ICommand)GetValue(ISODownCmdProperty);
            set => SetValue(ISODownCmdProperty, value);
        }
        public ICommand ISOUpCmd
        {
            get => (ICommand)GetValue(ISOUpCmdProperty);
            set => SetValue(ISOUpCmdProperty, value);
        }

        /// <summary>
        /// Unlike the other properties, IsSynced is registered with explicit metadata that gives
        /// false as its default.
        /// </summary>
        public bool IsSynced
        {
            get => (bool)GetValue(IsSyncedProperty);
            set => SetValue(IsSyncedProperty, value);
        }

        /// <summary>
        /// This slot and SetFocusCmd are independent of the mouse handlers below, which use the
        /// view model's commands instead. Binding a different command here does not change what a
        /// click on those text blocks runs.
        /// </summary>
        public ICommand SetExposureCmd
        {
            get => (ICommand)GetValue(SetExposureCmdProperty);
            set => SetValue(SetExposureCmdProperty, value);
        }

        public ICommand SetExposureValueCmd
        {
            get => (ICommand)GetValue(SetExposureValueCmdProperty);
            set => SetValue(SetExposureValueCmdProperty, value);
        }

        public ICommand SetFocusCmd
        {
            get => (ICommand)GetValue(SetFocusCmdProperty);
            set => SetValue(SetFocusCmdProperty, value);
        }

        /// <summary>
        /// Checks the DataContext's SetExposureCmd with argument false, then runs it only if the
        /// command agrees. If DataContext is not a RayfinControlVM, the as cast gives null. The
        /// null-conditional then turns the comparison into null == true, which is false, so the
        /// click is ignored.
        /// </summary>
        private void AETextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as RayfinControlVM;
            // Comparing the nullable result to true makes both null and false skip execution. The
            // same argument goes to CanExecute and Execute, so the check matches the action that
            // runs.
            if (vm?.SetExposureCmd.CanExecute(false) == true)
            {
                vm?.SetExposureCmd.Execute(false);
            }
        }


		/// <summary>
		/// Mirrors the handler above but passes true. The two clicks reach the same command and
		/// differ only in this boolean.
		/// </summary>
		private void METextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as RayfinControlVM;
            if (vm?.SetExposureCmd.CanExecute(true) == true)
            {
                vm?.SetExposureCmd.Execute(true);
            }
        }

        /// <summary>
        /// Follows the same pattern against SetFocusCmd, passing false.
        /// </summary>
        private void AFTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as RayfinControlVM;
            if (vm?.SetFocusCmd.CanExecute(false) == true)
            {
                vm?.SetFocusCmd.Execute(false);
            }
        }

		/// <summary>
		/// Passes true to SetFocusCmd. No handler here writes FocusValue or ExposureValue itself;
		/// changes go only through these commands.
		/// </summary>
		private void MFTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var vm = this.DataContext as RayfinControlVM;
            if (vm?.SetFocusCmd.CanExecute(true) == true)
            {
                vm?.SetFocusCmd.Execute(true);
            }
		}

		public ICommand ShutterDownCmd
		{
			get => (ICommand)GetValue(ShutterDownCmdProperty);
			set => SetValue(ShutterDownCmdProperty, value);
		}

		public ICommand ShutterUpCmd
		{
			get => (ICommand)GetValue(ShutterUpCmdProperty);
			set => SetValue(ShutterUpCmdProperty, value);
		}

		public ICommand ShutterLimitDownCmd
		{
			get => (ICommand)GetValue(ShutterLimitDownCmdProperty);
			set => SetValue(ShutterLimitDownCmdProperty, value);
		}

		public ICommand ShutterLimitUpCmd
		{
			get => (ICommand)GetValue(ShutterLimitUpCmdProperty);
			set => SetValue(ShutterLimitUpCmdProperty, value);
		}

		public ICommand SetShutterLimitCmd
		{
			get => (ICommand)GetValue(SetShutterLimitCmdProperty);
			set => SetValue(SetShutterLimitCmdProperty, value);
		}

		public ICommand ResetShutterLimitCmd
		{
			get => (ICommand)GetValue(ResetShutterLimitCmdProperty);
			set => SetValue(ResetShutterLimitCmdProperty, value);
		}

		/// <summary>
		/// Start and stop are bound as two separate commands, while the laser further down uses a
		/// single toggle command.
		/// </summary>
		public ICommand StartRDICmd
		{
			get => (ICommand)GetValue(StartRDICmdProperty);
			set => SetValue(StartRDICmdProperty, value);
		}

		public ICommand StopRDICmd
		{
			get => (ICommand)GetValue(StopRDICmdProperty);
			set => SetValue(StopRDICmdProperty, value);
		}

		public ICommand TakeStillCmd
		{
			get => (ICommand)GetValue(TakeStillCmdProperty);
			set => SetValue(TakeStillCmdProperty, value);
		}

		public ICommand SetLampCmd
		{
			get => (ICommand)GetValue(SetLampCmdProperty);
			set => SetValue(SetLampCmdProperty, value);
		}

		public ICommand ToggleLaserCmd
		{
			get => (ICommand)GetValue(ToggleLaserCmdProperty);
			set => SetValue(ToggleLaserCmdProperty, value);
		}

		public ICommand SetStrobeCmd
		{
			get => (ICommand)GetValue(SetStrobeCmdProperty);
			set => SetValue(SetStrobeCmdProperty, value);
		}
		public ICommand ZoomInCmd
		{
			get => (ICommand)GetValue(ZoomInCmdProperty);
			set => SetValue(ZoomInCmdProperty, value);
		}

		public ICommand ZoomOutCmd
		{
			get => (ICommand)GetValue(ZoomOutCmdProperty);
			set => SetValue(ZoomOutCmdProperty, value);
		}

		#endregion

		#region Public Fields

		/// <summary>
		/// Each registration passes the wrapper name through nameof, so renaming a wrapper renames
		/// the property with it. Registering a second property of the same name on this owner type
		/// throws during type initialization. No metadata is given, so command slots default to
		/// null and bindings default to one-way.
		/// </summary>
		public static readonly DependencyProperty ExposureDownCmdProperty = DependencyProperty.Register(nameof(ExposureDownCmd), typeof(ICommand), typeof(RayfinControls));

        public static readonly DependencyProperty ExposureUpCmdProperty = DependencyProperty.Register(nameof(ExposureUpCmd), typeof(ICommand), typeof(RayfinControls));


        public static readonly DependencyProperty ExposureStopsDownCmdProperty = DependencyProperty.Register(nameof(ExposureStopsDownCmd), typeof(ICommand), typeof(RayfinControls));
        public static readonly DependencyProperty ExposureStopsUpCmdProperty = DependencyProperty.Register(nameof(ExposureStopsUpCmd), typeof(ICommand), typeof(RayfinControls));

        public static readonly DependencyProperty FocusFarCmdProperty = DependencyProperty.Register(nameof(FocusFarCmd), typeof(ICommand), typeof(RayfinControls));

        public static readonly DependencyProperty FocusNearCmdProperty = DependencyProperty.Register(nameof(FocusNearCmd), typeof(ICommand), typeof(RayfinControls));

        public static readonly DependencyProperty FocusFarFasterCmdProperty = DependencyProperty.Register(nameof(FocusFarFasterCmd), typeof(ICommand), typeof(RayfinControls));

        public static readonly DependencyProperty FocusNearFasterCmdProperty = DependencyProperty.Register(nameof(FocusNearFasterCmd), typeof(ICommand), typeof(RayfinControls));
        public static readonly DependencyProperty AFLimitCmdProperty = DependencyProperty.Register(nameof(AFLimitCmd), typeof(ICommand), typeof(RayfinControls));

        public static readonly DependencyProperty ISODownCmdProperty = DependencyProperty.Register(nameof(ISODownCmd), typeof(ICommand), typeof(RayfinControls));
        public static readonly DependencyProperty ISOUpCmdProperty = DependencyProperty.Register(nameof(ISOUpCmd), typeof(ICommand), typeof(RayfinControls));

        /// <summary>
        /// The metadata here only sets the default. No change callback is attached, so toggling
        /// IsSynced runs no code in this class.
        /// </summary>
        public static readonly DependencyProperty IsSyncedProperty = DependencyProperty.Register(nameof(IsSynced), typeof(bool), typeof(RayfinControls), new PropertyMetadata(false));

        public static readonly DependencyProperty SetExposureCmdProperty = DependencyProperty.Register(nameof(SetExposureCmd), typeof(ICommand), typeof(RayfinControls));
        public static readonly DependencyProperty SetExposureValueCmdProperty = DependencyProperty.Register(nameof(SetExposureValueCmd), typeof(ICommand), typeof(RayfinControls));
        public static readonly DependencyProperty SetFocusCmdProperty = DependencyProperty.Register(nameof(SetFocusCmd), typeof(ICommand), typeof(RayfinControls));

		/// <summary>
		/// Shutter, limit, still, lamp, laser, strobe and zoom slots follow the same bare
		/// registration as the other command properties, with a null default and no callbacks.
		/// </summary>
		public static readonly DependencyProperty ShutterDownCmdProperty = DependencyProperty.Register(nameof(ShutterDownCmd), typeof(ICommand), typeof(RayfinControls));
		public static readonly DependencyProperty ShutterUpCmdProperty = DependencyProperty.Register(nameof(ShutterUpCmd), typeof(ICommand), typeof(RayfinControls));

		public static readonly DependencyProperty ShutterLimitDownCmdProperty = DependencyProperty.Register(nameof(ShutterLimitDownCmd), typeof(ICommand), typeof(RayfinControls));
		public static readonly DependencyProperty ShutterLimitUpCmdProperty = DependencyProperty.Register(nameof(ShutterLimitUpCmd), typeof(ICommand), typeof(RayfinControls));

		public static readonly DependencyProperty SetShutterLimitCmdProperty = DependencyProperty.Register(nameof(SetShutterLimitCmd), typeof(ICommand), typeof(RayfinControls));
		public static readonly DependencyProperty ResetShutterLimitCmdProperty = DependencyProperty.Register(nameof(ResetShutterLimitCmd), typeof(ICommand), typeof(RayfinControls));

		public static readonly DependencyProperty StartRDICmdProperty = DependencyProperty.Register(nameof(StartRDICmd), typeof(ICommand), typeof(RayfinControls));
		public static readonly DependencyProperty StopRDICmdProperty = DependencyProperty.Register(nameof(StopRDICmd), typeof(ICommand), typeof(RayfinControls));

		public static readonly DependencyProperty TakeStillCmdProperty = DependencyProperty.Register(nameof(TakeStillCmd), typeof(ICommand), typeof(RayfinControls));

		public static readonly DependencyProperty SetLampCmdProperty = DependencyProperty.Register(nameof(SetLampCmd), typeof(ICommand), typeof(RayfinControls));

		public static readonly DependencyProperty ToggleLaserCmdProperty = DependencyProperty.Register(nameof(ToggleLaserCmd), typeof(ICommand), typeof(RayfinControls));

		public static readonly DependencyProperty SetStrobeCmdProperty = DependencyProperty.Register(nameof(SetStrobeCmd), typeof(ICommand), typeof(RayfinControls));
		public static readonly DependencyProperty ZoomInCmdProperty = DependencyProperty.Register(nameof(ZoomInCmd), typeof(ICommand), typeof(RayfinControls));
		public static readonly DependencyProperty ZoomOutCmdProperty = DependencyProperty.Register(nameof(ZoomOutCmd), typeof(ICommand), typeof(RayfinControls));

		/// <summary>
		/// The value properties are registered last. Static fields are initialized in textual order
		/// before any instance exists, so their position does not matter. These typeof arguments
		/// fix the types that the wrappers above unbox.
		/// </summary>
		public static readonly DependencyProperty ExposureValueProperty = DependencyProperty.Register(nameof(ExposureValue), typeof(float), typeof(RayfinControls));
        public static readonly DependencyProperty ExposureStopsProperty = DependencyProperty.Register(nameof(ExposureStops), typeof(int), typeof(RayfinControls));

        /// <summary>
        /// A direct SetValue with a boxed int would throw, because a dependency property checks
        /// that a value matches its registered type. A binding source that supplies int must
        /// therefore be converted by the binding.
        /// </summary>
        public static readonly DependencyProperty ShutterSpeedProperty = DependencyProperty.Register(nameof(ShutterSpeed), typeof(long), typeof(RayfinControls));

        public static readonly DependencyProperty ISOProperty = DependencyProperty.Register(nameof(ISO), typeof(int), typeof(RayfinControls));

        /// <summary>
        /// Like ExposureValue, FocusValue has no coercion or validation callback, so any float is
        /// stored as given, including negatives or NaN.
        /// </summary>
        public static readonly DependencyProperty FocusValueProperty = DependencyProperty.Register(nameof(FocusValue), typeof(float), typeof(RayfinControls));
		#endregion
	}
}
