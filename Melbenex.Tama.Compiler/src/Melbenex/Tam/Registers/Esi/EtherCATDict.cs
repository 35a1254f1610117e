namespace Melbenex.Tam.Registers.Esi {
    using System;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using Melbenex.Tama.Compiler;

    /// <summary>
    /// The ESI register dictionary of one register layout, read from an <c>EsiDict.&lt;rlid&gt;.xml</c>
    /// file or an embedded <c>EsiDict_&lt;rlid&gt;</c> resource entry. The XML is an ETG.2000
    /// <c>Dictionary</c> element, either as the root or anywhere below it (so a whole
    /// <c>EtherCATInfo</c> file with <c>Descriptions/Devices/Device/Profile/Dictionary</c> works too;
    /// the first <c>Dictionary</c> in document order is used).
    /// </summary>
    public class EtherCATDict {

        private static readonly XmlSerializer DictionarySerializer = new XmlSerializer(typeof(DictionaryType));

        /// <summary>Wraps a dictionary; missing <c>DataTypes</c> or <c>Objects</c> become empty arrays.</summary>
        public EtherCATDict(DictionaryType dictionary) {
            if (dictionary.DataTypes == null)
                dictionary.DataTypes = new DataTypeType[0];
            if (dictionary.Objects == null)
                dictionary.Objects = new ObjectType[0];
            this.Dictionary = dictionary;
        }

        /// <summary>The dictionary; its <c>DataTypes</c> and <c>Objects</c> are never null.</summary>
        public DictionaryType Dictionary { get; }

        /// <summary>Reads a dictionary file.</summary>
        /// <exception cref="IOException">
        /// The file cannot be read, or it is not well-formed XML, holds no <c>Dictionary</c> or does
        /// not match the classes (the <see cref="XmlException"/> or
        /// <see cref="InvalidOperationException"/> is the inner exception).
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">The file may not be read.</exception>
        public static EtherCATDict Load(string path) {
            using (var stream = File.OpenRead(path)) {
                return Read(stream, path);
            }
        }

        /// <summary>Reads a dictionary from the bytes of an XML document, as <see cref="Load"/> reads a file.</summary>
        /// <exception cref="IOException">The bytes are not a valid dictionary (see <see cref="Load"/>).</exception>
        public static EtherCATDict LoadFromBytes(byte[] bytes) {
            using (var stream = new MemoryStream(bytes, false)) {
                return Read(stream, "The ESI dictionary resource");
            }
        }

        private static EtherCATDict Read(Stream stream, string source) {
            try {
                using (var reader = XmlReader.Create(stream)) {
                    if (reader.MoveToContent() != XmlNodeType.Element || (reader.Name != "Dictionary" && !reader.ReadToDescendant("Dictionary")))
                        throw new IOException(source + " holds no Dictionary element.");
                    using (var dictionaryReader = reader.ReadSubtree()) {
                        return new EtherCATDict((DictionaryType)DictionarySerializer.Deserialize(dictionaryReader));
                    }
                }
            } catch (XmlException e) {
                throw new IOException(source + " is not well-formed XML: " + e.Message, e);
            } catch (InvalidOperationException e) {
                // XmlSerializer reports the position in the message and the cause in the inner exception.
                throw new IOException(source + " is not a valid ESI dictionary: " + e.FullMessage(), e);
            }
        }

        /// <summary>Parses an ESI HexDecValue: <c>#x</c> and hex digits, or decimal digits.</summary>
        internal static uint ParseHexDec(string value) =>
            value.StartsWith("#x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(value.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)
                : uint.Parse(value, CultureInfo.InvariantCulture);
    }
}
