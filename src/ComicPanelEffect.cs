/*
 * An XML-serialized database entry describing one comic panel effect sprite: the file and bundle
 * it loads from, how it is anchored and offset, its scale, layer, sort order and tint, and the
 * tags used to select it.
 */
using System.Xml.Serialization;
using UnityEngine;

namespace Derelicts
{
  [XmlRoot]
  public class ComicPanelEffect : DatabaseEntry
  {
    [XmlElement]
    public string Filename { get; set; }

    [XmlElement]
    public string BundleName { get; set; }

    [XmlElement]
    public ComicPanelEffectType Type { get; set; }

    [XmlElement]
    public AnchorType AnchorType { get; set; }

    [XmlElement]
    public string AnchorName { get; set; }

    [XmlElement]
    public float RandomOffsetRadius { get; set; }

    [XmlElement]
    public Vector2 FixedOffset { get; set; }

    [XmlElement]
    public Vector2 Scale { get; set; }

    [XmlElement]
    public string FixedLayer { get; set; }

    [XmlElement]
    public int SortingOrder { get; set; }

    [XmlArray]
    public string[] Tags { get; set; }

    [XmlElement]
    public Color Color { get; set; }

    /// <summary>
    /// Scale defaults to one and Tags to an empty array; an empty Tags only matches queries with no
    /// tags or with nothing but "random".
    /// </summary>
    public ComicPanelEffect()
    {
      this.Scale = Vector2.one;
      this.Tags = new string[0];
    }
  }
}
