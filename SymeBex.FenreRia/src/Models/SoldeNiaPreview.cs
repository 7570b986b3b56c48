using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MPLATFORMLib;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class SoldeNiaPreview
        :
            MPreviewClass
    {
        /// <summary>
        /// Each started preview under the source it was started on, so that a source's preview can
        /// be found from the source.
        /// </summary>
        private static readonly ConcurrentDictionary<object, SoldeNiaPreview> previewsBySource = new ConcurrentDictionary<object, SoldeNiaPreview>();

        private bool? isStarted = new bool?();

        /// <summary>
        /// Holds the object passed to the last ObjectStart; null after ObjectClose.
        /// </summary>
        private object source;

        public SoldeNiaPreview() 
            : this(channel: 0) 
        { }
        
        public SoldeNiaPreview(int channel) 
        { 
            Channel = channel; 
        }

        public event EventHandler<bool?> IsStartedChanged;

        public int Channel { get; }

        /// <summary>
        /// The output device the preview's picture goes to, named as GetOutputs names it; null
        /// until one is chosen.
        /// </summary>
        public string Output { get; set; }

        public bool? IsStarted
        {
            get
            {
                return isStarted;
            }
            set
            {
                if (isStarted == value)
                {
                    return;
                }

                isStarted = value;
                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public object GetSource() 
        { 
            return source; 
        }

        /// <summary>
        /// The engine's renderer devices, each named with " Output" after the device name, so a
        /// device "Card 2" is listed as "Card 2 Output"; the device name is the output name
        /// without it.
        /// </summary>
        public IEnumerable<string> GetOutputs()
        {
            var outputs = new List<string>();
            var renderers = new MLiveClass();
            renderers.DeviceGetCount(0, "renderer", out int count);
            for (int i = 0; i < count; i++)
            {
                renderers.DeviceGetByIndex(0, "renderer", i, out string name, out _);
                outputs.Add(name + " Output");
            }

            return outputs;
        }

        /// <summary>
        /// Hides the base method, so calls made through an MPreviewClass reference skip this state
        /// tracking.
        /// </summary>
        public new void ObjectClose()
        {
            if (source != null)
            {
                previewsBySource.TryRemove(new KeyValuePair<object, SoldeNiaPreview>(source, this));
            }

            source = null;
            IsStarted = false;
            base.ObjectClose();
        }

        public new void ObjectStart(object pSource)
        {
            // The source and start state are recorded only after the base start succeeds, so a
            // failed start leaves them unchanged.
            base.ObjectStart(pSource);
            if (source != null)
            {
                // A start on a new source without a close moves the preview off the old one.
                previewsBySource.TryRemove(new KeyValuePair<object, SoldeNiaPreview>(source, this));
            }

            source = pSource;
            if (pSource != null)
            {
                previewsBySource[pSource] = this;
            }

            IsStarted = true;
        }

        /// <summary>
        /// The preview last started on the source and not closed since; null when there is none.
        /// </summary>
        internal static SoldeNiaPreview GetPreviewOf(object source)
        {
            return previewsBySource.TryGetValue(source, out var preview) ? preview : null;
        }

        public Task StartAsync(object o)
        {
            return Task.Run(() =>
            {
                ObjectStart(o);
            });
        }

        public Task StopAsync()
        {
            return Task.Run(() => 
            { 
                ObjectClose(); 
            });
        }
    }
}
