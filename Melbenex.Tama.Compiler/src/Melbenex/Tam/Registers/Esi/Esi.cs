namespace Melbenex.Tam.Registers.Esi {
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// The <c>Dictionary</c> element of an ESI description (ETG.2000): the data types and the
    /// objects of a register layout. Elements not modelled here are skipped when reading.
    /// </summary>
    [XmlRoot("Dictionary", Namespace = "")]
    public class DictionaryType {

        [XmlArrayItem("DataType", IsNullable = false)]
        public DataTypeType[] DataTypes { get; set; }

        [XmlArrayItem("Object", IsNullable = false)]
        public ObjectType[] Objects { get; set; }
    }

    /// <summary>
    /// One <c>Object</c> of the dictionary: a register (or, for arrays, one segment of it).
    /// </summary>
    public class ObjectType {

        /// <summary>Elements per array segment: sub-index 0 holds the count, 1 to 255 the elements.</summary>
        private const int ArraySegmentLength = 255;

        private Tam tam;

        /// <summary>The object index as written, e.g. <c>#x6040</c>.</summary>
        public string Index { get; set; }

        [XmlElement("Name")]
        public NameType[] Name { get; set; }

        /// <summary>The name of the object's data type, a <see cref="DataTypeType.Name"/>.</summary>
        public string Type { get; set; }

        /// <summary>
        /// Vendor specific XML; a <c>Tam</c> element in it carries the Tam extension, which
        /// <c>Tam.CreateFrom</c> takes out on first use (setting this to <see langword="null"/>).
        /// </summary>
        public ObjectTypeXml Xml { get; set; }

        /// <summary>The <see cref="Index"/> parsed: <c>#x</c> marks hex, otherwise decimal.</summary>
        [XmlIgnore]
        public uint ParsedIndex => EtherCATDict.ParseHexDec(this.Index);

        /// <summary>
        /// The names of the Tam ancestry, outermost first, then the object's own name, joined by
        /// <c>/</c>; e.g. ancestry <c>Axis1</c>, name <c>Speed</c> gives <c>Axis1/Speed</c>.
        /// The own name is the <c>Name</c> with <c>LcId</c> 1033 or without <c>LcId</c>, else the first.
        /// </summary>
        [XmlIgnore]
        public string FullName {
            get {
                var ownName = this.Name.FirstOrDefault(name => name.LcId == null || name.LcId == "1033") ?? this.Name[0];
                return string.Join("/", (this.GetTam().Ancestry ?? new TamAncestry[0]).Select(a => a.name).Concat(new[] { ownName.Value }));
            }
        }

        /// <summary>The entries of the Tam ancestry with the given usage, outermost first.</summary>
        public TamAncestry[] GetAncestry(TamAncestryUsage usage) =>
            (this.GetTam().Ancestry ?? new TamAncestry[0]).Where(a => a.usage == usage).ToArray();

        /// <summary>
        /// The postfix that names one segment of an array register in ESI object names. An array
        /// is split into segments of at most 255 elements, one object each: sub-index 0 holds the
        /// segment's element count and sub-indices 1 to 255 its elements. An array of at most 255
        /// elements is one object named without postfix; a longer one has objects named with
        /// <c>#</c> and the zero-based segment number, e.g. a 600 element array <c>Log</c> has
        /// objects <c>Log#0</c>, <c>Log#1</c> and <c>Log#2</c>.
        /// </summary>
        /// <param name="length">The number of elements of the array.</param>
        /// <param name="segment">The zero-based segment number.</param>
        /// <param name="subIndex">The sub-index of the segment's first element: always 1.</param>
        public static string GetArraySegmentPostfix(int length, int segment, out int subIndex) {
            subIndex = 1;
            return length <= ArraySegmentLength ? string.Empty : "#" + segment.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The Tam extension, taken out of <see cref="Xml"/> on first use; an empty one if there is none.</summary>
        private Tam GetTam() => this.tam ?? (this.tam = Tam.CreateFrom(this));
    }

    /// <summary>The vendor specific XML of an <c>Object</c>.</summary>
    public class ObjectTypeXml {

        [XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>The vendor specific XML of a <c>DataType</c>.</summary>
    public class DataTypeTypeXml {

        [XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>The vendor specific XML of a <c>SubItem</c>.</summary>
    public class SubItemTypeXml {

        [XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>One <c>SubItem</c> of a <c>DataType</c>: a member of a structured register.</summary>
    public class SubItemType {

        /// <summary>The sub-index as written, e.g. <c>#x01</c> or <c>1</c>.</summary>
        public string SubIdx { get; set; }

        public string Name { get; set; }

        public SubItemTypeXml Xml { get; set; }

        /// <summary>The <see cref="SubIdx"/> parsed: <c>#x</c> marks hex, otherwise decimal.</summary>
        [XmlIgnore]
        public uint ParsedIndex => EtherCATDict.ParseHexDec(this.SubIdx);
    }

    /// <summary>A text with an optional language (<c>LcId</c>, e.g. 1033).</summary>
    public class NameType {

        [XmlAttribute]
        public string LcId { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class PropertyType {

        public string Name { get; set; }

        public string Value { get; set; }

        public string Desc { get; set; }
    }

    /// <summary>The bounds of one dimension of an array data type.</summary>
    public class ArrayInfoType {

        public int LBound { get; set; }

        public int Elements { get; set; }
    }

    /// <summary>A level above an object in the Tam register tree; its name is a path component of <see cref="ObjectType.FullName"/>.</summary>
    public class TamAncestry {

        [XmlAttribute]
        public string name { get; set; }

        [XmlAttribute]
        public TamAncestryUsage usage { get; set; }
    }

    public enum TamAncestryUsage {

        /// <summary>A plain container (the default).</summary>
        group,

        /// <summary>An axis; ESI holds the first axis, others are offset by 0x800 per axis.</summary>
        axis,

        /// <summary>A table: the object holds a whole array register and is also found by its name without segment postfix.</summary>
        table,
    }

    public class TamConverter {

        [XmlAttribute]
        public string type { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public enum TamEditorBrowsable {

        Always,

        Never,

        Advanced,
    }

    public enum TamPersistency {

        none,

        persistent,
    }

    public enum SubItemTypeFlagsAccess {

        ro,

        rw,

        wo,
    }

    public enum SubItemTypeFlagsCategory {

        m,

        o,

        c,
    }

    public enum SubItemTypeFlagsPdoMapping {

        T,

        R,

        TR,

        RT,

        t,

        r,

        tr,

        rt,
    }

    public enum SubItemTypeFlagsSafetyMapping {

        si,

        so,

        sio,

        sp,
    }
}
