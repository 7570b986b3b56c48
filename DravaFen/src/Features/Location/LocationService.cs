/*
 * Turns latitude and longitude values from parsed data definitions into decimal degrees, keeps a
 * short history and publishes the newest position as text. A DataDefined event is ignored if less
 * than a minute has passed since the last accepted entry, or if any of the four coordinate keys is
 * missing. Accepted positions go into a queue capped at ten. The Location string is set through
 * the dispatcher so bindings see the change.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Features.DefinedData;
using SymeBex.Interfaces;
using System.Globalization;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Location
{
  public class LocationService : ObservableObject
  {
    private const int MaxLocations = 10;

    private const int MinutesBetweenEntries = 1;

    private readonly IDispatcher dispatcher;

    private string location;

    /// <summary>
    /// MinValue lets the first event pass the rate check.
    /// </summary>
    private DateTime lastEntry = DateTime.MinValue;

    public Queue<Tuple<double, double>> Locations { get; } =
      new();

    public LocationService(
      IDataDefinitionParsingService exifParsingService,
      IDispatcher dispatcher)
    {
      exifParsingService.DataDefined += ExifParsingService_DataDefined;

      this.dispatcher = dispatcher;
    }

    public string Location
    {
      get
      {
        return location;
      }
      private set
      {
        Set(ref location, value);
      }
    }

    /// <summary>
    /// Splits a value into whole degrees and minutes. N or S takes 2 degree digits (ddmm.mmmm) and
    /// any other hemisphere takes 3. For example, 4807.038 with N gives 48 + 7.038 / 60 = 48.1173,
    /// and with S gives -48.1173.
    /// </summary>
    public static double NmeaToDecimalDegrees(string nmeaValue, string hemisphere)
    {
      // Validate input
      if (
        string.IsNullOrWhiteSpace(nmeaValue) ||
        string.IsNullOrWhiteSpace(hemisphere))
      {
        throw new ArgumentException("Invalid NMEA input.");
      }
  
      // Separate degrees and minutes
      int degreeDigits =
        hemisphere == "N" || hemisphere == "S" ? 2 : 3;

      // A value shorter than the degree digits, or one with non-numeric text, throws here, and the
      // event handler does not catch it.
      double degrees = double.Parse(nmeaValue.Substring(0, degreeDigits), CultureInfo.InvariantCulture);

      double minutes = double.Parse(nmeaValue.Substring(degreeDigits), CultureInfo.InvariantCulture);

      // Convert to decimal degrees
      double decimalDegrees = degrees + minutes / 60.0;

      // Handle hemisphere (S/W are negative)
      if (hemisphere == "S" || hemisphere == "W")
      {
        decimalDegrees *= -1;
      }

      return decimalDegrees;
    }

    private void ExifParsingService_DataDefined(object sender, Dictionary<string, string> e)
    {
      if ((DateTime.Now - lastEntry).TotalMinutes < MinutesBetweenEntries)
      {
        return;
      }

      if (
        !e.ContainsKey("Latitude") ||
        !e.ContainsKey("Longitude") ||
        !e.ContainsKey("LatitudeRef") ||
        !e.ContainsKey("LongitudeRef"))
      {
        return;
      }
      
      double lat = NmeaToDecimalDegrees(e["Latitude"], e["LatitudeRef"]);

      double lon = NmeaToDecimalDegrees(e["Longitude"], e["LongitudeRef"]);

      // Dequeuing before enqueuing keeps the queue at no more than MaxLocations entries.
      if (Locations.Count >= MaxLocations)
      {
        Locations.Dequeue();
      }

      // lastEntry is set only after both coordinates parse, so a failed parse does not start the
      // one-minute wait.
      lastEntry = DateTime.Now;

      // The Location setter raises a property change, so it runs on the dispatcher, while the
      // queue is updated on the calling thread.
      dispatcher.Invoke(() => Location = $"{lat:F6}, {lon:F6}");

      Locations.Enqueue(new(lat, lon));
    }
  }
}
