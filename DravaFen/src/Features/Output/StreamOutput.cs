/*
 * Coordinates a set of stream outputs and inputs, holding the selected input and the selected
 * output. Starting first stops every output that reports itself started, then starts the selected
 * output with the selected input. IsStarted mirrors whichever output last raised IsStartedChanged.
 * The setters for IsStarted, SelectedInput and SelectedOutput raise their events only when the
 * value actually changes.
 */
using SoldeNia.Standard.Enum;
using System.Drawing;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.Output
{
  public class StreamOutput : IStreamConfiguration
  {
    private bool isStarted;

    private object selectedInput;

    private IStreamOutput selectedOutput;

    public StreamOutput(
      IEnumerable<IStreamOutput> outputs,
      IEnumerable<object> inputs)
    {
      Outputs = outputs;

      Inputs = inputs;

      // Every output's IsStartedChanged is routed here, so any output, selected or not, can change
      // IsStarted.
      foreach (var output in outputs)
      {
        output.IsStartedChanged += Item_IsStartedChanged;
      }
    }

    public event EventHandler<bool> IsStartedChanged;

    public event EventHandler<object> SelectedInputChanged;

    public event EventHandler<IStreamOutput> SelectedOutputChanged;

    /// <summary>
    /// Bit-rate choices, highest first. JsonIgnore keeps these option lists out of serialized
    /// settings.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<int> BitRates { get; } =
        new int[] { 5120, 4096, 2048, 1024, 768, 512, 256, 128, 64, 32, 16 };

    [JsonIgnore]
    public IEnumerable<double> FrameRates { get; } =
        new double[] { 0, 30, 29.97, 20, 15, 5 };

    /// <summary>
    /// Marked virtual so a subclass can offer its own list. The first entry is an empty 0 x 0 Size.
    /// </summary>
    [JsonIgnore]
    public virtual IEnumerable<Size> Resolutions { get; } =
        new Size[] {
          new Size(),
          new Size(1920, 1080),
          new Size(1280, 720),
          new Size(720, 480),
          new Size(320, 240)
        };

    public IEnumerable<object> Inputs { get; }

    public bool IsStarted { 
      get
      {
        return isStarted;
      }
      private set
      {
        if (isStarted == value)
        {
          return;
        }

        isStarted = value;

        IsStartedChanged?.Invoke(
          this, value);
      }
    }

    public IEnumerable<IStreamOutput> Outputs { get; }

    public object SelectedInput
    {
      get
      {
        return selectedInput;
      }
      set
      {
        // For object this is reference equality, so assigning the same instance again raises no
        // event.
        if (selectedInput == value)
        {
          return;
        }

        selectedInput = value;

        SelectedInputChanged?.Invoke(
          this, value);
      }
    }

    public IStreamOutput SelectedOutput
    {
      get
      {
        return selectedOutput;
      }
      set
      {
        if (selectedOutput == value)
        {
          return;
        }

        selectedOutput = value;

        SelectedOutputChanged?.Invoke(
          this, value);
      }
    }

    public async Task StartAsync()
    {
      // The Where query is deferred and is evaluated as the loop runs. Each StopAsync is awaited
      // before the next output is checked.
      var outputs =
        Outputs.Where(output => output.IsStarted);

      foreach (var output in outputs)
      {
        await output.StopAsync();
      }

      // No selection means nothing starts.
      await (SelectedOutput?.StartAsync(SelectedInput) ?? Task.CompletedTask);
    }

    public async Task StopAsync()
    {
      // Nothing to stop if no output is selected.
      await (SelectedOutput?.StopAsync() ?? Task.CompletedTask);
    }

    private void Item_IsStartedChanged(object sender, bool e)
    {
      // With several outputs, the latest event wins. If the outputs raise their events, a restart
      // through StartAsync drives IsStarted to false and then back to true.
      IsStarted = e;
    }
  }
}
