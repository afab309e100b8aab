using System.Collections.Generic;
using System.Xml;

namespace Velleza
{
	/// <summary>
	/// A parsed XML element: its name, child elements and attributes (node["Path"], null when
	/// missing).
	/// </summary>
	public class Xml
	{
		internal readonly XmlElement element;
		public readonly string nodeName;
		public readonly List<Xml> children = new List<Xml>();

		internal Xml(XmlElement element)
		{
			this.element = element;
			nodeName = element.Name;
			foreach (XmlNode n in element.ChildNodes)
				if (n is XmlElement)
					children.Add(new Xml((XmlElement)n));
		}

		public string this[string name]
		{
			get { return element.HasAttribute(name) ? element.GetAttribute(name) : null; }
		}

		/// <summary>
		/// The root element of an XML text; throws XmlException on malformed text.
		/// </summary>
		internal static Xml Parse(string text)
		{
			var doc = new XmlDocument();
			doc.LoadXml(text);
			return new Xml(doc.DocumentElement);
		}
	}
}
