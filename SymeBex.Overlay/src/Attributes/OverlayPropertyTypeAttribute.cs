/*
 * Attribute that tags a code element with one OverlayPropertyTypes value, which is set in the
 * constructor and read back through the read-only PropertyType.
 */
using SymeBex.Overlay.Enums;
using System;

namespace SymeBex.Overlay.Attributes
{
    public class OverlayPropertyTypeAttribute : Attribute
    {
        public OverlayPropertyTypeAttribute(OverlayPropertyTypes propertyType)
        {

            PropertyType = propertyType;
        }

        public OverlayPropertyTypes PropertyType { get; }
    }
}
