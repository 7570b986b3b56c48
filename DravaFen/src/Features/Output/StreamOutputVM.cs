/*
 * Exposes StreamOutput to WPF binding. The constructor subscribes to StreamOutput's
 * SelectedOutputChanged and IsStartedChanged events, which keep SelectedOutput and IsStarted here
 * in step with it. Setting SelectedOutput from the UI writes back into StreamOutput, and the two
 * commands forward to its StartAsync and StopAsync.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows;
using System.Collections.Generic;

namespace DravaFen.Features.Output
{
  /// <summary>
  /// Mirrors StreamOutput state for binding; the output's events drive IsStarted and SelectedOutput
  /// here.
  /// </summary>
  public class StreamOutputVM : ObservableObject
  {
    private readonly StreamOutput streamOutput;

    private bool isStarted;

    private object selectedOutput;

    private RelayCommand startCmd;

    private RelayCommand stopCmd;

    public StreamOutputVM(StreamOutput streamOutput)
    {
      this.streamOutput = streamOutput;

      streamOutput.SelectedOutputChanged += StreamOutput_SelectedOutputChanged;

      // IEnumerable covariance lets the IStreamOutput sequence be exposed as objects.
      Outputs = streamOutput.Outputs;

      Inputs = streamOutput.Inputs;

      streamOutput.IsStartedChanged += StreamOutput_IsStartedChanged;
    }

    public IEnumerable<object> Inputs { get; }

    /// <summary>
    /// The setter is private, so this changes only when StreamOutput raises IsStartedChanged.
    /// </summary>
    public bool IsStarted {
      get
      {
        return isStarted;
      }
      private set
      {
        Set(ref isStarted, value);
      }
    }

    public IEnumerable<object> Outputs { get; }

    public object SelectedOutput
    {
      get
      {
        return selectedOutput;
      }
      // A value that is not an IStreamOutput reaches StreamOutput as null, so its StartAsync then
      // starts nothing.
      set
      {
        // Setting it here also changes StreamOutput's selection.
        if (Set(ref selectedOutput, value))
          streamOutput.SelectedOutput = value as IStreamOutput;
      }
    }

    public RelayCommand StartCmd
    {
      get
      {
        // Created once on first get and reused afterwards.
        return startCmd ??
          (startCmd = new RelayCommand(async () =>
          {
            await streamOutput.StartAsync();
          }));
      }
    }

    public RelayCommand StopCmd
    {
      get
      {
        return stopCmd ??
          (stopCmd = new RelayCommand(async () =>
          {
            await streamOutput.StopAsync();
          }));
      }
    }

    private void StreamOutput_IsStartedChanged(object sender, bool e)
    {
      IsStarted = e;
    }

    private void StreamOutput_SelectedOutputChanged(object sender, object e)
    {
      // The echo from this VM's own setter stops here, because Set returns false for an equal
      // value.
      SelectedOutput = e;
    }
  }
}
