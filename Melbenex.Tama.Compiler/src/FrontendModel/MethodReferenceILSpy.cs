/*
 * Wraps a method reference and offers its containing type, return type, signature text and
 * resolved definition. Type and definition lookups go through the TypeReferenceILSpy and
 * MethodDefinitionILSpy factories, while equality and hashing follow the wrapped method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    using IMethod = ICSharpCode.Decompiler.TypeSystem.IMethod;

    internal class MethodReferenceILSpy : IMethodReference {
        internal IMethod Method { get; }
        public MethodReferenceILSpy(IMethod method) {
            Method = method;
        }

        #region IMethodReference members
        /// <summary>
        /// Returns the container type of the referenced method.
        /// </summary>
        /// <remarks>
        /// Not the actual containing type definition.
        /// </remarks>
        public ITypeReference ContainingType => TypeReferenceILSpy.Create(Method.DeclaringType);

        /// <summary>
        /// Appends the parameter types' reflection names, comma-separated and in brackets, to the
        /// method's reflection name; for parameters of type int and string the suffix is
        /// (System.Int32, System.String).
        /// </summary>
        public string Signature {
            get {
                var name = Method.ReflectionName;
                var parameters = string.Join(", ", Method.Parameters.Select(p => p.Type.ReflectionName));
                return name + "(" + parameters + ")";
            }
        }

        /// <summary>
        /// Goes through the shared cache, so the same definition wrapper comes back each time.
        /// </summary>
        public IMethodDefinition ResolvedMethod => MethodDefinitionILSpy.Resolve(Method);

        public ITypeReference Type => TypeReferenceILSpy.Create(Method.ReturnType);
        #endregion

        #region IMetadataMember members
        public IEnumerable<ICustomAttribute> Attributes => Method.GetCustomAttributes();
        public virtual void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        #endregion

        #region object members

        bool Equals(MethodReferenceILSpy other) => Equals(Method, other.Method);

        public override bool Equals(object obj) => ReferenceEquals(this, obj)
                                                   || (obj is MethodReferenceILSpy other && Equals(other));

        /// <summary>
        /// A null method hashes to 0.
        /// </summary>
        public override int GetHashCode() => Method?.GetHashCode() ?? 0;

        public override string ToString() => Method.ToString();

        #endregion
    }
}
