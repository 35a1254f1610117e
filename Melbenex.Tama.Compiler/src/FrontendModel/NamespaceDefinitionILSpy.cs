/*
 * Presents a namespace as a visitable node whose members are its child namespaces followed by its
 * types. Members is a lazy iterator, so each enumeration builds new namespace wrappers, while
 * types come from the cached TypeDefinitionILSpy.Create. A visitor that walks Members recursively
 * covers the whole namespace tree.
 */
using System.Collections.Generic;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    using INamespace = ICSharpCode.Decompiler.TypeSystem.INamespace;

    internal class NamespaceDefinitionILSpy : INamespaceDefinition {
        private readonly INamespace _namespaceDefinition;

        public NamespaceDefinitionILSpy(INamespace namespaceDefinition) {
            _namespaceDefinition = namespaceDefinition;
        }

        #region INamespaceDefinition members
        public virtual void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        public IEnumerable<ICustomAttribute> Attributes => new List<ICustomAttribute>();

        public IEnumerable<IMetadataAcceptor> Members {
            get {
                foreach (var childNamespace in _namespaceDefinition.ChildNamespaces)
                    yield return new NamespaceDefinitionILSpy(childNamespace);

                foreach (var typeDefinition in _namespaceDefinition.Types)
                    yield return TypeDefinitionILSpy.Create(typeDefinition);
            }
        }

        #endregion
    }
}
