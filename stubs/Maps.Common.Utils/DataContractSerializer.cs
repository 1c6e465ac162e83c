// Stand-in for the host's data contract serialization helper (Maps.Common.Utils).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Writes and reads objects as data contract XML.
    /// </summary>
    public static class DataContractSerializer
    {
        /// <summary>
        /// Writes the object to the stream as XML, indented when <paramref name="humanReadable"/> is set.
        /// The stream is left open.
        /// </summary>
        public static void Serialize(Stream stream, object data, bool humanReadable = false, IEnumerable<Type> knownTypes = null)
        {
            var settings = new XmlWriterSettings { Indent = humanReadable, CloseOutput = false };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                new global::System.Runtime.Serialization.DataContractSerializer(data.GetType(), knownTypes).WriteObject(writer, data);
            }
        }

        /// <summary>
        /// Reads an object of type <typeparamref name="T"/> from XML in the stream.
        /// </summary>
        public static T Deserialize<T>(Stream stream, IEnumerable<Type> knownTypes = null)
        {
            return (T)new global::System.Runtime.Serialization.DataContractSerializer(typeof(T), knownTypes).ReadObject(stream);
        }

        /// <summary>
        /// Reads an object of type <typeparamref name="T"/> from XML in the stream, or, failing that,
        /// from the binary XML form. Returns the default value when neither can be read.
        /// </summary>
        public static T DeserializeWithBinaryFallback<T>(Stream stream)
        {
            long start = stream.CanSeek ? stream.Position : 0;
            try
            {
                return Deserialize<T>(stream);
            }
            catch (Exception ex) when (ex is SerializationException || ex is XmlException)
            {
                if (!stream.CanSeek)
                {
                    return default(T);
                }
            }

            stream.Position = start;
            try
            {
                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
                {
                    return (T)new global::System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(reader);
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is XmlException)
            {
                return default(T);
            }
        }
    }
}
