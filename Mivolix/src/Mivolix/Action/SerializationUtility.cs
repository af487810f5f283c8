using System.IO;
using System;
using System.Xml;
using System.Collections.Generic;


namespace Mivolix.Action
{
    /// <summary>
    /// <param>Class that implements helper functions that can be used when handling serializing data for the purpose of
    /// writing the data to an Xml file. </param>
    /// </summary>
    internal static class SerializationUtility
    {
        /// <summary>
        /// Write a boolean to the Xml file.
        /// </summary>
        /// <param name="writer">XmlWriter object managing the Xml file.</param>
        /// <param name="name">Name of boolean element.</param>
        /// <param name="value">Boolean value to write.</param>
        public static void WriteBooleanElement(XmlWriter writer, string name, bool value)
        {
            writer.WriteStartElement(name);
            writer.WriteValue(value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Read/Skip current Xml element.
        /// </summary>
        /// <param name="reader">XmlReader object managing the Xml file.</param>
        public static void SkipElement(XmlReader reader)
        {
            reader.Skip();
        }

        /// <summary>
        /// Parses the content of an Xml file.
        /// </summary>
        /// <param name="reader">XmlReader object managing the Xml file.</param>
        /// <param name="readerDictionary">Dictionary of possible Xml elements with attached callback functions to invoke.</param>
        /// <param name="elementName">Name of current Xml element</param>
        public static void ParseTree(XmlReader reader, Dictionary<string, XmlElementFoundEventHandler> readerDictionary, string elementName)
        {
            // The depth is recorded before Read moves to the first child. The matching end tag
            // sits at this same depth, which is how the loop spots it.
            int startDepth = reader.Depth;
            reader.Read();

            do 
            {
                // A handler must move the reader past its element. Otherwise the loop dispatches
                // the same node again.
                if (readerDictionary.ContainsKey(reader.Name))
                {
                    readerDictionary[reader.Name]();
                }
                else
                {
                    // Skip passes over a whole subtree, so children of unknown elements are never
                    // dispatched.
                    SkipElement(reader);
                }

                // When elementName is null, parsing runs to the end of the document.
                if (elementName != null && startDepth == reader.Depth && reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals(elementName))
                {
                    reader.ReadEndElement();
                    break;
                }
            } while (!reader.EOF);
        }

        /// <summary>
        /// Reads an Xml element from a base-64 encoding into a memory stream.
        /// </summary>
        /// <param name="reader">XmlReader object managing the Xml file.</param>
        /// <param name="byteCount">The number of bytes of the data to read.</param>
        public static MemoryStream ReadElementContentsAsBaseEncodedBinary(XmlReader reader, int byteCount)
        {
            byte[] buffer = new byte[byteCount];
            // At most byteCount bytes are read. If the content is shorter, the rest of the buffer
            // stays zero.
            reader.ReadElementContentAsBase64(buffer, 0, byteCount);

            // Not disposed here: the caller reads the stream
            var ms = new MemoryStream(buffer);
            // Drains any Base64 left in the element until the call returns 0, which leaves the
            // reader past the end tag.
            do
            {
            }
            while (reader.ReadElementContentAsBase64(data, 0, data.Length) != 0);

            return ms;
        }

        /// <summary>
        /// Scratch buffer for the drain loop. Its contents are discarded.
        /// </summary>
        private static byte[] data = new byte[8];
    }

    internal delegate void XmlElementFoundEventHandler();
}
