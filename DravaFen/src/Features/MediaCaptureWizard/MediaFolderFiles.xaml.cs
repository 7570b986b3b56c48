/*
 * Code-behind for a user control with text boxes for a base directory, a directory template and a
 * file name template, plus bindable flags. Loading the control, or any text change in one of the
 * three boxes, reruns the validity check. That check waits briefly and then sets IsValid to true
 * only when none of the three boxes has a WPF validation error. The other dependency properties
 * only hold values for the XAML to bind to.
 */
using SymeBex.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace DravaFen.Features.MediaCaptureWizard
{
  /// <summary>
  /// Interaction logic for MediaFolderFiles.xaml
  /// </summary>
  public partial class MediaFolderFiles : UserControl
  {
    public MediaFolderFiles()
    {
      // Subscribed before InitializeComponent, but the handler runs only once the control has
      // loaded and the named boxes exist.
      Loaded += async (_, __) =>
        await SetIsValidAsync();

      InitializeComponent();

      // The TextChanged handlers are attached after InitializeComponent, because that call creates
      // the named text boxes.
      TxtBaseDirectoryFullName
        .TextChanged += async (_, __) =>
          await SetIsValidAsync();

      TxtDirectoryTemplate
        .TextChanged += async (_, __) =>
          await SetIsValidAsync();
      
      TxtFilenameTemplate
        .TextChanged += async (_, __) =>
          await SetIsValidAsync();
    }

    public bool CanChangeRecord
    {
      get
      {
        return (bool)GetValue(CanChangeRecordProperty);
      }
      set
      {
        SetValue(CanChangeRecordProperty, value);
      }
    }

    public bool ShowData
    {
      get
      {
        return (bool)GetValue(ShowDataProperty);
      }
      set
      {
        SetValue(ShowDataProperty, value);
      }
    }

    public bool ShowRecording
    {
      get
      {
        return (bool)GetValue(ShowRecordingProperty);
      }
      set
      {
        SetValue(ShowRecordingProperty, value);
      }
    }

    public bool ShowStills
    {
      get
      {
        return (bool)GetValue(ShowStillsProperty);
      }
      set
      {
        SetValue(ShowStillsProperty, value);
      }
    }

    public bool IsValid
    {
      get
      {
        return (bool)GetValue(IsValidProperty);
      }
      set
      {
        SetValue(IsValidProperty, value);
      }
    }

    /// <summary>
    /// Each change starts its own delayed check. None of these checks is cancelled, and each writes
    /// IsValid when its delay ends.
    /// </summary>
    private async Task SetIsValidAsync()
    {
      // Debounce to allow the controls to create the validation error.
      await Task.Delay(250);

      // IsValid is the AND of the three error counts being zero, so an error on any one box makes
      // it false.
      IsValid =

        Validation
          .GetErrors(TxtBaseDirectoryFullName)
          .Count == 0 &&
        
        Validation
          .GetErrors(TxtDirectoryTemplate)
          .Count == 0 &&
        
        Validation
          .GetErrors(TxtFilenameTemplate)
          .Count == 0;
    }

    /// <summary>
    /// Defaults to true until a binding or caller sets it.
    /// </summary>
    public static readonly DependencyProperty CanChangeRecordProperty =
      DependencyProperty.Register(
      "CanChangeRecord",
      typeof(bool),
      typeof(MediaFolderFiles),
      new PropertyMetadata(true));

    /// <summary>
    /// ShowData, ShowRecording and ShowStills all default to true.
    /// </summary>
    public static readonly DependencyProperty ShowDataProperty =
      DependencyProperty.Register(
      "ShowData",
      typeof(bool),
      typeof(MediaFolderFiles),
      new PropertyMetadata(true));

    public static readonly DependencyProperty ShowRecordingProperty =
      DependencyProperty.Register(
      "ShowRecording",
      typeof(bool),
      typeof(MediaFolderFiles),
      new PropertyMetadata(true));

    public static readonly DependencyProperty ShowStillsProperty =
      DependencyProperty.Register(
      "ShowStills",
      typeof(bool),
      typeof(MediaFolderFiles),
      new PropertyMetadata(true));

    /// <summary>
    /// Starts false and becomes true only after a delayed check finds no errors.
    /// </summary>
    public static readonly DependencyProperty IsValidProperty =
      DependencyProperty.Register(
      "IsValid",
      typeof(bool),
      typeof(MediaFolderFiles),
      new PropertyMetadata(false));
  }
}
