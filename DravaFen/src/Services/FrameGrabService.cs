using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using SoldeNia.Core.Enums;
using SoldeNia.Standard.Interfaces;
using DravaFen.API.Interfaces;
using SymeBex.Attributes;
using SymeBex.FenreRia.ViewModels;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.Services
{
    /// <summary>
    /// Takes a channel's stills by grabbing the frame its preview shows, as PNG, or as JPEG when
    /// IsJpeg is set. A grabbed frame carries no EXIF data, so it is always handed on for the saver
    /// to add it.
    /// </summary>
    public class FrameGrabService : ObservableObject, IAsyncPictureTaker, ISetting, IId
    {
        private readonly PreviewVM previewVM;
        private bool isJpeg;

        [JsonConstructor]
        public FrameGrabService(int id)
        {
            Id = id;
        }

        public FrameGrabService(PreviewVM previewVM, int id) : this(id)
        {
            this.previewVM = previewVM;
        }

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsJpeg
        {
            get => isJpeg;
            set => Set(nameof(IsJpeg), ref isJpeg, value);
        }

        public Task ApplySettingsAsync(object clone)
        {
            IsJpeg = ((FrameGrabService)clone).IsJpeg;
            return Task.CompletedTask;
        }

        public async Task<(Stream, bool)> TakePictureAsync()
        {
            var bytes = await previewVM.TakeFramegrabAsync(IsJpeg ? ImageFileTypes.Jpeg : ImageFileTypes.Png);
            return (new MemoryStream(bytes), false);
        }
    }
}
