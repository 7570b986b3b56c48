using System;
using MPLATFORMLib;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class SoldeNiaPreview
        :
            MPreviewClass
    {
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
        /// Hides the base method, so calls made through an MPreviewClass reference skip this state
        /// tracking.
        /// </summary>
        public new void ObjectClose()
        {
            source = null;
            IsStarted = false;
            base.ObjectClose();
        }

        public new void ObjectStart(object pSource)
        {
            // The source and start state are recorded only after the base start succeeds, so a
            // failed start leaves them unchanged.
            base.ObjectStart(pSource);
            source = pSource;
            IsStarted = true;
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
