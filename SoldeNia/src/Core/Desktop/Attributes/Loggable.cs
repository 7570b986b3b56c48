/*
 * Declares an empty marker attribute with no properties or constructor arguments.
 */
using System;
namespace SoldeNia.Core.Desktop.Attributes
{
    public class Loggable : Attribute
    {
        public Loggable()
        {
        }
    }
}
