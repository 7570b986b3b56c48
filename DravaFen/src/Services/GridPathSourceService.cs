/*
 * Holds the three parts of the still-picture path: base folder, directory template and filename
 * template. Whenever one part changes, it recombines them into the PathTemplate of the stills
 * PathService and then raises that part's change event, so handlers already see the new template.
 */
using System;
using System.IO;

namespace DravaFen.Services
{
    public class GridPathSourceService
    {
        private readonly Features.Stills.PathService picturePathService;
        private string? baseDirectory;
        private string? directoryTemplate;
        private string? filenameTemplate;

        public string BaseDirectory => baseDirectory ?? string.Empty;
        public string DirectoryTemplate => directoryTemplate ?? string.Empty;
        public string FilenameTemplate => filenameTemplate ?? string.Empty;

        public GridPathSourceService(Features.Stills.PathService picturePathService)
        {
            this.picturePathService = picturePathService;
        }

        public event EventHandler<DirectoryInfo>? BaseDirectoryChanged;
        public event EventHandler<string>? DirectoryTemplateChanged;
        public event EventHandler<string>? FilenameTemplateChanged;

        public string GetFullPathTemplate()
        {
            // Unset parts count as empty. Leading and trailing slashes are trimmed because
            // Path.Combine discards everything before a rooted segment. Example: base D:\Pics,
            // directory "/Site/" and filename "img.jpg" give D:\Pics\Site\img.jpg.
            return Path.Combine((baseDirectory ?? string.Empty), (directoryTemplate ?? string.Empty).Trim(new char[] { '/', '\\' }), (filenameTemplate ?? string.Empty).Trim(new char[] { '/', '\\' }));
        }


        public void SetBaseDirectory(DirectoryInfo value)
        {
            baseDirectory = value.FullName;
            picturePathService.PathTemplate = GetFullPathTemplate();
            BaseDirectoryChanged?.Invoke(this, value);
        }

        public void SetDirectoryTemplate(string value)
        {
            directoryTemplate = value;
            picturePathService.PathTemplate = GetFullPathTemplate();
            DirectoryTemplateChanged?.Invoke(this, value);
        }

        public void SetFilenameTemplate(string value)
        {
            filenameTemplate = value;
            picturePathService.PathTemplate = GetFullPathTemplate();
            FilenameTemplateChanged?.Invoke(this, value);
        }
    }
}
