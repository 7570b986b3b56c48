/*
 * Runs a background loop that keeps copying the preview image's back buffer, converting it to a
 * GDI bitmap, passing it through ImageFilters.EnhanceImage and publishing the result as
 * EnhancedImage. Reading previewSource, converting the image and updating the property all go
 * through the dispatcher, while filtering runs on the pool thread. EnhanceImage sets IsEnhancing
 * from the first outcome, and StopEnhance ends the loop through the shared token source.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Emdalo;
using GalaSoft.MvvmLight;
using SymeBex.Interfaces;
using SymeBex.FenreRia.ViewModels;

namespace SymeBex.FenreRia.Services
{
    public class ImageEnhancementService : ObservableObject
    {
        private readonly ImageFilters imageFilters = new ImageFilters();
        private readonly IDispatcher dispatcher;
        private readonly SoldeNiaImage previewSource;
        private CancellationTokenSource source;
        private CancellationToken token;
        private bool isEnhancing;
        private ImageSource enhancedImage;

        public ImageEnhancementService(SoldeNiaImage source, IDispatcher dispatcher)
        {
            this.previewSource = source;
            this.dispatcher = dispatcher;
        }

        public ImageSource EnhancedImage
        {
            get => enhancedImage;
           private set => Set(ref enhancedImage, value);
        }

        public bool IsEnhancing
        {
            get => isEnhancing;
            set => Set(ref isEnhancing, value);
        }

        /// <summary>
        /// The loop keeps running after the first frame, but the completion source keeps only the
        /// first outcome. It becomes true after the first enhanced frame. It becomes false if
        /// memory runs out or if the task ends first, for example when cancelled.
        /// </summary>
        public async Task EnhanceImage()
        {
            source = new CancellationTokenSource();
            token = source.Token;
            
            var tcs = new TaskCompletionSource<bool>();

            Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    // If the preview is null or yields no buffer, the loop checks again at once
                    // until cancelled.
                    if (dispatcher.Invoke(() => previewSource) != null)
                    {
                        var source = dispatcher.Invoke(() => previewSource.CopyBackBuffer());
                        if (source != null)
                        {
                            using (var startImage = dispatcher.Invoke(() => ImageWpfToGDI(source)))
                            try
                            {
                                using (var image = imageFilters.EnhanceImage(startImage))
                                {
                                    dispatcher.Invoke(() => EnhancedImage = ImageToSource(image));
                                }
                                tcs.TrySetResult(true);
                            }
                            catch (OutOfMemoryException)
                            {
                                // On out-of-memory the loop cancels its own token, which ends the
                                // while condition.
                                tcs.TrySetResult(false);
                                StopEnhance();
                            }
                        }
                    }
                }
            }, token).ContinueWith(t => tcs.TrySetResult(false));
            IsEnhancing = await tcs.Task.ConfigureAwait(false);
        }

        public void StopEnhance()
        {
            // Cancels only the most recently created source, and does nothing before the first
            // EnhanceImage call.
            if (source == null) return;
            source.Cancel();
            IsEnhancing = false;
        }

        private Image ImageWpfToGDI(BitmapSource image)
        {
            using (var ms = new MemoryStream())
            {
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(ms);
                ms.Flush();
                ms.Seek(0, SeekOrigin.Begin);
                using (var decoded = Image.FromStream(ms))
                {
                    // Image.FromStream needs its stream to stay open. The decoded image is
                    // therefore copied into a new Bitmap that outlives the disposed memory stream.
                    return new Bitmap(decoded);
                }
            }
        }

        private static ImageSource ImageToSource(Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Seek(0, SeekOrigin.Begin);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the BitmapImage stays valid after
                // the using block disposes it.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                return bi;
            }
        }
    }
}
