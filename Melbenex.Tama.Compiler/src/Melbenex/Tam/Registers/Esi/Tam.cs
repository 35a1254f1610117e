namespace Melbenex.Tam.Registers.Esi {
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EnumInfoType {

        private NameType[] textField;

        private int enumField;

        private NameType[] commentField;

        [System.Xml.Serialization.XmlElementAttribute("Text")]
        public NameType[] Text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
            }
        }

        public int Enum {
            get {
                return this.enumField;
            }
            set {
                this.enumField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Comment")]
        public NameType[] Comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class SubItemTypeFlags {

        private SubItemTypeFlagsAccess accessField;

        private SubItemTypeFlagsCategory categoryField;

        private bool categoryFieldSpecified;

        private SubItemTypeFlagsPdoMapping pdoMappingField;

        private bool pdoMappingFieldSpecified;

        private SubItemTypeFlagsSafetyMapping safetyMappingField;

        private bool safetyMappingFieldSpecified;

        private string attributeField;

        private int backupField;

        private bool backupFieldSpecified;

        private int settingField;

        private bool settingFieldSpecified;

        public SubItemTypeFlagsAccess Access {
            get {
                return this.accessField;
            }
            set {
                this.accessField = value;
            }
        }

        public SubItemTypeFlagsCategory Category {
            get {
                return this.categoryField;
            }
            set {
                this.categoryField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CategorySpecified {
            get {
                return this.categoryFieldSpecified;
            }
            set {
                this.categoryFieldSpecified = value;
            }
        }

        public SubItemTypeFlagsPdoMapping PdoMapping {
            get {
                return this.pdoMappingField;
            }
            set {
                this.pdoMappingField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool PdoMappingSpecified {
            get {
                return this.pdoMappingFieldSpecified;
            }
            set {
                this.pdoMappingFieldSpecified = value;
            }
        }

        public SubItemTypeFlagsSafetyMapping SafetyMapping {
            get {
                return this.safetyMappingField;
            }
            set {
                this.safetyMappingField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SafetyMappingSpecified {
            get {
                return this.safetyMappingFieldSpecified;
            }
            set {
                this.safetyMappingFieldSpecified = value;
            }
        }

        public string Attribute {
            get {
                return this.attributeField;
            }
            set {
                this.attributeField = value;
            }
        }

        public int Backup {
            get {
                return this.backupField;
            }
            set {
                this.backupField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool BackupSpecified {
            get {
                return this.backupFieldSpecified;
            }
            set {
                this.backupFieldSpecified = value;
            }
        }

        public int Setting {
            get {
                return this.settingField;
            }
            set {
                this.settingField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SettingSpecified {
            get {
                return this.settingFieldSpecified;
            }
            set {
                this.settingFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DataTypeType {

        private string indexField;

        private string nameField;

        private string baseTypeField;

        private NameType[] commentField;

        private int bitSizeField;

        private object[] itemsField;

        private PropertyType[] propertiesField;

        private DataTypeTypeXml xmlField;

        public string Index {
            get {
                return this.indexField;
            }
            set {
                this.indexField = value;
            }
        }

        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public string BaseType {
            get {
                return this.baseTypeField;
            }
            set {
                this.baseTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Comment")]
        public NameType[] Comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }

        public int BitSize {
            get {
                return this.bitSizeField;
            }
            set {
                this.bitSizeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("ArrayInfo", typeof(ArrayInfoType))]
        [System.Xml.Serialization.XmlElementAttribute("EnumInfo", typeof(EnumInfoType))]
        [System.Xml.Serialization.XmlElementAttribute("SubItem", typeof(SubItemType))]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("Property", IsNullable = false)]
        public PropertyType[] Properties {
            get {
                return this.propertiesField;
            }
            set {
                this.propertiesField = value;
            }
        }

        public DataTypeTypeXml Xml {
            get {
                return this.xmlField;
            }
            set {
                this.xmlField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class Tam {

        private TamAncestry[] ancestryField;

        private TamCommit commitField;

        private TamMappedBaseType mappedBaseTypeField;

        private TamConverter[] converterField;

        private string visibilityField;

        private string deprecationField;

        private TamEditorBrowsable editorBrowsableField;

        private bool isFastField;

        private uint startIndexField;

        private bool startIndexFieldSpecified;

        private string axesTagField;

        private bool preserveCasingField;

        private TamPersistency persistencyField;

        private bool persistencyFieldSpecified;

        private static readonly XmlSerializer TamSerializer = new XmlSerializer(typeof(Tam));
        internal static readonly XmlSerializerNamespaces XsiOnlyNamespaces = new XmlSerializerNamespaces(new System.Xml.XmlQualifiedName[] {
            new System.Xml.XmlQualifiedName("xsi", "http://www.w3.org/2001/XMLSchema-instance")
        });

        private System.Xml.XmlElement CreateXml() {
            var doc = new System.Xml.XmlDocument { XmlResolver = null };
            using (var writer = doc.CreateNavigator().AppendChild()) {
                writer.WriteStartDocument();
                TamSerializer.Serialize(writer, this, XsiOnlyNamespaces);
                writer.WriteEndDocument();
            }
            var xml = doc.DocumentElement;
            xml.Attributes.RemoveNamedItem("xmlns:xsi");
            return xml;
        }

        internal static Tam CreateFrom(ObjectType @object) {
            var xml = @object.Xml;
            if (xml == null)
                return new Tam();
            var anyXml = xml.Any;
            @object.Xml = null;
            if (anyXml == null)
                return new Tam();
            var tamXml = System.Linq.Enumerable.FirstOrDefault(anyXml, node => node.LocalName == "Tam");
            if (tamXml == null)
                return new Tam();
            using (var reader = new System.Xml.XmlNodeReader(tamXml)) {
                return (Tam)TamSerializer.Deserialize(reader);
            }
        }

        internal static Tam GetFrom(SubItemType subItem) {
            var xml = subItem.Xml;
            if (xml == null) {
                return null;
            }
            var anyXml = xml.Any;
            if (anyXml == null) {
                return null;
            }
            var tamXml = System.Linq.Enumerable.FirstOrDefault(anyXml, node => node.LocalName == "Tam");
            if (tamXml == null) {
                return null;
            }
            using (var reader = new System.Xml.XmlNodeReader(tamXml)) {
                return (Tam)TamSerializer.Deserialize(reader);
            }
        }

        internal void ApplyTo(ObjectType @object) {
            if (@object.Xml == null)
                @object.Xml = new ObjectTypeXml();
            @object.Xml.Any = new System.Xml.XmlElement[] { this.CreateXml() };
        }

        public Tam() {
            this.editorBrowsableField = TamEditorBrowsable.Always;
            this.isFastField = false;
            this.preserveCasingField = false;
        }

        [System.Xml.Serialization.XmlElementAttribute("Ancestry")]
        public TamAncestry[] Ancestry {
            get {
                return this.ancestryField;
            }
            set {
                this.ancestryField = value;
            }
        }

        public TamCommit Commit {
            get {
                return this.commitField;
            }
            set {
                this.commitField = value;
            }
        }

        public TamMappedBaseType MappedBaseType {
            get {
                return this.mappedBaseTypeField;
            }
            set {
                this.mappedBaseTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Converter")]
        public TamConverter[] Converter {
            get {
                return this.converterField;
            }
            set {
                this.converterField = value;
            }
        }

        public string Visibility {
            get {
                return this.visibilityField;
            }
            set {
                this.visibilityField = value;
            }
        }

        public string Deprecation {
            get {
                return this.deprecationField;
            }
            set {
                this.deprecationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(TamEditorBrowsable.Always)]
        public TamEditorBrowsable editorBrowsable {
            get {
                return this.editorBrowsableField;
            }
            set {
                this.editorBrowsableField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool isFast {
            get {
                return this.isFastField;
            }
            set {
                this.isFastField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint startIndex {
            get {
                return this.startIndexField;
            }
            set {
                this.startIndexField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool startIndexSpecified {
            get {
                return this.startIndexFieldSpecified;
            }
            set {
                this.startIndexFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string axesTag {
            get {
                return this.axesTagField;
            }
            set {
                this.axesTagField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool preserveCasing {
            get {
                return this.preserveCasingField;
            }
            set {
                this.preserveCasingField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public TamPersistency persistency {
            get {
                return this.persistencyField;
            }
            set {
                this.persistencyField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool persistencySpecified {
            get {
                return this.persistencyFieldSpecified;
            }
            set {
                this.persistencyFieldSpecified = value;
            }
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class TamCommit {

        private TamCommitCommitSwitch[] commitSwitchField;

        private string rootField;

        private bool shadowedField;

        private bool shadowedFieldSpecified;

        [System.Xml.Serialization.XmlElementAttribute("CommitSwitch")]
        public TamCommitCommitSwitch[] CommitSwitch {
            get {
                return this.commitSwitchField;
            }
            set {
                this.commitSwitchField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string root {
            get {
                return this.rootField;
            }
            set {
                this.rootField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool shadowed {
            get {
                return this.shadowedField;
            }
            set {
                this.shadowedField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool shadowedSpecified {
            get {
                return this.shadowedFieldSpecified;
            }
            set {
                this.shadowedFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class TamCommitCommitSwitch {

        private string indexField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string index {
            get {
                return this.indexField;
            }
            set {
                this.indexField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class TamMappedBaseType {

        private string nameField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }
}
