/*
 * Defines the serializable model of a card design: a card size, side and magstripe flags, and
 * front and back documents made of layers of text and image elements. GetElements flattens both
 * sides into one sequence of elements, which callers filter by element type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Design
{
	public enum LayerType
	{
		Background,
		Content,
		Special,
		Overlay
	}

	/// <summary>
	/// The card's size, in MeasurementUnit ("mm" or "in").
	/// </summary>
	public class CardDesign
	{
		public double Width { get; set; }
		public double Height { get; set; }
		public string MeasurementUnit { get; set; }
	}

	/// <summary>
	/// Position and size are in the card's measurement unit.
	/// </summary>
	[XmlInclude(typeof(TextElementState))]
	[XmlInclude(typeof(ImageElementState))]
	public abstract class ElementState
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
	}

	public class TextElementState : ElementState
	{
		public string Text { get; set; }
		public string FontFamilyName { get; set; }
		public double FontSize { get; set; }
	}

	public class ImageElementState : ElementState
	{
		/// <summary>
		/// XmlSerializer writes this as base64 text.
		/// </summary>
		public byte[] ImageData { get; set; }
	}

	public class LayerState
	{
		public LayerType Type { get; set; }
		/// <summary>
		/// Initialized so a new layer, or a deserialized one without elements, has an empty list.
		/// </summary>
		public List<ElementState> Elements { get; set; } = new List<ElementState>();
	}

	public class DocumentState
	{
		public List<LayerState> Layers { get; set; } = new List<LayerState>();
	}

	public class CardDesignState
	{
		public CardDesign CardDesign { get; set; } = new CardDesign();
		public bool IsSingleSided { get; set; }
		public bool HasMagstripe { get; set; }
		public DocumentState FrontDocument { get; set; } = new DocumentState();
		public DocumentState BackDocument { get; set; } = new DocumentState();

		public IEnumerable<ElementState> GetElements()
		{
			// Front layers come first, then back layers, each in list order; the result is lazy,
			// so it reflects the lists at the time they are enumerated.
			return FrontDocument.Layers.Concat(BackDocument.Layers).SelectMany(layer => layer.Elements);
		}
	}
}
