/*
 * Checks how PriorityVideoService chooses and switches the priority channel, how a PriorityVideo
 * names itself, and that ToasterService sends each toast through its dispatcher.
 * CountingDispatcher runs all work inline and counts the calls, so effects are visible right after
 * each call, and the toast test can count one dispatch per message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaFen.Features.Channels;
using DravaFen.Features.Toast;
using DravaFen.Services;
using SymeBex.Interfaces;
using ToastNotifications;
using ToastNotifications.Core;

namespace DravaFen.Tests.DravaFenSettings
{
    public class ModesTests
    {
        /// <summary>
        /// Runs the work at once on the calling thread, counting every Invoke of either kind.
        /// </summary>
        private class CountingDispatcher : IDispatcher
        {
            public int Calls { get; private set; }

            public T Invoke<T>(Func<T> func)
            {
                Calls++;
                return func();
            }

            public void Invoke(Action action)
            {
                Calls++;
                action();
            }
        }

        /// <summary>
        /// Ids start at 1, and each video's ChannelNameVM has the same id, which is how a
        /// ChannelNameVM passed to the command finds its video.
        /// </summary>
        private static PriorityVideo[] Videos(int count) =>
            Enumerable.Range(1, count).Select(id => new PriorityVideo { ID = id, ChannelNameVM = new ChannelNameVM(id) }).ToArray();

        [Fact]
        public void TheFirstChannelStartsAsThePriorityAndOnlyOneIsActive()
        {
            var videos = Videos(3);

            var service = new PriorityVideoService(videos, null, null, new CountingDispatcher());

            Assert.Same(videos[0], service.PriorityVideo);
            Assert.Equal(new[] { true, false, false }, videos.Select(v => v.IsActive));
        }

        [Fact]
        public void ChoosingAChannelFromTheGridMakesItThePriority()
        {
            var videos = Videos(3);
            var service = new PriorityVideoService(videos, null, null, new CountingDispatcher());
            var changed = new List<string>();
            service.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            // The grid hands on its item for the channel, which carries the channel's id.
            service.SetPriorityVideoCmd.Execute(new ChannelNameVM(3));

            // ChannelNameVM(3) matched videos[2], whose id is 3, and that video alone is now
            // active.
            Assert.Same(videos[2], service.PriorityVideo);
            Assert.Equal(new[] { false, false, true }, videos.Select(v => v.IsActive));
            Assert.Contains(nameof(PriorityVideoService.PriorityVideo), changed);

            // A PriorityVideo itself is also accepted as the command parameter.
            service.SetPriorityVideoCmd.Execute(videos[1]);
            Assert.Same(videos[1], service.PriorityVideo);

            // A channel that is not there changes nothing.
            service.SetPriorityVideoCmd.Execute(new ChannelNameVM(9));
            // Id 9 matches no video, so the previous priority and its single active flag stay.
            Assert.Same(videos[1], service.PriorityVideo);
            Assert.Equal(1, videos.Count(v => v.IsActive));
        }

        [Fact]
        public void AChannelIsNamedByItsChannelNameOrElseByItsNumber()
        {
            var video = Videos(1)[0];
            video.ChannelNameVM.ChannelName = "ROV front";
            Assert.Equal("ROV front", video.ToString());

            video.ChannelNameVM.ChannelName = string.Empty;
            // With an empty name, the text falls back to "Camera " followed by the id.
            Assert.Equal("Camera 1", video.ToString());
        }

        [Fact]
        public void ToastsAreRaisedThroughTheDispatcher()
        {
            var dispatcher = new CountingDispatcher();
            using var notifier = new Notifier(_ => { });
            var toaster = new ToasterService(notifier, new MessageOptions { FontSize = 16 }, dispatcher);

            toaster.ShowWarning("Stream warning");
            toaster.ShowError("Stream error");
            toaster.ShowInformation("Stream information");

            // Three toasts give three dispatcher calls, one per message.
            Assert.Equal(3, dispatcher.Calls);
        }
    }
}
