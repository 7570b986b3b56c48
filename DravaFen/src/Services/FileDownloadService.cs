/*
 * Streams an HTTP download to a file in 8 KB chunks and reports progress as a percentage. The
 * outcome is reported through DownloadCompleted or DownloadFailed instead of by throwing. A
 * background watchdog shares totalBytesRead with the read loop and cancels the shared token when
 * the byte count stops growing for as many one-second checks as the timeout has seconds. The same
 * timeout also bounds the HttpClient request itself.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Services
{
    internal class FileDownloadService
    {
        public event EventHandler<string>? DownloadCompleted;
        public event EventHandler<string>? DownloadFailed;
        public event EventHandler<int>? ProgressChanged;

        public async Task DownloadFileAsync(string url, string destinationPath, TimeSpan timeout)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            using var client = new HttpClient { Timeout = timeout };

            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // piece by piece from the stream below instead of being buffered whole.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token);
                response.EnsureSuccessStatusCode();

                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationTokenSource.Token);
                using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                int bytesRead;
                var totalBytesRead = 0L;
                // -1 marks a response without Content-Length. Progress then stays at 0, and the
                // read loop ends on the first zero-byte read.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                _ = Task.Run(async () =>
                {
                    long previousBytes = totalBytesRead;
                    int checks = 0;
                    while (totalBytes != totalBytesRead)
                    {
                        if (previousBytes == totalBytesRead)
                        {
                            checks++;

                            // With the default 10-second timeout, ten consecutive checks without
                            // new bytes, about ten seconds of stall, cancel the download.
                            if (checks >= timeout.TotalSeconds)
                            {
                                cancellationTokenSource.Cancel();
                                break;
                            }
                        }
                        else
                        {
                            checks = 0;
                            previousBytes = totalBytesRead;
                        }

                        await Task.Delay(1000);
                    }
                });

                // Ends once the bytes read equal the declared length.
                while (totalBytes != totalBytesRead)
                {
                    bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token);
                    if (bytesRead == 0 && totalBytes == -1)
                    {
                        break;
                    }

                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationTokenSource.Token);

                    totalBytesRead += bytesRead;
                    // Example: 500 of 2000 bytes gives 500 * 100 / 2000 = 25. Multiplying before
                    // dividing keeps precision in integer arithmetic.
                    var progress = totalBytes == -1 ? 0 : (int)(totalBytesRead * 100 / totalBytes);

                    OnProgressChanged(progress);
                }

                fileStream.Close();

                OnDownloadCompleted($"Download completed. File saved at: {destinationPath}");
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation from the watchdog sets this token and is reported as a timeout. A
                // cancellation raised by HttpClient's own timeout leaves the token unset and is
                // reported as a failure with the exception text.
                if (cancellationTokenSource.Token.IsCancellationRequested)
                    OnDownloadFailed("Download timed out.");
                else
                    OnDownloadFailed($"Download failed. Error: {ex}");
            }
            catch (Exception ex)
            {
                OnDownloadFailed($"Download failed. Error: {ex}");
            }
        }

        /// <summary>
        /// Uses a 10-second timeout for both the request and the stall watchdog.
        /// </summary>
        public Task DownloadFileAsync(string url, string destinationPath) => DownloadFileAsync(url, destinationPath, TimeSpan.FromSeconds(10));

        private void OnDownloadCompleted(string message)
        {
            DownloadCompleted?.Invoke(this, message);
        }

        private void OnDownloadFailed(string message)
        {
            DownloadFailed?.Invoke(this, message);
        }

        private void OnProgressChanged(int progress)
        {
            ProgressChanged?.Invoke(this, progress);
        }
    }
}
