/*
 * Keeps a live table of GPS and distance EXIF values, fed by the parsing service's DataDefined
 * events. When an image is saved, it stamps these values into the file along with date, software
 * and optional flash tags. Each stored value has a timestamp, and a one-second timer resets any
 * value older than ten seconds to its default, so stale readings stop being written. Defaults
 * carry DateTime.MaxValue and therefore never expire. The event handler, the timer and WriteTags
 * all run under tagLock, because the timer fires on a thread-pool thread.
 */
using ExifLibrary;
using ExifLibrary.MathEx;
using SoldeNia.Core.Features.DefinedData;
using SymeBex.Extras;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Timers;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Services;

public class ExifService
{
    /// <summary>
    /// Evaluated each time an image is written, not once at construction.
    /// </summary>
    private readonly Func<bool> isFlashEnabled;
    private readonly Timer cleanupTimer = new Timer(1000);
    /// <summary>
    /// Records when each tag was last set; the cleanup timer compares these times against ttl.
    /// </summary>
    private readonly Dictionary<ExifTag, DateTime> tagTimestamps = new Dictionary<ExifTag, DateTime>();
    private readonly TimeSpan ttl = TimeSpan.FromSeconds(10);
    private readonly object tagLock = new object();


    /// <summary>
    /// Values are strings, doubles or (uint, uint, float) coordinate triples, and WriteTags chooses
    /// the EXIF form from the runtime type.
    /// </summary>
    public ObservableDictionary<ExifTag, object> Tags { get; } = new ObservableDictionary<ExifTag, object>();

    public ExifService(IDataDefinitionParsingService exifParsingService, Func<bool> isFlashEnabled)
    {
        exifParsingService.DataDefined += ExifParsingService_DataDefined;

        // These defaults are seeded before the timer starts, so every tracked tag has a value and
        // a timestamp from the outset.
        SetTagDefault(ExifTag.GPSLatitude);
        SetTagDefault(ExifTag.GPSLatitudeRef);
        SetTagDefault(ExifTag.GPSLongitude);
        SetTagDefault(ExifTag.GPSLongitudeRef);
        SetTagDefault(ExifTag.GPSAltitude);
        SetTagDefault(ExifTag.GPSAltitudeRef);

        //Subject distance
        SetTagDefault(ExifTag.SubjectDistance);

        this.isFlashEnabled = isFlashEnabled;
        cleanupTimer.Elapsed += CleanupTimer_Elapsed;
        cleanupTimer.Start();
    }

    public async Task WriteFileWithExifAsync(string path, Stream stream, DateTime dateTime)
    {
        // Creates the target folder if it is missing, before the image is decoded and saved.
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Directory.Exists)
        {
            fileInfo.Directory.Create();
        }

        var imagefile = await ImageFile.FromStreamAsync(stream);

        await WriteFileWithExifAsync(path, imagefile, dateTime);
    }

    public async Task WriteFileWithExifAsync(string path, ImageFile file, DateTime dateTime)
    {
        // Tags are written into the in-memory image before it is saved to path.
        WriteTags(file, dateTime);

        await file.SaveAsync(path);
    }

    private void CleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        lock (tagLock)
        {
            // Example: a tag set at 12:00:00 is older than ttl from 12:00:10 on, so the next tick
            // resets it. Default entries stamped with MaxValue never qualify.
            var filteredDict = tagTimestamps.Where(d => d.Value < DateTime.Now - ttl).ToList();

            if (filteredDict.Any())
            {
                foreach (var d in filteredDict)
                {
                    SetTagDefault(d.Key);
                }
            }
        }
    }

    /// <summary>
    /// Maps incoming field names to EXIF tags. Unknown names are ignored, and a number that fails
    /// to parse leaves the previous value in place.
    /// </summary>
    private void ExifParsingService_DataDefined(object sender, Dictionary<string, string> e)
    {
        lock (tagLock)
        foreach (var o in e)
        {
            switch (o.Key)
            {
                // Depth takes precedence over OrthometricHeight. Both write GPSAltitude, but
                // OrthometricHeight is skipped whenever the same batch also contains Depth,
                // whatever the order.
                case "Depth":
                    {
                        if (!double.TryParse(o.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                            continue;
                        SetTag(ExifTag.GPSAltitude, result);
                        break;
                    }
                case "OrthometricHeight":
                    {
                        if (e.ContainsKey("Depth") || !double.TryParse(o.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                            continue;
                        SetTag(ExifTag.GPSAltitude, result);
                        break;
                    }
                case "Latitude":
                    SetTag(ExifTag.GPSLatitude, GPSCoordinateFromDouble(o.Value));
                    break;
                case "LatitudeRef":
                    SetTag(ExifTag.GPSLatitudeRef, o.Value);
                    break;
                case "Longitude":
                    SetTag(ExifTag.GPSLongitude, GPSCoordinateFromDouble(o.Value));
                    break;
                case "LongitudeRef":
                    SetTag(ExifTag.GPSLongitudeRef, o.Value);
                    break;
                // All three names feed SubjectDistance, so if a batch holds several of them, the
                // last one enumerated wins.
                case "Altitude":
                case "AltitudeMeter":
                case "SubjectDistance":
                    if (double.TryParse(o.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result2))
                        SetTag(ExifTag.SubjectDistance, result2);
                    break;
            }
        }
    }

    private string GetTag(ExifTag tag)
    {
        if (Tags.ContainsKey(tag))
            return Tags[tag] as string;
        else return string.Empty;
    }

    private double GetDegrees(string value)
    {
        var match = Regex.Match(value, @"(\d?\d?\d)(\d\d)(?:\.(\d+))?");
        if (!match.Success) return 0;
        var minsAndSecs = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(match.Groups[3].Value))
            minsAndSecs += double.Parse("0." + match.Groups[3].Value, CultureInfo.InvariantCulture);
        return int.Parse(match.Groups[1].Value) + minsAndSecs / 60.0;
    }

    /// <summary>
    /// Splits a packed coordinate string into degrees, minutes and seconds. The two digits before
    /// the point are minutes, up to three digits before those are degrees, and the fraction counts
    /// as fractional minutes scaled to seconds. Example: "4807.038" gives (48, 7, 2.28) and
    /// "12330.5" gives (123, 30, 30). A string that does not match gives (0, 0, 0).
    /// </summary>
    private (uint, uint, float) GPSCoordinateFromDouble(string value)
    {
        // deg = integer
        // min = integer
        // sec = integer + decimal (if applicable)
        // output => (deg, min, sec)

        var match = Regex.Match(value, @"(\d?\d?\d)(\d\d)(?:\.(\d+))?");
        if (!match.Success)
            return default; // invalid input
        if (!uint.TryParse(match.Groups[1].Value, out var deg))
            return default; // invalid input
        if (!uint.TryParse(match.Groups[2].Value, out var min))
            return default; // invalid input
        var sec = 0f;
        if (!string.IsNullOrEmpty(match.Groups[3].Value) && float.TryParse("0." + match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out sec))
            sec *= 60.0f;

        return (deg, min, sec);
    }

    private (float, float, float) GPSCoordinateFromDouble_Old(string value)
    {
        // deg = integer
        // min = integer
        // sec = integer + decimal (if applicable)
        // output => (deg, min, sec)

        var match = Regex.Match(value, @"(\d?\d?\d)(\d\d)(?:\.(\d+))?");
        if (!match.Success)
            return default; // invalid input
        if (!int.TryParse(match.Groups[1].Value, out var deg))
            return default; // invalid input
        if (!int.TryParse(match.Groups[2].Value, out var min))
            return default; // invalid input
        var sec = 0f;
        if (!string.IsNullOrEmpty(match.Groups[3].Value) && float.TryParse("0." + match.Groups[3].Value, out sec))
            sec *= 60.0f;

        return (deg, min, sec);
    }

    /// <summary>
    /// Stamps the current time so that the cleanup timer can later expire the value.
    /// </summary>
    private void SetTag(ExifTag tag, object val)
    {
        if (Tags.ContainsKey(tag))
            Tags[tag] = val;
        else
            Tags.Add(tag, val);

        if (tagTimestamps.ContainsKey(tag))
            tagTimestamps[tag] = DateTime.Now;
        else
            tagTimestamps.Add(tag, DateTime.Now);
    }

    private void SetTagDefault(ExifTag tag)
    {
        // GPSAltitudeRef defaults to "1" and every other tag to "Undetected". WriteTags skips
        // "Undetected" but still writes the "1".
        var val = tag == ExifTag.GPSAltitudeRef ? "1" : "Undetected";
        if (Tags.ContainsKey(tag))
            Tags[tag] = val;
        else
            Tags.Add(tag, val);

        if (tagTimestamps.ContainsKey(tag))
            tagTimestamps[tag] = DateTime.MaxValue;
        else
            tagTimestamps.Add(tag, DateTime.MaxValue);
    }

    private void WriteTags(ImageFile f, DateTime dateTime)
    {
        var flash = isFlashEnabled();
        if (flash)
        {
            try
            { f.Properties.Set(ExifTag.Flash, flash ? "1" : "0"); }
            catch { }
        }

        // All date tags receive the capture time passed in. A failure in one of these four sets
        // skips the ones after it, but not the tag loop below.
        try
        {
            f.Properties.Set(ExifTag.DateTime, dateTime);
            f.Properties.Set(ExifTag.DateTimeDigitized, dateTime);
            f.Properties.Set(ExifTag.DateTimeOriginal, dateTime);
            f.Properties.Set(ExifTag.Software, "SoldeNia DVR+O");
        }
        catch { }

        lock (tagLock)
        foreach (var t in Tags)
        {
            var val = t.Value;
            if (val is string)
            {
                var strVal = val as string;
                // Placeholder values are filtered without regard to case, so a tag that never
                // received data is left out of the file.
                if (!string.IsNullOrEmpty(strVal) && strVal.ToLower() != "undetected")
                {
                    try
                    { f.Properties.Set(t.Key, strVal); }
                    catch { }
                }
            }
            // Each set has its own try, so a value the library rejects drops only that tag.
            if (val is double)
            {
                var doubleVal = (double)val;
                try
                { f.Properties.Set(t.Key, doubleVal); }
                catch { }
            }
            else if (val is ITuple && ((ITuple)val).Length == 3 && ((ITuple)val)[0] is float && ((ITuple)val)[1] is float && ((ITuple)val)[2] is float)
            {
                var triplet = ((float, float, float))val;
                try
                { f.Properties.Set(t.Key, triplet.Item1, triplet.Item2, triplet.Item3); }
                catch { }
            }
            else if (val is ITuple && ((ITuple)val).Length == 3 && ((ITuple)val)[0] is uint && ((ITuple)val)[1] is uint && ((ITuple)val)[2] is float)
            {
                var triplet = ((uint, uint, float))val;
                // Seconds become a rational with denominator 1,000,000, so 30 seconds is stored as
                // 30000000/1000000.
                var gpsRationalArray = new UFraction32[]
                {
                    new UFraction32(triplet.Item1, 1),
                    new UFraction32(triplet.Item2, 1),
                    new UFraction32((uint)(triplet.Item3 * 1000000.0f), 1000000)
                };
                try
                { f.Properties.Set(new ExifURationalArray(t.Key, gpsRationalArray)); }
                catch { }
            }

        }
    }
}
