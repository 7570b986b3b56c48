/*
 * Keeps the list of recent inspection folders, backed by an ICRUD store. On construction it loads
 * the five stored entries with the latest LastOpened times, starts thumbnail generation without
 * awaiting it, and subscribes to the wizard so each newly opened folder is added and stored unless
 * its path is already listed. A thumbnail comes from the first .mp4 or .mpg file in the first
 * subfolder whose name contains "video", and is set on the UI thread through the dispatcher.
 * RemoveProject deletes an entry from both the store and the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Standard.Helpers;
using SoldeNia.Standard.Inspections.Models;
using SoldeNia.Standard.Inspections.ViewModels;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using SymeBex.Interfaces;

namespace SoldeNia.Standard.Inspections.Services
{
    public class RecentInspectionsService
    {
        private readonly IDispatcher dispatcher;
        private readonly ICRUD recentProjectsCRUD;
        private readonly Func<FileInfo, IThumbnailService> thumbnailGrabberFactory;

        public RecentInspectionsService(
            ICRUD recentProjectsCRUD,
            Func<FileInfo, IThumbnailService> thumbnailGrabberFactory,
            InspectionWizardVM inspectionWizardVM,
            IDispatcher dispatcher
        )
        {
            this.recentProjectsCRUD = recentProjectsCRUD;
            this.thumbnailGrabberFactory = thumbnailGrabberFactory;
            this.dispatcher = dispatcher;

            // Try to add upto 5 of the latest inspections
            // These will be popualted with thumbnails
            RecentInspections.AddRange(
                recentProjectsCRUD.ReadAll<RecentInspection>().OrderByDescending(i => i.LastOpened).Take(5)
            );

            GenerateThumbnailsAsync();

            inspectionWizardVM.InspectionOpening += InspectionWizardVM_InspectionOpening;
        }

        public ObservableCollection<RecentInspection> RecentInspections { get; } = new ObservableCollection<RecentInspection>();

        private RelayCommand<DirectoryInfo> removeProjectCmd;
        public RelayCommand<DirectoryInfo> RemoveProjectCmd
        {
            get
            {
                return removeProjectCmd ?? (removeProjectCmd = new RelayCommand<DirectoryInfo>(f => RemoveProject(f)));
            }
        }

        private async Task GenerateThumbnailsAsync()
        {
            // Iterates a snapshot, so entries added while thumbnails load do not disturb the loop;
            // such entries get no thumbnail here.
            foreach (var item in RecentInspections.ToList())
            {
                var path = item.Path;

                // Look for typical ways of getting thumbnails
                // Find video folder -> find video file

                var videoFolder = path.GetDirectories().FirstOrDefault(d => d.Name.ToLower().Contains("video"));

                if (videoFolder == null)
                {
                    continue;
                }

                var video = videoFolder.GetFiles().FirstOrDefault(v => v.Extension == ".mp4" || v.Extension == ".mpg");

                if (video == null)
                {
                    continue;
                }

                var stuff = thumbnailGrabberFactory(video);
                // ConfigureAwait(false) lets the rest of the loop run off the UI thread, which is
                // why the thumbnail is assigned through the dispatcher.
                var bitmap = await stuff.GetThumbnailAsync().ConfigureAwait(false);
                Bitmap tempBitmap = bitmap;
                dispatcher.Invoke(() => item.Thumbnail = BitmapHelpers.BitmapToImageSource(tempBitmap));
            }
        }

        // When a new project is opened it's added to the recent list
        private void InspectionWizardVM_InspectionOpening(object sender, DirectoryInfo e)
        {
            RecentInspection recentInspection = new RecentInspection { Path = e };

            // DirectoryInfo.Equals is reference equality, so the full paths are compared instead.
            if (!RecentInspections.Any(i => string.Equals(i.Path.FullName, recentInspection.Path.FullName, StringComparison.OrdinalIgnoreCase)))
            {
                RecentInspections.Add(recentInspection);
                // Stored only when the path was not already listed, so reopening a listed folder
                // writes nothing.
                recentProjectsCRUD.Update(recentInspection);
            }
        }

        private void RemoveProject(DirectoryInfo d)
        {
            if (d == null)
            {
                return;
            }

            var item = RecentInspections.FirstOrDefault(i => i.Path.Equals(d));

            if (item == null)
            {
                return;
            }

            // Deleted from the store before the list, so the entry leaves the UI only after the
            // store call returns.
            recentProjectsCRUD.Delete(item);
            RecentInspections.Remove(item);
        }
    }
}
