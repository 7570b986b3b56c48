using System.Collections.Generic;

namespace SymeBex.Settings
{
    /// <summary>
    /// One entry of a settings document: its name, its own text and its attributes.
    /// </summary>
    public class SettingNode
    {
        public SettingNode(string name, string value, Dictionary<string, string> attributes)
        {
            Name = name;
            Value = value;
            Attributes = attributes;
        }

        public string Name { get; }

        public string Value { get; }

        public Dictionary<string, string> Attributes { get; }
    }
}
