using System.Collections.Generic;
using System;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
	internal abstract class TypeReferenceILSpy : ITypeReference  {
		private readonly IType _typeReference;
        public abstract IEnumerable<ICustomAttribute> Attributes { get; }
        public abstract void Accept(IMetadataVisitor visitor);
        public abstract void AcceptAsReference(IMetadataVisitor visitor);
		public TypeReferenceILSpy(IType typeReference) => _typeReference = typeReference;

		public string Name => _typeReference.Name;
		public string QualifiedName => _typeReference.FullName;
		/// <summary>
		/// A type whose reference-ness is unknown (null) is neither a value type nor a reference
		/// type here, so IsValueType and IsReferenceType are then both false.
		/// </summary>
		public bool IsValueType => _typeReference.IsReferenceType==false;
		public bool IsReferenceType => _typeReference.IsReferenceType == true;
		public bool IsEnum => _typeReference.Kind == ICSharpCode.Decompiler.TypeSystem.TypeKind.Enum;
		/// <summary>
		/// Goes through the definition behind the reference; for a parameterized type such as
		/// List&lt;int&gt;, this is the generic definition List&lt;T&gt;.
		/// </summary>
		public ITypeDefinition ResolvedType => TypeDefinitionILSpy.Create(_typeReference.GetDefinition());
		public int GetSizeOfType() => _typeReference.GetSize();

		/// <summary>
		/// Pointers and by-reference types are mapped by kind, and arrays are never primitive.
		/// Every other type is classified by its enum underlying type, which is the type itself
		/// when it is not an enum.
		/// </summary>
		public PrimitiveTypeCode TypeCode {
			get {
				switch (_typeReference.Kind) {
				case ICSharpCode.Decompiler.TypeSystem.TypeKind.Pointer:
					return PrimitiveTypeCode.Pointer;
				case ICSharpCode.Decompiler.TypeSystem.TypeKind.ByReference:
					return PrimitiveTypeCode.Reference;
				case ICSharpCode.Decompiler.TypeSystem.TypeKind.Array:
					return PrimitiveTypeCode.NotPrimitive;
				default:
                    // An enum declared with a byte underlying type therefore reports UInt8, and an
                    // int-backed enum reports Int32.
                    switch (_typeReference.GetEnumUnderlyingType().GetDefinition().KnownTypeCode) {
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Boolean:
						return PrimitiveTypeCode.Boolean;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Char:
						return PrimitiveTypeCode.Char;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.SByte:
						return PrimitiveTypeCode.Int8;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Single:
						return PrimitiveTypeCode.Float32;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Double:
						return PrimitiveTypeCode.Float64;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Int16:
						return PrimitiveTypeCode.Int16;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Int32:
						return PrimitiveTypeCode.Int32;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Int64:
						return PrimitiveTypeCode.Int64;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.IntPtr:
						return PrimitiveTypeCode.IntPtr;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.String:
						return PrimitiveTypeCode.String;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Byte:
						return PrimitiveTypeCode.UInt8;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.UInt16:
						return PrimitiveTypeCode.UInt16;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.UInt32:
						return PrimitiveTypeCode.UInt32;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.UInt64:
						return PrimitiveTypeCode.UInt64;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.UIntPtr:
						return PrimitiveTypeCode.UIntPtr;
					case ICSharpCode.Decompiler.TypeSystem.KnownTypeCode.Void:
						return PrimitiveTypeCode.Void;
					default:
						return PrimitiveTypeCode.NotPrimitive;
					}
				}
			}
		}

		/// <summary>
		/// Definitions report their module's file name, or null if there is none. Arrays, pointers,
		/// by-reference and parameterized types are not definitions and report "unit".
		/// </summary>
		public string AssemblyName => _typeReference is ICSharpCode.Decompiler.TypeSystem.ITypeDefinition typeDefinition ? typeDefinition.ParentModule?.MetadataFile?.FileName : "unit";
		
		/// <summary>
		/// Two wrappers are equal when their wrapped types are equal, and the hash matches that
		/// rule.
		/// </summary>
		public override bool Equals(object obj) => obj is TypeReferenceILSpy other && Equals(_typeReference, other._typeReference);
        public override int GetHashCode() => _typeReference.GetHashCode();
        /// <summary>
        /// The definition case comes first, so an ITypeDefinition always gets the definition
        /// wrapper.
        /// </summary>
        public static ITypeReference Create(IType typeReference) {
            switch (typeReference) {
            case ICSharpCode.Decompiler.TypeSystem.ITypeDefinition typeDefinition:
                return TypeDefinitionILSpy.Create(typeDefinition);
            case ICSharpCode.Decompiler.TypeSystem.ArrayType arrayType:
                return new ArrayTypeReferenceILSpy(arrayType);
            case ICSharpCode.Decompiler.TypeSystem.PointerType pointerType:
                return new PointerTypeReferenceILSpy(pointerType);
            case ICSharpCode.Decompiler.TypeSystem.ByReferenceType byReferenceType:
                return new ByReferenceTypeReferenceILSpy(byReferenceType);
            case ICSharpCode.Decompiler.TypeSystem.ParameterizedType parameterizedType:
                return new ParameterizedTypeReferenceILSpy(parameterizedType);
            // Null is returned instead of a wrapper, so callers of Create must handle null for
            // unresolvable types.
            case ICSharpCode.Decompiler.TypeSystem.Implementation.UnknownType _:
                return null;
            default:
                throw new ArgumentException($"Unexpected {typeof(ICSharpCode.Decompiler.TypeSystem.IType).FullName} subtype: {typeReference.GetType().FullName}", nameof(typeReference));
            }
        }
    }
}
