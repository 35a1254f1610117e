/*
 * Wraps ILSpy type-system entities (fields, properties, attributes) in the compiler's front-end
 * metadata interfaces. Each property reads the wrapped ILSpy object again on every access. Type
 * references come from TypeReferenceILSpy.Create, and attributes from the GetCustomAttributes
 * extension, which wraps each ILSpy attribute in CustomAttributeILSpy. Debug symbols are loaded
 * through the compilation's shared cache, so later requests for the same module reuse the
 * provider. Field wrappers compare equal when they wrap the same IField.
 */
using ICSharpCode.Decompiler.DebugInfo;
using System.Collections.Generic;
using System.Linq;
using System;
using ICSharpCode.Decompiler.TypeSystem;
using Mono.Cecil;
using Melbenex.Tama.Compiler.FrontendModel.DebugInfo;
using Mono.Cecil.Cil;
using ICSharpCode.Decompiler.IL;

namespace Melbenex.Tama.Compiler.FrontendModel
{
    /// <summary>
    /// Holds a name with an untyped value, so callers must cast Value to the type they expect.
    /// </summary>
    class NamedArgument
    {
        public string Name { get; }
        public object Value { get; }
        public NamedArgument(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    static class ILSpyExtensions
    {
        public static IEnumerable<ICustomAttribute> GetCustomAttributes(this IEntity entity)
        {
            // Select is deferred, so every enumeration builds new CustomAttributeILSpy wrappers
            // instead of returning a stored list.
            return entity.GetAttributes().Select(a => new CustomAttributeILSpy(a));
        }

        /// <summary>
        /// The cache key joins a prefix with the assembly full name, so each module gets its own
        /// entry and LoadSymbols runs only when that key is missing; the cast relies on the cached
        /// value being an IDebugInfoProvider.
        /// </summary>
        public static IDebugInfoProvider GetDebugInfo(this IModule module)
            => (IDebugInfoProvider)module.Compilation.CacheManager.GetOrAddShared("DebugInfo-" + module.FullAssemblyName, _ => DebugInfoUtils.LoadSymbols(module.MetadataFile));
    }

    /// <summary>
    /// Passes the same IField to the base class, so it inherits the base equality and hashing and
    /// adds only the members that a definition needs.
    /// </summary>
    class FieldDefinitionILSpy : FieldReferenceILSpy, IFieldDefinition
    {
        private readonly IField _fieldDefinition;
        public FieldDefinitionILSpy(IField fieldDefinition) : base(fieldDefinition)
        {
            _fieldDefinition = fieldDefinition;
        }
        /// <summary>
        /// Builds a new type-definition wrapper on each access rather than caching one.
        /// </summary>
        public ITypeDefinition ContainingTypeDefinition
            => TypeDefinitionILSpy.Create(_fieldDefinition.DeclaringTypeDefinition);

        public bool IsCompileTimeConstant => _fieldDefinition.IsConst;
        /// <summary>
        /// Overriding Accept sends visitors to the definition overload of Visit instead of the
        /// reference overload.
        /// </summary>
        public override void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
    }

    class FieldReferenceILSpy : IFieldReference
    {
        private readonly IField _fieldReference;

        public FieldReferenceILSpy(IField fieldReference)
        {
            _fieldReference = fieldReference;
        }

        public bool IsStatic => _fieldReference.IsStatic;
        /// <summary>
        /// True when ILSpy reports no declaring type definition for the field.
        /// </summary>
        public bool IsGlobal => _fieldReference.DeclaringTypeDefinition is null;
        public ITypeReference Type => TypeReferenceILSpy.Create(_fieldReference.Type);
        public ITypeReference ContainingType => TypeReferenceILSpy.Create(_fieldReference.DeclaringType);
        public string Name => _fieldReference.Name;
        public IEnumerable<ICustomAttribute> Attributes => _fieldReference.GetCustomAttributes();
        /// <summary>
        /// Visits this as a field reference; derived definitions override this.
        /// </summary>
        public virtual void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        /// <summary>
        /// The test uses FieldReferenceILSpy, so a FieldDefinitionILSpy and a FieldReferenceILSpy
        /// around the same IField are equal; GetHashCode hashes that same field, so both agree.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is FieldReferenceILSpy other))
                return false;
            return object.Equals(_fieldReference, other._fieldReference);
        }
        public override int GetHashCode() => _fieldReference.GetHashCode();
    }

    class PropertyDefinitionILSpy : IPropertyDefinition
    {
        private readonly IProperty _propertyDefinition;
        public PropertyDefinitionILSpy(IProperty propertyDefinition) => _propertyDefinition = propertyDefinition;
        public void Accept(IMetadataVisitor visitor) => visitor.Visit(this);

        public ITypeReference Type => TypeReferenceILSpy.Create(_propertyDefinition.ReturnType);
        public string Name => _propertyDefinition.Name;
        /// <summary>
        /// Each parameter is wrapped with its zero-based position, for example an indexer's first
        /// parameter gets index 0.
        /// </summary>
        public IEnumerable<IParameterDefinition> Parameters => _propertyDefinition.Parameters.Select((p, index) => new ParameterDefinitionILSpy(p, index));
        public IEnumerable<ICustomAttribute> Attributes => _propertyDefinition.GetCustomAttributes();
    }
}
