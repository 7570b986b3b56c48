// Stand-in for the video engine's COM interop library (MPLATFORMLib): the writer to files and network
// streams. It keeps its name and options, configuration, properties, source and state; it offers no
// encoders and writes nothing.
using System;
using System.Collections.Generic;

namespace MPLATFORMLib
{
    public class MWriterClass : MObjectCore
    {
        private readonly Dictionary<string, string> config = new Dictionary<string, string>();
        private string writerName;
        private string writerProps;

        public event MEventHandler OnEventSafe;

        public void WriterNameSet(string bsName, string bsProps)
        {
            writerName = bsName;
            writerProps = bsProps;
        }

        public void WriterNameGet(out string pbsName)
        {
            pbsName = writerName;
        }

        /// <summary>
        /// Keeps the value; no attributes come with it.
        /// </summary>
        public void ConfigSet(string bsName, string bsValue, out IMAttributes ppAttributes)
        {
            lock (config)
            {
                config[bsName] = bsValue;
            }

            ppAttributes = null;
        }

        /// <summary>
        /// No formats or codecs are offered, so every list is empty.
        /// </summary>
        public void ConfigGetCount(string bsName, out int pnCount)
        {
            pnCount = 0;
        }

        public void ConfigGetByIndex(string bsName, int nIndex, ref string pbsValue)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No options are offered.");
        }
    }
}
