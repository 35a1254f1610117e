/*
 * Wraps a type definition and keeps one wrapper per definition in the compilation's cache, so type
 * and method lookups return stable instances. It lists nested types, fields, methods and
 * properties by wrapping the underlying members. Base types are reported with those defined in
 * mscorlib filtered out, and derivation questions are answered from those filtered bases.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.IL.Transforms;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    internal class TypeDefinitionILSpy : TypeReferenceILSpy, ITypeDefinition, ITypeReference {
        private readonly ICSharpCode.Decompiler.TypeSystem.ITypeDefinition _typeDefinition;
        private TypeDefinitionILSpy(ICSharpCode.Decompiler.TypeSystem.ITypeDefinition typeDefinition) : base(typeDefinition) {
            _typeDefinition = typeDefinition;
        }
        
        #region ITypeDefinition members

        public IEnumerable<ITypeDefinition> NestedTypes => (from o in _typeDefinition.NestedTypes select Create(o));

        /// <summary>
        /// A base whose definition cannot be found has a null module name, which differs from
        /// mscorlib, so it is kept.
        /// </summary>
        public IEnumerable<ITypeReference> BaseTypes =>
            from type in _typeDefinition.DirectBaseTypes
            where type.GetDefinition()?.ParentModule?.Name != "mscorlib"
            select TypeReferenceILSpy.Create(type);

        public ITypeReference UnderlyingType => TypeReferenceILSpy.Create(_typeDefinition.EnumUnderlyingType);
        /// <summary>
        /// The location is that of the first method, so a type with no methods has none.
        /// </summary>
        public IILLocation Location => Methods.FirstOrDefault()?.Location;
        public IAssembly DefiningAssembly => AssemblyILSpy.Resolve(_typeDefinition.ParentModule);


        #endregion
        #region ITypeDefinition members

        /// <summary>
        /// Fields and properties get new wrappers on each enumeration, unlike methods, which are
        /// resolved through the shared cache.
        /// </summary>
        public IEnumerable<IFieldDefinition> Fields {
            get {
                return from f in _typeDefinition.Fields select new FieldDefinitionILSpy(f);
            }
        }

        public IEnumerable<IMethodDefinition> Methods {
            get { return from m in _typeDefinition.Methods select MethodDefinitionILSpy.Resolve(m); }
        }

        public IEnumerable<IPropertyDefinition> Properties {
            get {
                return from p in _typeDefinition.Properties select new PropertyDefinitionILSpy(p);
            }
        }

        #endregion
        #region ITypeDefinition members

        /// <summary>
        /// Returns the definition of the first direct base that is a class, a constructed generic
        /// class included, or null when none is found, which Create passes through.
        /// </summary>
        public ITypeDefinition GetBaseClass() =>
            Create(_typeDefinition.DirectBaseTypes.Select(t => t.GetDefinition()).FirstOrDefault(t => t?.Kind == TypeKind.Class));

        #endregion
        #region ITypeDefinition members

        public bool DerivesFromOrIsSameAs(ITypeReference typeReference) {
            // Only the type itself and its direct bases are checked, not bases of bases, and bases
            // dropped by BaseTypes never match.
            return Equals(typeReference.ResolvedType, this) || BaseTypes.Any(b => Equals(b?.ResolvedType, typeReference.ResolvedType));
        }

        #endregion
        #region ITypeDefinition members
        /// <summary>
        /// The cache is keyed on the definition, so asking twice for one type gives the same
        /// wrapper.
        /// </summary>
        public static ITypeDefinition Create(ICSharpCode.Decompiler.TypeSystem.ITypeDefinition type) {
            return type != null ? (ITypeDefinition)type.Compilation.CacheManager.GetOrAddShared(type, o => new TypeDefinitionILSpy((ICSharpCode.Decompiler.TypeSystem.ITypeDefinition)o)) : null;
        }

        #endregion
        #region ITypeDefinitionMember members
        public override IEnumerable<ICustomAttribute> Attributes => _typeDefinition.GetCustomAttributes();

        #endregion
        #region IMetadataVisitor members
        public override void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        /// <summary>
        /// The cast makes overload resolution pick the Visit overload for type references, so a
        /// type used as a reference is visited as one rather than as a definition.
        /// </summary>
        public override void AcceptAsReference(IMetadataVisitor visitor) => visitor.Visit((ITypeReference)this);
        #endregion
    }

}
