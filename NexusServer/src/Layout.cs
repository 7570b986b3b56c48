/*
 * XML root element Layout describing one overlay layout, with size, name, source and colour as
 * attributes and its regions and image regions as child elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[XmlRoot(ElementName = "Layout")]
public class Layout
{
	[XmlAttribute(AttributeName = "DesignerColour")]
	public string DesignerColour { get; set; }
	[XmlAttribute(AttributeName = "GUID")]
	public Guid Guid { get; set; }
	[XmlAttribute(AttributeName = "Height")]
	public int Height { get; set; }
	/// <summary>
	/// Without a wrapper element, each ImageRegion child appears directly under Layout.
	/// </summary>
	[XmlElement(ElementName = "ImageRegion")]
	public List<ImageRegion> ImageRegions { get; set; }
	[XmlAttribute(AttributeName = "Name")]
	public string Name { get; set; }
	[XmlElement(ElementName = "Region")]
	public List<Region> Regions { get; set; }
	[XmlAttribute(AttributeName = "Source")]
	public string Source { get; set; }
	[XmlAttribute(AttributeName = "Width")]
	public int Width { get; set; }

	public Layout() { }
}
