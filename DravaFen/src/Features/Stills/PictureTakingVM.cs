/*
 * View model behind the picture buttons. It checks the destination, asks the picture source for an
 * image, hands the stream to the saver, and reports the saved path through FramegrabTaken.
 * IsTakingPicture stays true while a capture runs, so the UI can bind to it. Errors go to the
 * event log and to the dialog service instead of reaching the caller. The internal Rayfin command
 * only checks the camera-side path and reads the camera's text reply, and saves nothing locally.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using DravaFen.API.Interfaces;
using DravaFen.Features.Rayfin;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Stills
{
    [Obfuscation(Exclude = true)]
    public class PictureTakingVM : ObservableObject
    {
        private readonly IDialogService dialogService;
        private readonly PathService picturePathService;
        private readonly RayfinPathService rayfinPicturePathService;
        private readonly IAsyncPictureSaver pictureSaver;
        private readonly IAsyncPictureTaker pictureTaker;
        private bool isTakingPicture;
        private RelayCommand takePictureCmd;
        private RelayCommand takeInternalPictureCmd;

        public PictureTakingVM(IAsyncPictureTaker pictureTaker, IAsyncPictureSaver pictureSaver, PathService picturePathService, RayfinPathService rayfinPicturePathService, IDialogService dialogService)
        {
            this.pictureTaker = pictureTaker;
            this.pictureSaver = pictureSaver;
            this.picturePathService = picturePathService;
            this.rayfinPicturePathService = rayfinPicturePathService;
            this.dialogService = dialogService;
        }

        public event EventHandler<string> FramegrabTaken;

        public bool IsTakingPicture
        {
            get => isTakingPicture;
            set => Set(nameof(IsTakingPicture), ref isTakingPicture, value);
        }
        /// <summary>
        /// The async lambda runs without being awaited. The command stays enabled and does not wait
        /// for the capture to finish.
        /// </summary>
        public RelayCommand TakePictureCmd
            => takePictureCmd ??= new RelayCommand(async () => await TakePictureAsync());
        public RelayCommand TakeInternalPictureCmd
            => takeInternalPictureCmd ??= new RelayCommand(async () => await RayfinInternalTakePictureAsync());

        public event EventHandler InternalRayfinPictureSaved;

        public async Task RayfinInternalTakePictureAsync()
        {
            // Checks the "Still" path of the Rayfin path service, not the local PathService.
            if (!rayfinPicturePathService.IsPathValid("Still", out var errorMessage))
            {
                dialogService.Show(errorMessage);
                return;
            }
            IsTakingPicture = true;

            try
            {
                var stillResponse = await pictureTaker.TakePictureAsync();
                // The reply is read as UTF-8 text; these two exact messages mean the camera
                // refused the still.
                using (var reader = new StreamReader(stillResponse.Item1, Encoding.UTF8))
                {
                    var result = await reader.ReadToEndAsync();
                    if(result == "You cannot take a still while recording 4K" || result == "Storage is full. Cannot take any more stills")
                    {
                        dialogService.Show(result);
                        // Returning here skips InternalRayfinPictureSaved. The event fires after a
                        // success or an exception, but not after these refusals.
                        IsTakingPicture = false;
                        return;
                    }
                }
                    
            }
            catch (Exception exc)
            {
                await Console.Out.WriteLineAsync(exc.Message);
                EventLog.WriteEntry(nameof(PictureTakingVM) + ":" + nameof(TakePictureAsync), exc?.ToString() + "\n" + exc.InnerException?.Message);
                dialogService.Show("There was an error taking a picture, please try again. If it continues to fail, please reboot the camera.");
            }

            InternalRayfinPictureSaved?.Invoke(this, EventArgs.Empty);
            IsTakingPicture = false;
        }
        public async Task TakePictureAsync()
        {
            if (!picturePathService.IsPathValid(out var errorMessage))
            {
                dialogService.Show(errorMessage);
                return;
            }

            IsTakingPicture = true;

            try
            {
                var pictureResponse = await pictureTaker.TakePictureAsync();
                // Item2 true sends the stream through SavePictureAsync, which copies DNG data or
                // decodes and saves the rest. False sends it through the EXIF-adding save.
                if (pictureResponse.Item2)
                {
                    var file = await pictureSaver.SavePictureAsync(pictureResponse.Item1);
                    // A null result from the saver, from a used path or a faulted write, makes
                    // file.FullName throw. That lands in the catch below and shows the error
                    // dialog.
                    FramegrabTaken?.Invoke(this, file.FullName);
                }
                else
                {
                    var file = await pictureSaver.SavePictureAddExifAsync(pictureResponse.Item1);
                    FramegrabTaken?.Invoke(this, file.FullName);
                }
            }
            catch (Exception exc)
            {
                await Console.Out.WriteLineAsync(exc.Message);
                EventLog.WriteEntry(nameof(PictureTakingVM) +":"+ nameof(TakePictureAsync), exc?.ToString()+ "\n" + exc.InnerException?.Message);
                dialogService.Show("There was an error taking a picture, please try again. If it continues to fail, please reboot the camera.");
            }

            // Reset on every path that got past the check, including after an error.
            IsTakingPicture = false;
        }

        public async Task TakePictureAsync(string path)
        {
            // This overload shows no dialog for a bad path and drops errorMessage.
            if (!PathService.IsPathValid(path, out var errorMessage))
            {
                return;
            }

            IsTakingPicture = true;

            try
            {
                var pictureResponse = await pictureTaker.TakePictureAsync();
                if (pictureResponse.Item2)
                {
                    await pictureSaver.SavePictureAsync(pictureResponse.Item1, path);
                    // Raised with the requested path even when the saver returned null because the
                    // file already existed.
                    FramegrabTaken?.Invoke(this, path);
                }
                else
                {
                    await pictureSaver.SavePictureAddExifAsync(pictureResponse.Item1, path);
                    FramegrabTaken?.Invoke(this, path);
                }
            }
            catch (Exception exc)
            {
                EventLog.WriteEntry(nameof(PictureTakingVM) +":"+ nameof(TakePictureAsync), exc?.ToString() + "\n" + exc.InnerException?.Message);
                dialogService.Show("There was an error taking a picture, please try again. If it continues to fail, please reboot the camera.");
            }

            IsTakingPicture = false;
        }
    }
}
