namespace Melbenex.Tama.Compiler.FrontendModel {
    using System.Collections.Generic;
    using ICSharpCode.Decompiler.TypeSystem;
    using ICSharpCode.Decompiler.TypeSystem.Implementation;

    internal class ArrayTypeReferenceILSpy : TypeReferenceILSpy, IArrayTypeReference {
        private readonly ArrayType _arrayTypeReference;
        public ArrayTypeReferenceILSpy(ArrayType arrayTypeReference) : base(arrayTypeReference) => _arrayTypeReference = arrayTypeReference;
        /// <summary>
        /// The element type is wrapped anew through the shared factory on each read, so it can be
        /// null when the element type is unknown.
        /// </summary>
        public ITypeReference ElementType => Create(_arrayTypeReference.ElementType);
        /// <summary>
        /// Only the dimension count decides this: int[] (1 dimension) is a vector, and int[,] (2
        /// dimensions) is not.
        /// </summary>
        public bool IsVector => _arrayTypeReference.Dimensions == 1;
        /// <summary>
        /// A new empty list is returned on each read, so array types never report attributes.
        /// </summary>
        public override IEnumerable<ICustomAttribute> Attributes => new List<ICustomAttribute>();
        public override void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        public override void AcceptAsReference(IMetadataVisitor visitor) => visitor.Visit(this);
    }
}
