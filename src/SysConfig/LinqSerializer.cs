/*
 * Converts objects to and from the XML form of DataContractJsonSerializer's JSON mapping, indented
 * and without a declaration, so SerializeLINQtoXML output can be fed back into
 * DeserializeLINQfromXML. Serialization uses the runtime type, so a null argument throws;
 * deserialization uses T and, with verifyObjectName true, requires the expected root element.
 */
using System.Text;
using System.IO;
using System.Xml;
using System.Runtime.Serialization.Json;

namespace PelvoDex.SysConfig
{
	class LinqSerializer
	{
		public static T DeserializeLINQfromXML<T>(string input)
		{
			DataContractJsonSerializer jsSerializer = new DataContractJsonSerializer(typeof(T));
			XmlReader reader = XmlReader.Create(new StringReader(input));
			T result = (T)jsSerializer.ReadObject(reader, true);
			reader.Close();

			return result;
		}

		public static string SerializeLINQtoXML<T>(T linqObject)
		{
			DataContractJsonSerializer jsSerializer = new DataContractJsonSerializer(linqObject.GetType());
			XmlWriterSettings wSettings = new XmlWriterSettings();
			wSettings.Indent = true;
			wSettings.OmitXmlDeclaration = true;
			StringBuilder sb = new StringBuilder();
			XmlWriter writer = XmlWriter.Create(sb, wSettings);
			jsSerializer.WriteObject(writer, linqObject);
			writer.Close();

			return sb.ToString();
		}
	}
}
