/*
 * Tests discovery and control of ONVIF and Rayfin cameras. OnvifCameraService keeps one entry per
 * address from a finder's CameraFound events and drops entries not seen again when SearchComplete
 * fires. FilteredOnvifCameraService keeps only names matching a pattern. The control view models
 * produce RTSP addresses. The hand-driven Finder raises its events synchronously and the
 * dispatcher is inline, so each assertion sees the list as it stands right after the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SoldeNia.Core.Desktop.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Tests.FenreRia
{
    // ONVIF and Rayfin cameras found and controlled. Cameras are plain stand-ins: none answers here.
    public class OnvifTests
    {
        /// <summary>
        /// Raises CameraFound and SearchComplete only when the test calls Found or Complete; Start,
        /// StartAsync and Stop do nothing.
        /// </summary>
        class Finder : IOnvifCameraFinder
        {
            public event EventHandler<IOnvifCamera> CameraFound;
            public event EventHandler SearchComplete;

            public void Found(string name, string address) => CameraFound?.Invoke(this, new OnvifCamera(name, address));
            public void Complete() => SearchComplete?.Invoke(this, EventArgs.Empty);
            public void Start() { }
            public Task StartAsync() => Task.CompletedTask;
            public void Stop() { }
        }

        /// <summary>
        /// One grabber instance is shared by all the tests here.
        /// </summary>
        private static readonly OnvifCoreRTSPGrabber Grabber = new OnvifCoreRTSPGrabber();

        [Fact]
        public async Task AStoppedSearchEndsHavingFoundNoCamera()
        {
            var finder = new OnvifCameraFinder();
            var service = new OnvifCameraService(finder, Grabber, new InlineDispatcher(), false);
            // RunContinuationsAsynchronously keeps the awaiting test off the thread that raises
            // SearchComplete.
            var complete = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            finder.SearchComplete += (_, _) => complete.TrySetResult();

            finder.Start();
            // Stopping straight after starting is expected to raise SearchComplete; WaitAsync
            // fails the test if it never comes within five seconds.
            finder.Stop();

            await complete.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Empty(service.Cameras);
        }

        [Fact]
        public void CamerasFollowEachSearchByAddress()
        {
            var finder = new Finder();
            var service = new OnvifCameraService(finder, Grabber, new InlineDispatcher(), true);

            finder.Found("Vendor Cam 1", "cam-a.local");
            // This uses the same address as the first camera, so no new entry is added.
            finder.Found("Vendor Cam 1 renamed", "cam-a.local");
            finder.Found("SoldeNia Rayfin #12 v1.0", "rayfin.local");
            finder.Found("Vendor Cam 2", "cam-b.local");
            finder.Complete();

            // One entry per address, the first name kept; Rayfins are left out when filtered.
            Assert.Equal(new[] { "Vendor Cam 1", "Vendor Cam 2" }, service.Cameras.Select(c => c.Camera.CameraName));
            var kept = service.Cameras[1];

            // A camera missing from the next search is removed when it completes.
            finder.Found("Vendor Cam 2", "cam-b.local");
            // Cam-a is not removed yet, because pruning happens only when the round completes.
            Assert.Equal(2, service.Cameras.Count);
            finder.Complete();
            // Only cam-b was seen this round, and the entry that survives is the same object, not
            // a new one.
            Assert.Same(kept, Assert.Single(service.Cameras));

            // A round that finds no camera clears the list.
            finder.Complete();
            Assert.Empty(service.Cameras);
        }

        [Fact]
        public void TheFilteredServiceKeepsNamesMatchingItsPattern()
        {
            var finder = new Finder();
            var service = new FilteredOnvifCameraService(finder, Grabber, new InlineDispatcher(), "^tcam");

            // "^tcam" matches "TCAM 7" but not "Other TCAM", so the pattern is anchored at the
            // start and matching ignores case.
            finder.Found("TCAM 7", "tcam.local");
            finder.Found("Other TCAM", "other.local");
            finder.Complete();

            Assert.Equal("tcam.local", Assert.Single(service.Cameras).Camera.IPAddress);
        }

        [Fact]
        public async Task AnAddressIsOnlyFoundForACameraThatAnswers()
        {
            var unreachable = new OnvifCameraControlVM(new OnvifCamera("Vendor Cam", "cam.local"), Grabber)
            {
                Username = "user",
                Password = "pass"
            };

            // The stand-in camera does not answer, so no address is found and the fetch ends.
            Assert.Null(await unreachable.GetRTSPAddress());
            // The fetching flag is reset after the failed attempt.
            Assert.False(unreachable.IsFetchingAddress);
            Assert.Null(unreachable.RTSPAddress);

            // A Rayfin is reached on its fixed port and path without asking the camera.
            var rayfin = new OnvifCameraControlVM(new OnvifCamera("SoldeNia Rayfin #3 v2", "rayfin.local"), Grabber);
            // The host comes from the camera's address, with port 5540 and path ch0 fixed.
            Assert.Equal(new Uri("rtsp://rayfin.local:5540/ch0"), await rayfin.GetRTSPAddress());
        }

        [Fact]
        public async Task ARayfinNameGivesItsSerialAndVersion()
        {
            // Worked parse: the text after "#" up to the space gives serial 4711, the text after "
            // v" gives version 3.2.1, and the display name drops the version part.
            var camera = new RayfinCamera("SoldeNia Rayfin #4711 v3.2.1", "rayfin.local", false);
            Assert.Equal("SoldeNia Rayfin #4711", camera.CameraName);
            Assert.Equal(("4711", "3.2.1"), (camera.SerialNumber, camera.Version));

            var control = new RayfinCameraControlVM(camera, Grabber);
            var changed = new List<string>();
            control.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // Setting the flag changes the camera and raises one PropertyChanged, named Camera
            // rather than the flag itself.
            control.SetIsUpdateAvailable(true);
            Assert.True(camera.IsUpdateAvailable);
            Assert.Equal(new[] { nameof(RayfinCameraControlVM.Camera) }, changed);
            Assert.Equal(new Uri("rtsp://rayfin.local:5540/ch0"), await control.GetRTSPAddress());

            // Another name is kept whole and its address asked of the camera, which does not answer.
            var other = new RayfinCameraControlVM(new RayfinCamera("Deep Cam", "deep.local", false, true), Grabber);
            Assert.Equal("Deep Cam", other.Camera.CameraName);
            // Being a RayfinCamera alone does not give the fixed address; without the Rayfin name
            // the address is asked of the camera, and the result is null.
            Assert.Null(await other.GetRTSPAddress());
        }
    }
}
