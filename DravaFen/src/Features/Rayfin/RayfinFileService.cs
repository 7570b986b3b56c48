/*
 * Keeps local copies of four camera name templates (recording and still, directory and filename)
 * and syncs them with the device over REST. LoadSettings reads them and normalizes placeholders to
 * the "${name}" form. The Set methods store a value, clear IsRefreshRequired, then send it with
 * the "$" dropped. ApplyStateAsync compares a RayfinState snapshot against the local copies and
 * sets IsRefreshRequired when any of them differ.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DravaFen.Features.Rayfin
{
    public class RayfinFileService
    {
        private readonly RestHelper restHelper;

        public event EventHandler<bool>? IsRefreshRequiredChanged;
        public event EventHandler<string>? RecordingDirectoryTemplateChanged;
        public event EventHandler<string>? RecordingFilenameTemplateChanged;
        public event EventHandler<string>? StillDirectoryTemplateChanged;
        public event EventHandler<string>? StillFilenameTemplateChanged;

        private bool isRefreshRequired;
        private string recordingdirectory;
        private string recordingfilename;
        private string stilldirectory;
        private string stillfilename;

        public RayfinFileService(RestHelper restHelper)
        {
            this.restHelper = restHelper;
        }

        /// <summary>
        /// Unlike the template properties, this raises its event only when the value actually
        /// changes.
        /// </summary>
        public bool IsRefreshRequired
        {
            get => isRefreshRequired;
            private set
            {
                if (isRefreshRequired == value)
                {
                    return;
                }

                isRefreshRequired = value;
                IsRefreshRequiredChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// This setter and the three below raise their event on every assignment, even when the
        /// value is the same.
        /// </summary>
        public string RecordingDirectory
        {
            get => recordingdirectory;
            set
            {
                recordingdirectory = value;
                RecordingDirectoryTemplateChanged?.Invoke(this, value);
            }
        }

        public string RecordingFilename
        {
            get => recordingfilename;
            set
            {
                recordingfilename = value;
                RecordingFilenameTemplateChanged?.Invoke(this, value);
            }
        }

        public string StillDirectory
        {
            get => stilldirectory;
            set
            {
                stilldirectory = value;
                StillDirectoryTemplateChanged?.Invoke(this, value);
            }
        }

        public string StillFilename
        {
            get => stillfilename;
            set
            {
                stillfilename = value;
                StillFilenameTemplateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Nothing is awaited, so this completes synchronously. State values are normalized before
        /// the comparison, so "{x}" and "${x}" count as equal. Until LoadSettings assigns the
        /// properties they are null, and null never equals the normalized string, so a refresh is
        /// reported.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state)
        {
            state.TryGetValue("recording.DirectoryTemplate", out string recordingdirectory);
            state.TryGetValue("recording.FilenameTemplate", out string recordingfilename);
            state.TryGetValue("still.DirectoryTemplate", out string stilldirectory);
            state.TryGetValue("still.FilenameTemplate", out string stillfilename);

            // Example: the local RecordingFilename is "${date}" and the state holds "{date}".
            // Normalizing gives "${date}" on both sides, so this pair is equal.
            if (StillDirectory != AddDollarIfMissing(stilldirectory) ||
                StillFilename != AddDollarIfMissing(stillfilename) ||
                RecordingDirectory != AddDollarIfMissing(recordingdirectory) ||
                RecordingFilename != AddDollarIfMissing(recordingfilename))
            {
                IsRefreshRequired = true;
            }
            else
            {
                IsRefreshRequired = false;
            }
        }

        public async Task LoadSettings()
        {
            // The four templates are read in turn. Any failure is swallowed, which leaves the
            // templates already read updated and IsRefreshRequired unchanged.
            try
            {
                // Get current stored values
                var stillDirectory = await restHelper.RestGetAsync<string>("/still/directorytemplate");
                this.StillDirectory = AddDollarIfMissing(stillDirectory);
                var stillFilename = await restHelper.RestGetAsync<string>("/still/filenametemplate");
                this.StillFilename = AddDollarIfMissing(stillFilename);
                var recordingDirectory = await restHelper.RestGetAsync<string>("/recording/directorytemplate");
                this.RecordingDirectory = AddDollarIfMissing(recordingDirectory);
                this.RecordingFilename = AddDollarIfMissing(await restHelper.RestGetAsync<string>("/recording/filenametemplate"));
                IsRefreshRequired = false;
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns false with nothing changed while a recording is in progress. If the check itself
        /// fails, it yields null, which is not true, so the update goes ahead. The local value and
        /// flag are set before the request, so they keep the new value even when the device rejects
        /// it.
        /// </summary>
        public async Task<bool> SetRecordingDirectoryTemplate(string value)
        {
            if (await IsRecordingInProgressAsync() == true)
            {
                return false;
            }

            RecordingDirectory = value;
            IsRefreshRequired = false;
            // The camera takes placeholders as "{name}", so the "$" is dropped before escaping.
            var temp = Uri.EscapeDataString(RecordingDirectory.Replace("${", "{"));
            var response = await restHelper.RestGetResponseAsync("/recording/directorytemplate/" + temp);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> SetRecordingFilenameTemplate(string value)
        {
            if (await IsRecordingInProgressAsync() == true)
            {
                return false;
            }

            RecordingFilename = value;
            IsRefreshRequired = false;
            var temp = Uri.EscapeDataString(RecordingFilename.Replace("${", "{"));
            var response = await restHelper.RestGetResponseAsync("/recording/filenametemplate/" + temp);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Still templates are sent without the recording-in-progress check that the recording
        /// setters use.
        /// </summary>
        public async Task<bool> SetStillDirectoryTemplate(string value)
        {
            StillDirectory = value;
            IsRefreshRequired = false;
            var temp = Uri.EscapeDataString(StillDirectory.Replace("${", "{"));
            var response = await restHelper.RestGetResponseAsync("/still/directorytemplate/" + temp);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> SetStillFilenameTemplate(string value)
        {
            StillFilename = value;
            IsRefreshRequired = false;
            var temp = Uri.EscapeDataString(StillFilename.Replace("${", "{"));
            var response = await restHelper.RestGetResponseAsync("/still/filenametemplate/" + temp);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true or false when the response body parses as a bool, and null when the request
        /// throws or the body is not "true" or "false". Callers compare with == true, so null is
        /// treated as not recording.
        /// </summary>
        private async Task<bool?> IsRecordingInProgressAsync()
        {
            HttpResponseMessage response = null;
            try
            {
                response = await restHelper.RestGetResponseAsync("recording/isrecording");
            }
            catch(Exception ex)
            {
            }

            if (response is not null && bool.TryParse(await response.Content.ReadAsStringAsync(), out var isRecordingBool))
            {
                if (isRecordingBool is true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: "{date}_{time}" becomes "${date}_${time}". If any "${" is already present the
        /// template is returned as is, so "${date}_{time}" stays unchanged. A null or empty
        /// template becomes "".
        /// </summary>
        private string AddDollarIfMissing(string template)
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }

            var pattern = @"\$\{";
            if (System.Text.RegularExpressions.Regex.IsMatch(template, pattern))
            {
                return template;
            }

            // If no ${ exists replace any without the $
            return template.Replace("{", "${");
        }
    }
}
