/*
 * Maps between AuxDevice names and the display labels used in the device list, in both directions.
 */
namespace DravaFen.Features.Rayfin
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class AuxDeviceToFriendlyNameConverter : IValueConverter
    {
        /// <summary>
        /// A null value, a value that is not an AuxDevice, or an unknown name all give "No Device".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value switch
            {
                var v when (v as AuxDevice)?.Name == "AquoreaMk3" => "SoldeNia LED",
                var v when (v as AuxDevice)?.Name == "Laser" => "SoldeNia Laser",
                var v when (v as AuxDevice)?.Name == "KongsbergPanTilt" => "Kongsberg Pan & Tilt",
                var v when (v as AuxDevice)?.Name == "NMEASensor" => "NMEA Sensor",
                var v when (v as AuxDevice)?.Name == "TTLNMEASensor" => "TTL + NMEA Sensor",
                var v when (v as AuxDevice)?.Name == "STRMultiSenseTTL" => "STR MultiSense + TTL",
                _ => "No Device",
            };
        }
        /// <summary>
        /// An unknown or null label gives an empty AuxDevice. Only Name is set, so a round trip
        /// drops BaudRate and SerialStandard.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() switch
            {
                "SoldeNia LED" => new AuxDevice { Name = "AquoreaMk3" },
                "SoldeNia Laser" => new AuxDevice { Name = "Laser" },
                "Kongsberg Pan & Tilt" => new AuxDevice { Name = "KongsbergPanTilt" },
                "NMEA Sensor" => new AuxDevice { Name = "NMEASensor" },
                "TTL + NMEA Sensor" => new AuxDevice { Name = "TTLNMEASensor" },
                "STR MultiSense + TTL" => new AuxDevice { Name = "STRMultiSenseTTL" },
                _ => new AuxDevice(),
            };
        }
    }
}
