/*
 * Wraps an encoder that sends a preview input out over SRT. StartAsync hands the encoder a
 * callback that reads Address, along with the input's media object. It keeps the returned
 * transport and marks the output started. StopAsync stops that transport and clears the flag, so
 * it must follow a completed StartAsync.
 */
using SoldeNia.Standard.Enum;
using System.Text.Json.Serialization;
using SymeBex.DVR.Models;
using SymeBex.FenreRia.Interfaces;
using System.Threading.Tasks;
using System;

namespace DravaFen.Features.Output
{
  public class InspectorSRTOutput
  {
    private readonly IEncoder srt;

    private string address;

    private bool isStarted;

    private ITransport transport;

    public InspectorSRTOutput(IEncoder srt)
    {
      this.srt = srt;
    }

    public string Address
    {
      get
      {
        return address;
      }
      set
      {
        if (address == value)
        {
          return;
        }

        address = value;
      }
    }

    public bool IsStarted
    {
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
      }
    }

    /// <summary>
    /// JsonIgnore keeps this fixed value out of serialized data.
    /// </summary>
    [JsonIgnore]
    public TransmissionTypes TransmissionType
    {
      get
      {
        return TransmissionTypes.SRT;
      }
    }

    public async Task StartAsync(IPreviewInput input)
    {
      if (input is null)
      {
        throw new ArgumentNullException(nameof(input));
      }

      // Address is passed as a delegate, so each time the encoder invokes it, it reads the
      // property's value at that moment.
      transport = await srt.StartAsync(() => Address, input.GetMObject());

      IsStarted = true;
    }

    public async Task StopAsync()
    {
      // transport stays null until StartAsync completes, so calling this first throws a
      // NullReferenceException.
      await transport.StopAsync();

      IsStarted = false;
    }

    public override string ToString()
    {
      return TransmissionType.ToString();
    }
  }
}
