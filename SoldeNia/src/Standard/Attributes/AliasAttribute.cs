using System;

namespace SoldeNia.Standard.Attributes
{
    /// <summary>
    /// Gives a member a second name it is also known by, e.g. a remote command called under an
    /// older name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AliasAttribute : Attribute
    {
        public AliasAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
