// Stand-in for the video engine's COM interop library (MPLATFORMLib): a frame. It carries the format
// of the object it came from and holds no picture.
using System;

namespace MPLATFORMLib
{
    public class MFrame
    {
        private readonly M_AV_PROPS avProps;

        internal MFrame(M_AV_PROPS avProps)
        {
            this.avProps = avProps;
        }

        public void FrameAVPropsGet(out M_AV_PROPS pAVProps)
        {
            pAVProps = avProps;
        }

        /// <summary>
        /// The frame has no picture, so the size is 0 and the pointer is null.
        /// </summary>
        public void FrameVideoGetBytes(out int pcbSize, out long ppbVideo)
        {
            pcbSize = 0;
            ppbVideo = 0;
        }

        /// <summary>
        /// The frame has no picture, so the handle is null.
        /// </summary>
        public void FrameVideoGetHbitmap(out long phBitmap)
        {
            phBitmap = 0;
        }

        public void FrameVideoSaveToFile(string bsFileName)
        {
            throw new InvalidOperationException("The frame holds no picture to save.");
        }

        public void FrameRelease()
        {
        }
    }
}
