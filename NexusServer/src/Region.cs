/*
 * XML-serialisable description of one region in a layout, mapped attribute by attribute with Guid
 * written as GUID; it carries Prefix and Suffix where ImageRegion carries Image.
 */
using System;
using System.Xml.Serialization;

public class Region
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
	[XmlAttribute(AttributeName = "Left")]
	public int Left { get; set; }
	[XmlAttribute(AttributeName = "Prefix")]
	public string Prefix { get; set; }
	[XmlAttribute(AttributeName = "RegionType")]
	public string RegionType { get; set; }
	[XmlAttribute(AttributeName = "Suffix")]
	public string Suffix { get; set; }
	[XmlAttribute(AttributeName = "Text")]
	public string Text { get; set; }
	[XmlAttribute(AttributeName = "Top")]
	public int Top { get; set; }

	/// <summary>
	/// XmlSerializer needs this public parameterless constructor to create instances while reading.
	/// </summary>
	public Region()
	{
	}
}
