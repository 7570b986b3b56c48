// Stand-in for the video engine's COM interop library (MPLATFORMLib): the state that every engine
// object keeps. Nothing is captured, decoded, mixed, encoded or rendered; an object only holds what it
// was given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MPLATFORMLib
{
    /// <summary>
    /// The base of the engine objects: their properties, devices, plugins, source and state, and the
    /// members that read and set them. Each object names its own interfaces.
    /// </summary>
    public abstract class MObjectCore
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, string> props = new Dictionary<string, string>();
        private readonly Dictionary<string, (string Name, string Param)> devices = new Dictionary<string, (string Name, string Param)>();
        private readonly List<object> plugins = new List<object>();

        private protected MObjectCore()
        {
        }

        private protected string Name { get; set; }

        private protected eMState State { get; set; }

        private protected object Source { get; private set; }

        /// <summary>
        /// A key that was never set reads as the default value: a property as null, a format as all zeros.
        /// </summary>
        private protected TValue Read<TKey, TValue>(Dictionary<TKey, TValue> map, TKey key)
        {
            lock (sync)
            {
                return map.TryGetValue(key, out var value) ? value : default;
            }
        }

        private protected void Write<TKey, TValue>(Dictionary<TKey, TValue> map, TKey key, TValue value)
        {
            lock (sync)
            {
                map[key] = value;
            }
        }

        public void ObjectStart(object pSource = null)
        {
            Source = pSource;
            State = eMState.eMS_Running;
        }

        public void ObjectClose()
        {
            Source = null;
            State = eMState.eMS_Closed;
        }

        public void ObjectStateGet(out eMState peState)
        {
            peState = State;
        }

        public void PropsGet(string bsName, out string pbsValue)
        {
            pbsValue = Read(props, bsName);
        }

        public void PropsSet(string bsName, string bsValue)
        {
            Write(props, bsName, bsValue);
        }

        /// <summary>
        /// The direct children of a node: for "file::info" the names set as "file::info::x".
        /// </summary>
        private protected List<KeyValuePair<string, string>> PropsChildren(string node)
        {
            var prefix = node + "::";
            lock (sync)
            {
                return props
                    .Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal) && p.Key.IndexOf("::", prefix.Length, StringComparison.Ordinal) < 0)
                    .Select(p => new KeyValuePair<string, string>(p.Key.Substring(prefix.Length), p.Value))
                    .ToList();
            }
        }

        private protected (string Name, string Param) DeviceGet(string type)
        {
            return Read(devices, type);
        }

        public void DeviceSet(string bsDeviceType, string bsName, string bsParam)
        {
            Write(devices, bsDeviceType, (bsName, bsParam));
        }

        public void PluginsAdd(object pPlugin, int nPosition)
        {
            lock (sync)
            {
                plugins.Insert(Math.Clamp(nPosition, 0, plugins.Count), pPlugin);
            }
        }

        public void PluginsRemove(object pPlugin)
        {
            lock (sync)
            {
                plugins.Remove(pPlugin);
            }
        }

        /// <summary>
        /// A negative position moves the plugin to the end of the chain.
        /// </summary>
        public void PluginsReorder(object pPlugin, int nPosition)
        {
            lock (sync)
            {
                if (!plugins.Remove(pPlugin))
                {
                    throw new ArgumentException("The plugin is not in the chain.", nameof(pPlugin));
                }

                plugins.Insert(nPosition < 0 ? plugins.Count : Math.Min(nPosition, plugins.Count), pPlugin);
            }
        }
    }
}
