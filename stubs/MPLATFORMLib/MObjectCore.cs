// Stand-in for the video engine's COM interop library (MPLATFORMLib): the state that every engine
// object keeps. Nothing is captured, decoded, mixed, encoded or rendered; an object only holds what it
// was given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MPLATFORMLib
{
    internal sealed class MObjectCore
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, string> props = new Dictionary<string, string>();
        private readonly Dictionary<eMFormatType, M_VID_PROPS> videoFormats = new Dictionary<eMFormatType, M_VID_PROPS>();
        private readonly Dictionary<eMFormatType, M_AUD_PROPS> audioFormats = new Dictionary<eMFormatType, M_AUD_PROPS>();
        private readonly Dictionary<string, (string Name, string Param)> devices = new Dictionary<string, (string Name, string Param)>();
        private readonly List<object> plugins = new List<object>();

        public string Name { get; set; }

        public eMState State { get; set; }

        public object Source { get; private set; }

        public void Start(object source)
        {
            Source = source;
            State = eMState.eMS_Running;
        }

        public void Close()
        {
            Source = null;
            State = eMState.eMS_Closed;
        }

        /// <summary>
        /// A property that was never set reads as null.
        /// </summary>
        public string PropsGet(string name)
        {
            lock (sync)
            {
                return props.TryGetValue(name, out var value) ? value : null;
            }
        }

        public void PropsSet(string name, string value)
        {
            lock (sync)
            {
                props[name] = value;
            }
        }

        /// <summary>
        /// The direct children of a node: for "file::info" the names set as "file::info::x".
        /// </summary>
        private List<KeyValuePair<string, string>> Children(string node)
        {
            var prefix = node + "::";
            return props
                .Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal) && p.Key.IndexOf("::", prefix.Length, StringComparison.Ordinal) < 0)
                .Select(p => new KeyValuePair<string, string>(p.Key.Substring(prefix.Length), p.Value))
                .ToList();
        }

        public int PropsGetCount(string node)
        {
            lock (sync)
            {
                return Children(node).Count;
            }
        }

        public void PropsGetByIndex(string node, int index, out string name, out string value)
        {
            lock (sync)
            {
                var child = Children(node)[index];
                name = child.Key;
                value = child.Value;
            }
        }

        /// <summary>
        /// A format that was never set reads as all zeros.
        /// </summary>
        public M_VID_PROPS VideoGet(eMFormatType type)
        {
            lock (sync)
            {
                return videoFormats.TryGetValue(type, out var value) ? value : default;
            }
        }

        public void VideoSet(eMFormatType type, M_VID_PROPS value)
        {
            lock (sync)
            {
                videoFormats[type] = value;
            }
        }

        public M_AUD_PROPS AudioGet(eMFormatType type)
        {
            lock (sync)
            {
                return audioFormats.TryGetValue(type, out var value) ? value : default;
            }
        }

        public void AudioSet(eMFormatType type, M_AUD_PROPS value)
        {
            lock (sync)
            {
                audioFormats[type] = value;
            }
        }

        public (string Name, string Param) DeviceGet(string type)
        {
            lock (sync)
            {
                return devices.TryGetValue(type, out var value) ? value : default;
            }
        }

        public void DeviceSet(string type, string name, string param)
        {
            lock (sync)
            {
                devices[type] = (name, param);
            }
        }

        public void PluginsAdd(object plugin, int position)
        {
            lock (sync)
            {
                plugins.Insert(Math.Clamp(position, 0, plugins.Count), plugin);
            }
        }

        public void PluginsRemove(object plugin)
        {
            lock (sync)
            {
                plugins.Remove(plugin);
            }
        }

        public void PluginsReorder(object plugin, int position)
        {
            lock (sync)
            {
                if (!plugins.Remove(plugin))
                {
                    throw new ArgumentException("The plugin is not in the chain.", nameof(plugin));
                }

                plugins.Insert(position < 0 ? plugins.Count : Math.Min(position, plugins.Count), plugin);
            }
        }

        /// <summary>
        /// A frame carries the object's output format and no picture.
        /// </summary>
        public MFrame FrameGet()
        {
            return new MFrame(new M_AV_PROPS { vidProps = VideoGet(eMFormatType.eMFT_Output) });
        }
    }
}
