/*
 * Drives a network audio source that is passed in and shared. Start opens the address and begins
 * playback; the source's Connected event forces a fixed audio format and starts recording and
 * level polling; Disconnected stops both. Events are wired once in the constructor, so the same
 * source instance carries state across Start, connect and disconnect.
 */
using MPLATFORMLib;
using DravaFen.Extensions;
using SymeBex.FenreRia.Models;
using System;
using System.Timers;

namespace DravaFen.Features.AudioInput
{
    /// <summary>
    /// Receives remote audio through a shared SoldeNiaFileClass, records it to an MP3 once connected
    /// and polls its level every half second.
    /// </summary>
    public class RemoteAudioInputService
    {
        private readonly SoldeNiaFileClass mFileClass;
        private bool isStarted;

        /// <summary>
        /// One writer is reused across connections: each Connected starts it on a new file, and
        /// each Disconnected closes it.
        /// </summary>
        private MWriterClass audioWriter = new MWriterClass();

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so level polling runs off
        /// the UI thread.
        /// </summary>
        private Timer timer = new Timer() { Interval = 500 };
        public RemoteAudioInputService(SoldeNiaFileClass mFileClass)
        {
            this.mFileClass = mFileClass;

            mFileClass.Connected += MFileClass_Connected;
            mFileClass.Disconnected += MFileClass_Disconnected;
            timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// Raised with the new value only when IsStarted actually changes. Only Start assigns
        /// IsStarted, and always to true.
        /// </summary>
        public event EventHandler<bool?> IsStartedChanged;

        public bool IsStarted
        {
            get => isStarted; 
            
            private set
            {
                if (isStarted == value) return;

                isStarted = value;

                IsStartedChanged?.Invoke(this, value);
            }
        }
        public MFileClass MFileClass => mFileClass;

        public void Start(string address)
        {
            // Returns early when the source already reports started, so a repeated call does not
            // reopen the address.
            eMState state = default;
            mFileClass.ObjectStateGet(ref state);

            if(state == eMState.STATE_STARTED)
            {
                return;
            }

            mFileClass.FileNameSet(address, "network.low_delay=true");
            mFileClass.FilePlayStart();

            M_AUD_PROPS aud_inProps = default;
            int bufflen = default;
            string enco = default;

            // The same struct, buffer length and encoding variables are reused for four reads:
            // input, in-processing, other outputs and storage. Each result is logged to the
            // console.
            mFileClass.FormatAudioGet(eMFormatType.FORMAT_INPUT, ref aud_inProps, ref bufflen, ref enco);
            Console.WriteLine(aud_inProps);
            mFileClass.FormatAudioGet(eMFormatType.FORMAT_IN_PROCESSING, ref aud_inProps, ref bufflen, ref enco);
            Console.WriteLine(aud_inProps);
            mFileClass.FormatAudioGet(eMFormatType.FORMAT_OUTPUT_OTHERS, ref aud_inProps, ref bufflen, ref enco);
            Console.WriteLine(aud_inProps);
            mFileClass.FormatAudioGet(eMFormatType.FORMAT_OUTPUT_STORAGE, ref aud_inProps, ref bufflen, ref enco);
            Console.WriteLine(aud_inProps);

            IsStarted = true;
        }
        private void MFileClass_Connected(object sender, EventArgs e)
        {
            timer.Start();

            // For debugging purposecs - write to a file
            string fileName = @"C:\Temp\test" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".mp3";
            // Only channels, bit depth and sample rate are set (2, 16 and 48000); other fields
            // keep their defaults. The same values go to storage, input and other outputs.
            M_AUD_PROPS aud_inProps = new M_AUD_PROPS();
            aud_inProps.nChannels = 2;
            aud_inProps.nBitsPerSample = 16;
            aud_inProps.nSamplesPerSec = 48000;
            mFileClass.FormatAudioSet(eMFormatType.FORMAT_OUTPUT_STORAGE, ref aud_inProps);
            mFileClass.FormatAudioSet(eMFormatType.FORMAT_INPUT, ref aud_inProps);
            mFileClass.FormatAudioSet(eMFormatType.FORMAT_OUTPUT_OTHERS, ref aud_inProps);

            // The timestamp, accurate to the second, gives a new MP3 per connection. The options
            // request the libmp3lame audio codec and no video codec.
            audioWriter.WriterNameSet(fileName,
                " format='mp3' video::codec='null' audio::codec='libmp3lame'");
            // The writer takes its media from the shared source object.
            audioWriter.ObjectStart(MFileClass);

            M_AUD_PROPS aud_inProps_Read = default;
            int bufflen2 = default;
            string enco2 = default;

            // The input read is not guarded, so a failure there leaves the handler. Each later
            // read has its own empty catch, so one failing format does not skip the rest.
            mFileClass.FormatAudioGet(eMFormatType.FORMAT_INPUT, ref aud_inProps_Read, ref bufflen2, ref enco2);
            Console.WriteLine(aud_inProps_Read);
            try
            {

                mFileClass.FormatAudioGet(eMFormatType.FORMAT_IN_PROCESSING, ref aud_inProps_Read, ref bufflen2, ref enco2);
                Console.WriteLine(aud_inProps_Read);
            }
            catch
            {

            }
            try
            {
                mFileClass.FormatAudioGet(eMFormatType.FORMAT_OUTPUT_OTHERS, ref aud_inProps_Read, ref bufflen2, ref enco2);
                Console.WriteLine(aud_inProps_Read);
            }
            catch
            {

            }
            try
            {
                mFileClass.FormatAudioGet(eMFormatType.FORMAT_OUTPUT_STORAGE, ref aud_inProps_Read, ref bufflen2, ref enco2);
                Console.WriteLine(aud_inProps_Read);
            }
            catch
            {

            }


        }
        private void MFileClass_Disconnected(object sender, EventArgs e)
        {
            timer.Stop();
            // Closing here ends the file opened in the last Connected.
            audioWriter.ObjectClose();
        }
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Uses the extension's scale: 0 to 100 for a level, or -100, -1 or 0 as fixed returns.
            var vuMeter = mFileClass.GetAudioLevel();
        }
    }
}
