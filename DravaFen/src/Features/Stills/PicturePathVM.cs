/*
 * View model for where stills are saved. A base folder, a directory template and a filename
 * template, which use ${...} placeholders, are combined into one full template. That template is
 * pushed to the shared PathService whenever any of the three changes. The JSON constructor leaves
 * the PathService null and attaches no handler, so such an instance only holds values.
 * ApplySettingsAsync copies its folder and templates onto a live instance, whose setters then
 * trigger the push. An empty filename template is put back to the default.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeNia.Core.Enums;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DravaFen.Features.Stills
{
    [Obfuscation(Exclude = true)]
    public class PicturePathVM : ObservableObject, ISetting, IId
    {
        private readonly PathService picturePathService;
        private DirectoryInfo baseDirectory;
        /// <summary>
        /// Default directory template: channel name, then year, month and day folders.
        /// </summary>
        private string directoryTemplate = @"${channelname}\${yyyy}\${MM}\${dd}";
        private string filenameTemplate = DefaultFilenameTemplate;
        private ImageFileTypes fileType = DefaultFileType;
        private RelayCommand selectDirectoryCmd;
        private const string DefaultFilenameTemplate = "${HH}${mm}${ss}_${fff}";
        private const ImageFileTypes DefaultFileType = ImageFileTypes.JPEG;

        [JsonConstructor]
        public PicturePathVM(int id)
        {
            Id = id;
        }

        public PicturePathVM(int id, PathService picturePathService) : this(id)
        {
            this.picturePathService = picturePathService;
            PropertyChanged += PicturePathVM_PropertyChanged;
        }
        public event EventHandler<string> DirectoryTemplateChanged;
        public event EventHandler<string> FilenameTemplateChanged;

        public DirectoryInfo BaseDirectory
        {
            get => baseDirectory;
            set => Set(nameof(BaseDirectory), ref baseDirectory, value);
        }

        public string DirectoryTemplate
        {
            get => directoryTemplate;
            set => Set(nameof(DirectoryTemplate), ref directoryTemplate, value);
        }

        public string FilenameTemplate
        {
            get => filenameTemplate;
            set => Set(nameof(FilenameTemplate), ref filenameTemplate, value);
        }

        public ImageFileTypes FileType
        {
            get => fileType;
            set => Set(nameof(FileType), ref fileType, value);
        }

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd
            => selectDirectoryCmd ??= new RelayCommand(() =>
            {
                var dialog = new FolderBrowserDialog();
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // Setting the property, not the field, raises PropertyChanged, and that
                    // rebuilds the path template.
                    BaseDirectory = new DirectoryInfo(dialog.SelectedPath);
                }
            });

        /// <summary>
        /// Only the folder and the two templates are copied; FileType keeps its current value.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            var castClone = (PicturePathVM)clone;
            BaseDirectory = castClone.BaseDirectory;
            DirectoryTemplate = castClone.DirectoryTemplate;
            FilenameTemplate = castClone.FilenameTemplate;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Leading and trailing slashes are trimmed because a part that starts with a separator
        /// counts as rooted, and Path.Combine would drop everything before it. Example: C:\Pics,
        /// "\cam\${yyyy}\" and "${HH}" give "C:\Pics\cam\${yyyy}\${HH}". The extension is added
        /// later by PathService.
        /// </summary>
        public string GetFullPathTemplate()
            => Path.Combine(BaseDirectory?.FullName ?? string.Empty,
                (DirectoryTemplate ?? string.Empty).Trim('/', '\\'),
                (FilenameTemplate ?? string.Empty).Trim('/', '\\'));

        /// <summary>
        /// Putting back an empty FilenameTemplate runs this handler again for FilenameTemplate.
        /// That nested call raises FilenameTemplateChanged and updates the path. If the outer call
        /// was also for FilenameTemplate, it then returns so the work is not done twice.
        /// </summary>
        private void PicturePathVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(FilenameTemplate))
            {
                FilenameTemplate = DefaultFilenameTemplate;
                if (e.PropertyName == nameof(FilenameTemplate))
                {
                    return;
                }
            }

            if (e.PropertyName == nameof(FilenameTemplate))
            {
                FilenameTemplateChanged?.Invoke(this, FilenameTemplate);
            }

            if (e.PropertyName == nameof(DirectoryTemplate))
            {
                DirectoryTemplateChanged?.Invoke(this, DirectoryTemplate);
            }

            // Changes to FileType or Id leave the path template as it is.
            if (picturePathService != null && !string.IsNullOrEmpty(FilenameTemplate) &&
                e.PropertyName is nameof(BaseDirectory) or nameof(DirectoryTemplate) or nameof(FilenameTemplate))
            {
                picturePathService.PathTemplate = GetFullPathTemplate();
            }
        }
    }
}
