/*
 * Wraps a method parameter together with the position the caller assigns, which
 * MethodDefinitionILSpy supplies as the zero-based index from its Select.
 */
using System.Linq;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    using IParameter = ICSharpCode.Decompiler.TypeSystem.IParameter;

    internal class ParameterDefinitionILSpy : IParameterDefinition {
        private readonly IParameter _parameterDefinition;

        public ParameterDefinitionILSpy(IParameter parameterDefinition, int index) {
            Index = index;
            _parameterDefinition = parameterDefinition;
        }


        public ITypeReference Type => TypeReferenceILSpy.Create(_parameterDefinition.Type);
        public int Index { get; }
        public string Name => _parameterDefinition.Name;
        /// <summary>
        /// Parameters carry no IL location, so this is always null.
        /// </summary>
        public IILLocation Location => null;
        /// <summary>
        /// Only ref parameters count as by-reference here; out and in parameters report false.
        /// </summary>
        public bool IsByReference => _parameterDefinition.ReferenceKind == ReferenceKind.Ref;

        public virtual void Accept(IMetadataVisitor visitor) => visitor.Visit(this);

        public System.Collections.Generic.IEnumerable<ICustomAttribute> Attributes =>
            from a in _parameterDefinition.GetAttributes()
            select new CustomAttributeILSpy(a);

        /// <summary>
        /// Equality compares only the wrapped parameter, not Index, which matches the hash.
        /// </summary>
        public override bool Equals(object obj) {
            var def = obj as ParameterDefinitionILSpy;
            return def != null && Equals(def._parameterDefinition, this._parameterDefinition);
        }

        public override int GetHashCode() => _parameterDefinition.GetHashCode();
    }
}
