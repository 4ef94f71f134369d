/*
 * Saves and loads a list of server entries as XML: a Servers root holds one Server element per
 * entry, and each entry writes or reads its own attributes. Deserialize walks the sibling Server
 * elements and returns them as an array, which is empty when there are none.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
namespace SelveRo.Launcher.Model.Serialization
{
	internal class XmlServerDataSerializer
	{
		public void Serialize(TextWriter writer, IEnumerable<ServerData> data)
		{
			XmlWriterSettings settings = new XmlWriterSettings
			{
				Indent = true
			};
			using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
			{
				xmlWriter.WriteStartElement("Servers");
				foreach (ServerData serverData in data)
				{
					xmlWriter.WriteStartElement("Server");
					serverData.WriteXml(xmlWriter);
					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
			}
		}

		public ServerData[] Deserialize(TextReader reader)
		{
			List<ServerData> list = new List<ServerData>();
			using (XmlReader xmlReader = XmlReader.Create(reader))
			{
				// Throws an XmlException unless the root is Servers; MoveToContent then skips
				// whitespace so the loop starts on the first child element.
				xmlReader.ReadStartElement("Servers");
				xmlReader.MoveToContent();
				// Each ReadXml call must move the reader past its element, otherwise this test
				// keeps seeing the same Server element and never ends.
				while (xmlReader.Name == "Server")
				{
					ServerData serverData = new ServerData();
					serverData.ReadXml(xmlReader);
					list.Add(serverData);
					xmlReader.MoveToContent();
				}
				if (xmlReader.NodeType == XmlNodeType.EndElement)
				{
					xmlReader.ReadEndElement();
				}
			}
			return list.ToArray();
		}
	}
}
