/*
 * Small XmlReader and XmlWriter helpers. They write a boolean element, walk an element's children
 * through a table of callbacks keyed by name, and read a Base64 element into a fixed-size
 * MemoryStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

static class XmlHelper
{
public static void WriteBooleanElement(XmlWriter writer, string name, bool val)
{
	writer.WriteStartElement(name);
	// WriteValue with a bool writes the XML Schema form, "true" or "false".
	writer.WriteValue(val);
	writer.WriteEndElement();
}

public static void SkipElement(XmlReader reader)
{
	reader.Skip();
}

public static void ReadWithHandlers(XmlReader reader, Dictionary<string,VoidCallback> handlers, String endElem)
{
	// Depth of the opening element. The loop ends only at an end tag with this depth and the name
	// endElem, or at end of file.
	int depth = reader.Depth;

	reader.Read();

	while (true) {
		if(handlers.ContainsKey(reader.Name)) {
			// Each handler must advance the reader itself. Unmatched nodes are skipped so the loop
			// keeps moving.
			handlers[reader.Name]();
		} else {
			SkipElement(reader);
		}

		if (reader.EOF) {
			break;
		}
		if (depth != reader.Depth || reader.NodeType != XmlNodeType.EndElement || !reader.Name.Equals(endElem)) {
			continue;
		}

		reader.ReadEndElement();
		break;
	}
}

static byte[] _data = new byte[8];

public static MemoryStream ReadBase64Stream(XmlReader reader, int size)
{
	// At most size bytes are kept. The read count is ignored, so shorter content leaves trailing
	// zeros in buffer.
	byte[] buffer = new byte[size];

	//実際のデータ読み込み
	reader.ReadElementContentAsBase64(buffer, 0, size);

	//結果格納用 (not disposed here: the caller reads it)
	MemoryStream stream = new MemoryStream(buffer);
	//parameter残り掃除
	while (true) {
		// Drains any remaining content into the shared 8-byte scratch array until 0 is returned,
		// which leaves the reader past the element.
		if (0 == reader.ReadElementContentAsBase64(_data, 0, _data.Length)) {
			break;
		}
	}
	return stream;
}
}
