/*
 * Holds where recordings are stored, as a base directory plus directory and filename templates,
 * and keeps these values in step with SCIPathSourceService in both directions. Each setter
 * forwards a changed value to the service, and the service's change events write back through the
 * same setters. Set returns false for a value equal to the one held, so an event carrying the
 * current value is not sent back to the service. The parameterless constructor is used for JSON
 * and leaves the service null, so setters then only store values. ApplySettingsAsync copies all
 * three values from another instance.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Standard.Interfaces;
using DravaFen.Services;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using SymeBex.Attributes;

namespace DravaFen.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class SCIPathSourceVM : ObservableObject, ISetting, IId
    {
        readonly SCIPathSourceService service;
        DirectoryInfo baseDirectory;
        string directoryTemplate;
        string mediaFilenameTemplate;
        RelayCommand selectDirectoryCmd;

        [JsonConstructor]
        public SCIPathSourceVM()
        {

        }

        [PreferredConstructor]
        public SCIPathSourceVM(SCIPathSourceService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("PathSourceService cannot be null");
            }

            this.service = service;

            // These defaults go through the setters, so they are also pushed to the service; the
            // handlers below are attached only afterwards.
            DirectoryTemplate = "${channelname}\\${yyyy}\\${MM}\\${dd}";
            FilenameTemplate = "${HH}${mm}${ss}_${fff}";

            // The handlers assign through the setters, so only a differing value raises
            // PropertyChanged and is forwarded to the service again.
            service.BaseDirectoryChanged += (_, e) => BaseDirectory = e;
            service.DirectoryTemplateChanged += (_, e) => DirectoryTemplate = e;
            service.FilenameTemplateChanged += (_, e) => FilenameTemplate = e;
        }

        /// <summary> The path where recordings are stored.</summary>
        public DirectoryInfo BaseDirectory
        {
            get => baseDirectory;
            set
            {
                if (Set(ref baseDirectory, value))
                {
                    // The null-conditional call lets a deserialized instance, which has no
                    // service, accept values without forwarding them.
                    service?.SetBaseDirectory(value);
                }
            }
        }

        public string DirectoryTemplate
        {
            get => directoryTemplate;
            set
            {
                if (Set(ref directoryTemplate, value))
                {
                    service?.SetDirectoryTemplate(value);
                }
            }
        }

        [PrimaryKey]
        public int Id { get; set; }

        /// <summary> The template to use when setting a name on the media file. </summary>
        public string FilenameTemplate
        {
            get => mediaFilenameTemplate;
            set
            {
                if (Set(ref mediaFilenameTemplate, value))
                {
                    service?.SetFilenameTemplate(value);
                }
            }
        }

        #region commands

        /// <summary>
        /// Kept out of JSON so only the settings are serialized; the command is created on first
        /// access and reused afterwards.
        /// </summary>
        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd => selectDirectoryCmd ?? (selectDirectoryCmd = new RelayCommand(() =>
            {
                var dialog = new FolderBrowserDialog();
                // Cancelling leaves BaseDirectory unchanged; otherwise the chosen path goes
                // through the setter and so reaches the service.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    BaseDirectory = new DirectoryInfo(dialog.SelectedPath);
                }
            })
        );


        #endregion commands




        public Task ApplySettingsAsync(object clone)
        {
            // Assigning through the setters raises change notifications and forwards each
            // differing value to the service.
            var clone2 = clone as SCIPathSourceVM;
            BaseDirectory = clone2.BaseDirectory;
            DirectoryTemplate = clone2.DirectoryTemplate;
            FilenameTemplate = clone2.FilenameTemplate;
            return Task.CompletedTask;
        }
    }
}
