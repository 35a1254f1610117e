/*
 * Wraps a by-reference type such as ref int so the rest of the front end sees it through the
 * pointer-type interface. The target type is the wrapped element type, turned into a model
 * reference by TypeReferenceILSpy.Create, and no attributes are reported.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    using ByReferenceType = ICSharpCode.Decompiler.TypeSystem.ByReferenceType;

    internal class ByReferenceTypeReferenceILSpy : TypeReferenceILSpy, IPointerTypeReference {
        private readonly ByReferenceType _byReferenceType;

        public ByReferenceTypeReferenceILSpy(ByReferenceType byReferenceType) : base(byReferenceType) {
            _byReferenceType = byReferenceType;
        }


        #region ITypeDefinitionMember members

        public override IEnumerable<ICustomAttribute> Attributes => Enumerable.Empty<ICustomAttribute>();
        #endregion

        #region IMetadataVisitor members

        public override void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        public override void AcceptAsReference(IMetadataVisitor visitor) => visitor.Visit(this);
        #endregion
        #region IPointerTypeReference Members
        /// <summary>
        /// Calls Create on each read, so for ref int this yields the reference built for int.
        /// </summary>
        public ITypeReference TargetType => TypeReferenceILSpy.Create(_byReferenceType.ElementType);
        #endregion
    }
}
