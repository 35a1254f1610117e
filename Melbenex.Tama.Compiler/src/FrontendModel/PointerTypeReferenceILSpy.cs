/*
 * Wraps an unmanaged pointer type such as int* behind the pointer-type interface, with the pointee
 * exposed as TargetType and no attributes.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    using PointerType = ICSharpCode.Decompiler.TypeSystem.PointerType;

    internal class PointerTypeReferenceILSpy : TypeReferenceILSpy, IPointerTypeReference {
        private readonly PointerType _pointerTypeReference;

        public PointerTypeReferenceILSpy(PointerType typeReference) : base(typeReference) {
            _pointerTypeReference = typeReference;
        }

        #region IPointerTypeReference members

        /// <summary>
        /// Converts the element type on each read, so for int* the target is the reference built
        /// for int; nested pointers like int** unwrap one level at a time.
        /// </summary>
        public ITypeReference TargetType => TypeReferenceILSpy.Create(_pointerTypeReference.ElementType);
        #endregion

        #region ITypeDefinitionMember members

        public override IEnumerable<ICustomAttribute> Attributes => Enumerable.Empty<ICustomAttribute>();
        #endregion

        #region IMetadataVisitor members

        public override void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        public override void AcceptAsReference(IMetadataVisitor visitor) => visitor.Visit(this);
        #endregion

    }
}
