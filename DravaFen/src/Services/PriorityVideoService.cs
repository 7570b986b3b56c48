using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.Standard.Interfaces;
using DravaFen.ViewModels;
using SymeBex.Interfaces;

namespace DravaFen.Services
{
    /// <summary>
    /// Which channel is the priority one, shown large in priority mode and alone in single-channel
    /// mode. The first channel starts as the priority; exactly one video is active at a time.
    /// Choosing a channel from the grid leaves grid mode for priority mode.
    /// </summary>
    public class PriorityVideoService : ObservableObject
    {
        private readonly GlobalSettingsVM globalSettings;
        private readonly IDispatcher dispatcher;
        private PriorityVideo priorityVideo;
        private RelayCommand<object> setPriorityVideoCmd;

        public PriorityVideoService(PriorityVideo[] videos, GlobalSettingsVM globalSettings, SKUVM skuVM, IDispatcher dispatcher)
        {
            Videos = videos;
            this.globalSettings = globalSettings;
            this.dispatcher = dispatcher;
            SetPriorityVideo(videos.FirstOrDefault());
        }

        public PriorityVideo[] Videos { get; }

        public PriorityVideo PriorityVideo
        {
            get => priorityVideo;
            private set => Set(ref priorityVideo, value);
        }

        /// <summary>
        /// Takes the channel's video itself or anything of the channel with its id, such as the
        /// grid's preview item; an unknown channel changes nothing.
        /// </summary>
        public RelayCommand<object> SetPriorityVideoCmd => setPriorityVideoCmd ??= new RelayCommand<object>(item =>
        {
            var video = item as PriorityVideo ?? Videos.FirstOrDefault(v => item is IId channel && channel.Id == v.ID);
            if (video == null) return;

            SetPriorityVideo(video);
            if (globalSettings?.IsGridLayout == true)
                globalSettings.ToPriorityModeCmd.Execute(null);
        });

        private void SetPriorityVideo(PriorityVideo video)
        {
            dispatcher.Invoke(() =>
            {
                foreach (var other in Videos.Where(v => v != video))
                    other.IsActive = false;
                if (video != null)
                    video.IsActive = true;
                PriorityVideo = video;
            });
        }
    }
}
