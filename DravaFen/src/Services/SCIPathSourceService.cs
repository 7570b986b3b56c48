using System;
using System.IO;
using DravaFen.Features.Data;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;

namespace DravaFen.Services
{
    /// <summary>
    /// One place for the save path of a single channel: the base directory, the directory
    /// template and the filename template are handed on to the channel's recorder, its still
    /// pictures and the data log alike, and each change is announced after it has been handed on.
    /// </summary>
    public class SCIPathSourceService
    {
        private readonly SoldeNiaRecorder recorder;
        private readonly PicturePathVM picturePathVM;
        private readonly DataLoggingVM dataLoggingVM;

        public SCIPathSourceService(SoldeNiaRecorder recorder, PicturePathVM picturePathVM, DataLoggingVM dataLoggingVM)
        {
            this.recorder = recorder;
            this.picturePathVM = picturePathVM;
            this.dataLoggingVM = dataLoggingVM;
        }

        public event EventHandler<DirectoryInfo> BaseDirectoryChanged;
        public event EventHandler<string> DirectoryTemplateChanged;
        public event EventHandler<string> FilenameTemplateChanged;

        public void SetBaseDirectory(DirectoryInfo value)
        {
            recorder.SetDirectory(value);
            picturePathVM.BaseDirectory = value;
            dataLoggingVM.Directory = value;
            BaseDirectoryChanged?.Invoke(this, value);
        }

        public void SetDirectoryTemplate(string value)
        {
            recorder.DirectoryTemplate = value;
            picturePathVM.DirectoryTemplate = value;
            dataLoggingVM.DirectoryTemplate = value;
            DirectoryTemplateChanged?.Invoke(this, value);
        }

        public void SetFilenameTemplate(string value)
        {
            recorder.FilenameTemplate = value;
            picturePathVM.FilenameTemplate = value;
            dataLoggingVM.Filename = value;
            FilenameTemplateChanged?.Invoke(this, value);
        }
    }
}
