using System;

namespace SoldeNia.Standard.Attributes
{
    /// <summary>
    /// Marks a method that may be called from a remote client by its name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RemoteCommandAttribute : Attribute
    {
    }
}
