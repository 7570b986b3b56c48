using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace SymeBex.FenreRia.Controls;

public partial class OutputWindow : Window
{
	#region Fields

	/// <summary>
	/// Window centre in whole pixels, used to decide which screen the window is on.
	/// </summary>
	private System.Drawing.Point center;
	private bool hasFocus;

	#endregion

	#region Constructors

	/// <summary>
	/// Application.Current.MainWindow must already exist, or subscribing to its event throws.
	/// </summary>
	public OutputWindow()
	{
		InitializeComponent();

		// Close this if the main window is closing
		System.Windows.Application.Current.MainWindow.Closing += MainWindow_Closing;

		// Capture new screen position when moving windows
		this.LocationChanged += (_, __) => { this.center = new System.Drawing.Point((int)this.Left + ((int)this.Width / 2), (int)this.Top + ((int)this.Height / 2)); SetMyScreen(); };
	}

	#endregion

	#region Properties

	/// <summary>
	/// Stays null until the window first moves and its centre lands inside a screen.
	/// </summary>
	public string MyScreen { get; private set; }

	#endregion

	#region Events

	/// <summary>
	/// Raised only when the window is closed while it has focus; see Window_Closing.
	/// </summary>
	public event EventHandler UserClosed;

	#endregion

	#region Methods

	/// <summary>
	/// Returns null when MyScreen is null or that display is no longer connected.
	/// </summary>
	public Screen GetMyScreen()
	{
		return Screen.AllScreens.FirstOrDefault(s => s.DeviceName == this.MyScreen);
	}

	public void MoveToScreen(string screenName)
	{
		Screen screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == screenName);
		// An unknown or disconnected device name leaves the window where it is.
		if(screen == null) return; // Nothing to do

		MoveToScreen(screen);
	}

	/// <summary>
	/// The window is restored first so its position can change, then maximized again on the target
	/// screen.
	/// </summary>
	public void MoveToScreen(Screen screen)
	{
		WindowState = WindowState.Normal;

		this.Left = screen.WorkingArea.Left;
		this.Top = screen.WorkingArea.Top;

		WindowState = WindowState.Maximized;
	}

	private void MainWindow_Closing(object sender, CancelEventArgs e) => this.Close();

	private void Window_MouseUp(object sender, MouseButtonEventArgs e)
	{
		// Each click toggles between a bordered window and borderless full screen.
		if(WindowStyle == WindowStyle.None) WindowStyle = WindowStyle.SingleBorderWindow;
		else
		{
			// The window is hidden while the style changes and maximized again afterwards so it
			// fills the whole screen without a border.
			WindowState = WindowState.Normal;
			Hide();
			WindowStyle = WindowStyle.None;
			Show();
			WindowState = WindowState.Maximized;
		}
	}

	/// <summary>
	/// If the centre is on no screen, the previous MyScreen value is kept.
	/// </summary>
	private void SetMyScreen()
	{
		foreach(var screen in Screen.AllScreens)
		{
			if(screen.Bounds.Contains(this.center))
			{
				this.MyScreen = screen.DeviceName;
			}
		}
	}

	private void Window_Closing(object sender, CancelEventArgs e)
	{
		// We only want UserClosed to fire when the Output Window is closed by the user
		// Some window activations take place when the user is not present, e.g.
		// At program start when the Output Window gets focus on creation
		// And at program close time when primary window closes
		if(hasFocus)
		{
			UserClosed?.Invoke(this, System.EventArgs.Empty);
		}
	}

	private void Window_GotFocus(object sender, System.EventArgs e)
	{
		hasFocus = true;
	}

	private void Window_LostFocus(object sender, System.EventArgs e)
	{
		hasFocus = false;
	}

	#endregion
}
