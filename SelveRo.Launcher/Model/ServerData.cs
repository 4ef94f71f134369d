/*
 * Holds one server's name and address and reads or writes them as XML attributes on an element
 * that the caller opens and closes.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
namespace SelveRo.Launcher.Model
{
	internal class ServerData : IXmlSerializable
	{
		public string Name { get; set; }

		public string Address { get; set; }

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// A missing attribute leaves its property unchanged; the final Read moves past the element
		/// so the caller's loop can reach the next sibling.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			if (reader.MoveToAttribute("Name"))
			{
				this.Name = reader.Value;
			}
			if (reader.MoveToAttribute("Address"))
			{
				this.Address = reader.Value;
			}
			reader.Read();
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteAttributeString("Name", this.Name);
			writer.WriteAttributeString("Address", this.Address);
		}
	}
}
