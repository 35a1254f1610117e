using System.Collections.Generic;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    using ParameterizedType = ICSharpCode.Decompiler.TypeSystem.ParameterizedType;

    /// <summary>
    /// A generic instance with concrete types passed as type parameters
    /// </summary>
    internal class ParameterizedTypeReferenceILSpy : TypeReferenceILSpy, IParameterizedTypeReference {
        /// <summary>
        /// Attributes of a generic instance are not exposed; an empty list is returned.
        /// </summary>
        public ParameterizedTypeReferenceILSpy(ParameterizedType typeReference) : base(typeReference) {
        }

        #region ITypeDefinitionMember members

        public override IEnumerable<ICustomAttribute> Attributes => new List<ICustomAttribute>();
        #endregion

        #region IMetadataVisitor members

        /// <summary>
        /// The visitor has no overload for parameterized types, so this is visited as a general
        /// type reference.
        /// </summary>
        public override void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        public override void AcceptAsReference(IMetadataVisitor visitor) => visitor.Visit(this);
        #endregion
    }

}
