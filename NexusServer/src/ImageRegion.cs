/*
 * XML-serialisable description of one image region in a layout: every property maps to an
 * attribute of the same name, with Guid written as GUID. Unlike Region, it carries an Image value
 * instead of Prefix and Suffix.
 */
using System;
using System.Xml.Serialization;

public class ImageRegion
{
	[XmlAttribute(AttributeName = "FieldKey")]
	public string FieldKey { get; set; }
	[XmlAttribute(AttributeName = "FontColour")]
	public string FontColour { get; set; }
	[XmlAttribute(AttributeName = "FontName")]
	public string FontName { get; set; }
	[XmlAttribute(AttributeName = "FontSize")]
	public int FontSize { get; set; }
	[XmlAttribute(AttributeName = "GUID")]
	public Guid Guid { get; set; }
	[XmlAttribute(AttributeName = "Image")]
	public string Image { get; set; }
	[XmlAttribute(AttributeName = "Left")]
	public int Left { get; set; }
	[XmlAttribute(AttributeName = "RegionType")]
	public string RegionType { get; set; }
	[XmlAttribute(AttributeName = "Text")]
	public string Text { get; set; }
	[XmlAttribute(AttributeName = "Top")]
	public int Top { get; set; }

	public ImageRegion()
	{
	}
}
