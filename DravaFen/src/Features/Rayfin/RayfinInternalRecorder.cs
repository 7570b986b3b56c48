/*
 * Starts recording through the REST helper instead of a local writer, and attaches itself to the
 * embedded data inputs that a FileSloughDetector finds. StartRecordingAsync builds the detector on
 * the dispatcher from the first EmbeddedTimecodeInput in inputs. It then detaches from the plugins
 * of the previous start, attaches to the new ones, and asks the REST helper to start. Stopping
 * completes at once, and the only path reported is the REST recording endpoint.
 */
using MPLATFORMLib;
using DravaFen.Features.DataSync;
using SymeBex.Interfaces;

namespace DravaFen.Features.Rayfin
{
    public class RayfinInternalRecorder(RestHelper restHelper, IEnumerable<IMPlugins> inputs, IDispatcher dispatcher) :
        IRecordingTimer
    {
        public List<IRecordingTimer> CompositeRecordingTimers { get; } = [];

        private readonly List<IMPlugins> addedPlugins = [];

        public async Task StartRecordingAsync()
        {
            FileSloughDetector? sloughDetector = null;
            // First throws InvalidOperationException when inputs holds no EmbeddedTimecodeInput;
            // the detector is assigned inside the dispatcher call and read only after the await.
            await dispatcher.InvokeAsync(() =>
                sloughDetector = new FileSloughDetector(restHelper, inputs.OfType<EmbeddedTimecodeInput>().First()));

            // Removing the previous start's attachments first keeps repeated starts from adding
            // this recorder to the same input twice; addedPlugins holds every detector plugin, not
            // only data inputs.
            foreach (var plugin in addedPlugins)
            {
                if (plugin is EmbeddedDataInput input)
                    input.AttachedRecorders.Remove(this);
            }
            addedPlugins.Clear();
            
            foreach (var plugin in sloughDetector!.Plugins)
            {
                if (plugin is EmbeddedDataInput input)
                    input.AttachedRecorders.Add(this);
                addedPlugins.Add(plugin);
                
            }
            
            await restHelper.StartRecordingAsync();
        }


        public Task StopRecordingAsync()
        {
            return Task.CompletedTask;
        }

        public Task<string[]> GetCurrentPathsAsync()
        {
            return Task.FromResult<string[]>([restHelper.RecordingEndpoint]);
        }


        public MPlatform Platform { get; set; } = new();
        public MCharGen2Class CharGen { get; set; } = new();
        public bool IsRecording { get; set; }
        public bool IsRepurposing { get; set; }


        public string FilenameTemplate { get; } = "rayfin";

        public string SlugTemplate { get; } = "some-rayfin-slug";

        public string[] BaseDirectories { get; } = [];
    }
}
