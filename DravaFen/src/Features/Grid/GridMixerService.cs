using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using DravaFen.Features.Rayfin;
using SymeBex.FenreRia.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DravaFen.Features.Grid
{
    public class GridMixerService : ObservableObject
    {
        private readonly MMixerClass mixer;
        private readonly IEnumerable<SoldeNiaPreview> inputs;
        private GridColumnConverter columnConverter = new GridColumnConverter();
        private int columns;
        private bool isPreviewing;
        private RelayCommand? previewCmd;
        private GridRowConverter rowConverter = new GridRowConverter();
        private int rows;

        public GridMixerService(IEnumerable<SoldeNiaPreview> inputs)
        {
            this.inputs = inputs;
            mixer = new MMixerClass();

            var format = new M_VID_PROPS();
            var ow = 0;
            string? ot = null;
            mixer.FormatVideoGet(eMFormatType.eMFT_Input, ref format, ref ow, ref ot);
            // Output uses the input's properties with only the video format replaced.
            format.eVideoFormat = (eMVideoFormat)13;
            mixer.FormatVideoSet(eMFormatType.eMFT_Output, ref format);
            // The mixer starts with no streams; they are added only when a preview is toggled on.
            mixer.ObjectStart(null);
            mixer.FilePlayStart();
        }

        /// <summary>
        /// Preview function based on MMixer code to pop up an overlapping window of video player
        /// </summary>
        public RelayCommand PreviewCmd => previewCmd ?? (previewCmd = new RelayCommand(Preview));

        /// <summary>
        /// Adds all inputs that are active based on requirements in function
        /// </summary>
        public void AddVideosToMixer()
        {
            object[] streams = inputs
                .Where(p => p.IsStarted == true)
                .Select(p => p.GetSource()).ToArray();

            // Grid size comes from the same converters the view uses, so the preview layout
            // follows the on-screen grid.
            rows = (int)rowConverter.Convert(streams.Count(), null, null, CultureInfo.InvariantCulture);
            columns = (int)columnConverter.Convert(streams.Count(), null, null, CultureInfo.InvariantCulture);

            mixer.ElementsGetByIndex(0, out MElement root);

            // With no started inputs the loop body never runs, so the column count of zero is
            // never used as a divisor.
            for (int i = 0; i < streams.Count(); i++)
            {
                // Filled left to right, one row at a time.
                int currentColumn = (i % columns);
                int currentRow = (int)(Math.Floor((double)i / (double)columns));
                string streamName = $"stream_{i}";
                if (root != null)
                {
                    double width = 1.0d / columns;
                    double height = 1.0d / rows;
                    mixer.StreamsAdd(streamName, streams[i], "live_src", string.Empty, out MItem ret);

                    // Coordinates are centred on zero. With 2 columns, width 0.5: index 0 gets
                    // x=-0.25, index 1 gets x=0.25.
                    var pos = FormattableString.Invariant($"stream_id={streamName} w={width} h={width} x={(width * (.5 + currentColumn)) - .5} y={.5 + (height * (-.5 - currentRow))} show=1");
                    ((IMElements)root).ElementsAdd(
                        string.Empty,
                        "video",
                        pos,
                        out MElement element
                        );
                }
            }
        }

        /// <summary>
        /// Preview function based on MMixer code to pop up an overlapping window of video player
        /// </summary>
        public void Preview()
        {
            if (isPreviewing)
            {
                RemoveVideosFromMixer();
            }
            else
            {
                AddVideosToMixer();
            }
            isPreviewing = !isPreviewing;

            // Preview is toggled after the streams change so the window opens with the grid
            // already populated.
            mixer.PreviewEnable(string.Empty, 0, Convert.ToInt32(isPreviewing));
        }

        /// <summary>
        /// Remove all the items from the Muxer
        /// probably don't need to do this but it works
        /// </summary>
        private void RemoveVideosFromMixer()
        {
            mixer.StreamsGetCount(out int count);
            // Always removes index 0 and re-reads the count, since indices shift after each
            // removal.
            while (count > 0)
            {
                mixer.StreamsRemoveByIndex(0, 0, 0);
                mixer.StreamsGetCount(out count);
            }
        }
    }
}
