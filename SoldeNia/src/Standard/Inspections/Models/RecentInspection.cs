/*
 * Recent-inspection entry keyed and serialized by its directory; LastOpened is read from the file
 * system on each access, and the thumbnail is left out of JSON.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using SoldeNia.Standard.Converters;
using SymeBex.Attributes;

namespace SoldeNia.Standard.Inspections.Models
{
    public class RecentInspection : ObservableObject
    {
        [PrimaryKey]
        [JsonConverter(typeof(DirectoryInfoJsonConverter))]
        public DirectoryInfo Path { get; set; }

        public DateTime LastOpened
        {
            get
            {
                // Not stored: the value is whatever the file system reports for the directory at
                // the time of the call.
                return Directory.GetLastAccessTime(Path?.FullName);
            }
        }

        private BitmapSource thumbnail;
        [JsonIgnore]
        public BitmapSource Thumbnail { get { return thumbnail; } set { Set(ref thumbnail, value); } }
    }
}
