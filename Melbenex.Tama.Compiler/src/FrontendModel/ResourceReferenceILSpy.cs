/*
 * Lets a visitor reach a resource and open its contents. OpenStream defers to the resource's
 * TryOpenStream, so callers must handle the null it yields when no stream can be opened.
 */
using System.IO;
using ICSharpCode.Decompiler.Metadata;

namespace Melbenex.Tama.Compiler.FrontendModel {

    internal class ResourceReferenceILSpy : IResourceReference {
        private readonly Resource _resource;

        public ResourceReferenceILSpy(Resource resource) {
            _resource = resource;
        }
        #region IMetadataAcceptor Members
        public void Accept(IMetadataVisitor visitor) => visitor.Visit(this);

        #endregion
        #region IResourceReference Members
        public Stream OpenStream() => _resource.TryOpenStream();
        #endregion
    }
}
