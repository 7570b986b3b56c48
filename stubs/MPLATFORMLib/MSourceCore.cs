// Stand-in for the video engine's COM interop library (MPLATFORMLib): the state that the objects giving
// frames (file, live source, playlist, mixer) keep besides that of every engine object. Nothing is
// opened, captured or decoded.
using System;
using System.Collections.Generic;

namespace MPLATFORMLib
{
    /// <summary>
    /// The base of the objects that give frames: their name, file name, formats and play state.
    /// </summary>
    public abstract class MSourceCore : MObjectCore
    {
        private readonly Dictionary<eMFormatType, M_VID_PROPS> videoFormats = new Dictionary<eMFormatType, M_VID_PROPS>();
        private readonly Dictionary<eMFormatType, M_AUD_PROPS> audioFormats = new Dictionary<eMFormatType, M_AUD_PROPS>();

        private protected MSourceCore()
        {
        }

        private protected string FileName { get; private set; }

        public void FileNameSet(string bsPath, string bsProps)
        {
            FileName = bsPath;
        }

        public void FilePlayStart()
        {
            State = eMState.eMS_Running;
        }

        public void FilePlayStop(double dblDelay = 0)
        {
            State = eMState.eMS_Stopped;
        }

        public void ObjectNameGet(out string pbsName)
        {
            pbsName = Name;
        }

        public void ObjectNameSet(string bsName)
        {
            Name = bsName;
        }

        /// <summary>
        /// A frame carries the object's output format and no picture.
        /// </summary>
        public void ObjectFrameGet(out MFrame ppFrame, string bsProps)
        {
            ppFrame = new MFrame(new M_AV_PROPS { vidProps = Read(videoFormats, eMFormatType.eMFT_Output) });
        }

        public void FormatVideoGet(eMFormatType eType, out M_VID_PROPS pVidProps, out int pnIndex, out string pbsName)
        {
            pVidProps = Read(videoFormats, eType);
            pnIndex = -1;
            pbsName = null;
        }

        public void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pVidProps)
        {
            Write(videoFormats, eType, pVidProps);
        }

        /// <summary>
        /// Nothing is opened or captured, so no formats are listed.
        /// </summary>
        public void FormatVideoGetCount(eMFormatType eType, out int pnCount)
        {
            pnCount = 0;
        }

        public void FormatVideoGetByIndex(eMFormatType eType, int nIndex, out M_VID_PROPS pVidProps, out string pbsName)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No formats are listed.");
        }

        public void FormatAudioGet(eMFormatType eType, ref M_AUD_PROPS pAudProps, ref int pnIndex, ref string pbsName)
        {
            pAudProps = Read(audioFormats, eType);
            pnIndex = -1;
            pbsName = null;
        }

        public void FormatAudioSet(eMFormatType eType, ref M_AUD_PROPS pAudProps)
        {
            Write(audioFormats, eType, pAudProps);
        }

        /// <summary>
        /// Nothing is decoded or captured, so there are no audio tracks.
        /// </summary>
        public void AudioTracksGetCount(out int pnCount)
        {
            pnCount = 0;
        }

        public void AudioTrackGetByIndex(int nIndex, out string pbsName, out IMAudioTrack ppTrack)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "There are no audio tracks.");
        }
    }
}
