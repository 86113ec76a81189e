/*
 * Round-trips a titled template through XML under a "template" root element, holding the data,
 * title and comments as string elements.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace FTM.Import
{
	[XmlType("template")]
	public class SyncSourceTemplate
	{
		static readonly XmlSerializer _serializer = new XmlSerializer(typeof(SyncSourceTemplate));

		[XmlElement("xmldata")]
		public string TemplateXml { get; set; }
		[XmlElement("title")]
		public string TemplateTitle { get; set; }
		[XmlElement("comments")]
		public string TemplateComments { get; set; }

		public string Serialize()
		{
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// Mapping an empty prefix to an empty namespace stops the default xsi and xsd
			// declarations from being written.
			ns.Add("", "");

			StringBuilder builder = new StringBuilder();
			using (XmlWriter xmlWriter = XmlWriter.Create(builder))
			{
				_serializer.Serialize(xmlWriter, this, ns);
			}

			return builder.ToString();
		}

		public static SyncSourceTemplate Deserialize(string xml)
		{
			SyncSourceTemplate template = null;

			// Null or empty input, malformed XML and a root of another type all produce null
			// instead of an exception.
			if (!String.IsNullOrEmpty(xml))
			{
				try
				{
					using (TextReader tr = new StringReader(xml))
					{
						template = _serializer.Deserialize(tr) as SyncSourceTemplate;
					}
				}
				catch (Exception)
				{
				}
			}
			return template;
		}
	}
}
