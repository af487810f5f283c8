using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

static class XmlHelper
{
public static void WriteBooleanElement(XmlWriter writer, string name, bool val)
{
	writer.WriteStartElement(name);
	writer.WriteValue(val);
	writer.WriteEndElement();
	return;
}

public static void SkipElement(XmlReader reader)
{
	reader.Skip();
	return ;
}

public static void ReadWithHandlers(XmlReader reader, Dictionary<string,VoidCallback> list, String endElem)
{
	int depth = reader.Depth;

	reader.Read();

	while (true) {
		if(list.ContainsKey(reader.Name)) {
			list[reader.Name]();
		} else {
			SkipElement(reader);
		}

		if (reader.EOF) {
			break;
		}
		if ((false == (depth == reader.Depth)) || 
		    false == ((XmlNodeType.EndElement == reader.NodeType) && (reader.Name.Equals(endElem)))) {
			continue;
		}

		reader.ReadEndElement();
		break;
	}

	return ;
}

static byte[] _data = new byte[8];

public static MemoryStream ReadBase64Stream(XmlReader reader, int InSize)
{
	byte[] _retData = new byte[InSize];

	//実際のデータ読み込み
	reader.ReadElementContentAsBase64(_retData, 0, InSize);

	//結果格納用 (not disposed here: the caller reads it)
	MemoryStream retData = new MemoryStream(_retData);
	//parameter残り掃除
	while (true) {
		if (0 == reader.ReadElementContentAsBase64(_data, 0, _data.Length)) {
			break;
		}
	}
	return retData;
}
}
