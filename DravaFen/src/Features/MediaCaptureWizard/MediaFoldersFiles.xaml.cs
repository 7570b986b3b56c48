/*
 * Code-behind for a user control that exposes four boolean dependency properties, all defaulting
 * to true, for its XAML to bind to. Unlike MediaFolderFiles, it has no validation logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.MediaCaptureWizard
{
  /// <summary>
  /// Interaction logic for MediaFoldersFiles.xaml
  /// </summary>
  public partial class MediaFoldersFiles : UserControl
  {
    public MediaFoldersFiles()
    {
      InitializeComponent();
    }

    /// <summary>
    /// The wrapper properties read and write through the registered dependency properties, so
    /// values set by bindings or styles show up here.
    /// </summary>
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

    /// <summary>
    /// Registered with MediaFoldersFiles as owner, apart from the same-named properties on
    /// MediaFolderFiles, so each control keeps its own values.
    /// </summary>
    public static readonly DependencyProperty CanChangeRecordProperty =
      DependencyProperty.Register(
      "CanChangeRecord",
      typeof(bool),
      typeof(MediaFoldersFiles),
      new PropertyMetadata(true));

    public static readonly DependencyProperty ShowDataProperty =
      DependencyProperty.Register(
      "ShowData",
      typeof(bool),
      typeof(MediaFoldersFiles),
      new PropertyMetadata(true));

    public static readonly DependencyProperty ShowRecordingProperty =
      DependencyProperty.Register(
      "ShowRecording",
      typeof(bool),
      typeof(MediaFoldersFiles),
      new PropertyMetadata(true));

    public static readonly DependencyProperty ShowStillsProperty =
      DependencyProperty.Register(
      "ShowStills",
      typeof(bool),
      typeof(MediaFoldersFiles),
      new PropertyMetadata(true));
  }
}
