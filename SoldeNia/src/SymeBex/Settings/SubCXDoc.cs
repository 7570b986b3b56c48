using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SymeBex.Settings.Interfaces;

namespace SymeBex.Settings
{
    /// <summary>
    /// Settings kept in one XML file under a root element named SoldeNia. A name such as
    /// "Overlay1\IsEnabled" is the element IsEnabled inside the element Overlay1. Every change is
    /// written to the file at once. An encrypted file is protected with the machine's data
    /// protection, so it can only be read on the machine that wrote it.
    /// </summary>
    public class SubCXDoc : ISettingsService
    {
        private const string RootName = "SoldeNia";
        private readonly object sync = new object();
        private XDocument document;
        private bool isEncrypted;

        public SubCXDoc(string fileName, bool isEncrypted = true)
        {
            Open(fileName, isEncrypted);
        }

        public string FileName { get; private set; }

        public void Open(string fileName)
        {
            Open(fileName, isEncrypted);
        }

        /// <summary>
        /// A file that does not exist yet gives an empty document and its folder; the file is made
        /// on the first change. A "\" in the name is this system's folder separator.
        /// </summary>
        public void Open(string fileName, bool isEncrypted)
        {
            lock (sync)
            {
                FileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
                this.isEncrypted = isEncrypted;

                if (!File.Exists(FileName))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
                    document = new XDocument(new XElement(RootName));
                    return;
                }

                var bytes = File.ReadAllBytes(FileName);
                if (isEncrypted)
                {
                    bytes = Unprotect(bytes);
                }

                using (var stream = new MemoryStream(bytes))
                {
                    document = XDocument.Load(stream);
                }
            }
        }

        public void Update(string name, object value)
        {
            lock (sync)
            {
                SetText(GetOrAdd(name), SettingText.ToText(value));
                Save();
            }
        }

        /// <summary>
        /// Sets the value and the attributes of the entry. An entry that is already there is only
        /// changed when overwrite is true. A null value leaves no text in the entry, but keeps the
        /// entries below it.
        /// </summary>
        public void Update(string name, object value, Dictionary<string, string> attributes, bool overwrite)
        {
            lock (sync)
            {
                var element = Find(name);
                if (element != null && !overwrite)
                {
                    return;
                }

                element ??= GetOrAdd(name);
                SetText(element, SettingText.ToText(value));
                foreach (var attribute in attributes ?? new Dictionary<string, string>())
                {
                    element.SetAttributeValue(attribute.Key, attribute.Value);
                }

                Save();
            }
        }

        public void Remove(string name)
        {
            lock (sync)
            {
                var element = Find(name);
                if (element == null || element == document.Root)
                {
                    return;
                }

                element.Remove();
                Save();
            }
        }

        /// <summary>
        /// The entries directly inside the root.
        /// </summary>
        public IEnumerable<SettingNode> LoadAll()
        {
            return LoadAll(RootName);
        }

        /// <summary>
        /// parent is either the root's name, SoldeNia, or the name of an entry.
        /// </summary>
        public IEnumerable<SettingNode> LoadAll(string parent)
        {
            lock (sync)
            {
                var element = parent == RootName ? document.Root : Find(parent);
                if (element == null)
                {
                    return new List<SettingNode>();
                }

                return element.Elements().Select(e => new SettingNode(
                    XmlConvert.DecodeName(e.Name.LocalName),
                    OwnText(e),
                    e.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value))).ToList();
            }
        }

        public bool TryLoad<T>(string name, out T value)
        {
            string text;
            lock (sync)
            {
                var element = Find(name);
                if (element == null)
                {
                    value = default;
                    return false;
                }

                text = OwnText(element);
            }

            if (SettingText.TryFromText(text, typeof(T), out var converted))
            {
                value = (T)converted;
                return true;
            }

            value = default;
            return false;
        }

        public T GetValue<T>(object owner, string propertyName)
        {
            return TryLoad(OwnerKey(owner, propertyName), out T value) ? value : default;
        }

        public void SetValue<T>(object owner, string propertyName, T value)
        {
            Update(OwnerKey(owner, propertyName), value);
        }

        /// <summary>
        /// Puts the entry first among the entries beside it.
        /// </summary>
        public void MoveToTop(string name)
        {
            Move(name, true);
        }

        /// <summary>
        /// Puts the entry last among the entries beside it.
        /// </summary>
        public void MoveToBottom(string name)
        {
            Move(name, false);
        }

        private void Move(string name, bool toTop)
        {
            lock (sync)
            {
                var element = Find(name);
                if (element == null || element == document.Root)
                {
                    return;
                }

                var parent = element.Parent;
                element.Remove();
                if (toTop)
                {
                    parent.AddFirst(element);
                }
                else
                {
                    parent.Add(element);
                }

                Save();
            }
        }

        /// <summary>
        /// The owner's entries sit under its SettingsID when it has one, otherwise under its type's
        /// name.
        /// </summary>
        private static string OwnerKey(object owner, string propertyName)
        {
            var id = owner.GetType().GetProperty("SettingsID")?.GetValue(owner)?.ToString();
            return (string.IsNullOrEmpty(id) ? owner.GetType().Name : id) + "\\" + propertyName;
        }

        private static IEnumerable<string> Parts(string name)
        {
            return (name ?? string.Empty).Split('\\').Where(p => p.Length > 0).Select(XmlConvert.EncodeLocalName);
        }

        private XElement Find(string name)
        {
            var element = document.Root;
            foreach (var part in Parts(name))
            {
                element = element.Element(part);
                if (element == null)
                {
                    return null;
                }
            }

            return element;
        }

        private XElement GetOrAdd(string name)
        {
            var element = document.Root;
            foreach (var part in Parts(name))
            {
                var child = element.Element(part);
                if (child == null)
                {
                    child = new XElement(part);
                    element.Add(child);
                }

                element = child;
            }

            return element;
        }

        private static string OwnText(XElement element)
        {
            return string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value));
        }

        private static void SetText(XElement element, string text)
        {
            element.Nodes().OfType<XText>().ToList().ForEach(t => t.Remove());
            if (!string.IsNullOrEmpty(text))
            {
                element.AddFirst(new XText(text));
            }
        }

        private void Save()
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(FileName));
            Directory.CreateDirectory(directory);

            var bytes = Encoding.UTF8.GetBytes(document.ToString());
            if (isEncrypted)
            {
                bytes = Protect(bytes);
            }

            File.WriteAllBytes(FileName, bytes);
        }

        private static byte[] Protect(byte[] bytes)
        {
            return ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        }

        private static byte[] Unprotect(byte[] bytes)
        {
            return ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
        }
    }
}
