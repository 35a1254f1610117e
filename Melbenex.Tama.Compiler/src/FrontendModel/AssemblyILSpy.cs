using Mono.Cecil;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.TypeSystem;
using ICSharpCode.Decompiler.DebugInfo;

namespace Melbenex.Tama.Compiler.FrontendModel {
    internal class AssemblyILSpy : IAssembly {
        private readonly IModule _module;
        private AssemblyILSpy(IModule module) {
            _module = module;
        }

        /// <summary>
        /// The module is the cache key, so the factory runs only when no wrapper is stored for it
        /// yet; later calls return the cached instance.
        /// </summary>
        public static IAssembly Resolve(IModule module) {
            return (IAssembly)module.Compilation.CacheManager.GetOrAddShared(module, key => new AssemblyILSpy((IModule)key));
        }

        public string Name => _module.Name;
        /// <summary>
        /// When the module has no metadata file, Location is null, and Resources below yields an
        /// empty sequence instead of throwing.
        /// </summary>
        public string Location => _module.MetadataFile?.FileName;
        /// <summary>
        /// Always empty; assembly-level attributes are exposed through AssemblyAttributes instead.
        /// </summary>
        public IEnumerable<ICustomAttribute> Attributes => new List<ICustomAttribute>();
        public IEnumerable<IResourceReference> Resources => _module.MetadataFile?.Resources.Select(r => new ResourceReferenceILSpy(r)) ?? Enumerable.Empty<IResourceReference>();
        /// <summary>
        /// The location is a sequence point that carries only the file path as its document URL,
        /// with no line or column data.
        /// </summary>
        public ILocation AssemblyLocation => new LocationILSpy(new SequencePoint {
            DocumentUrl = Location
        });

        public IEnumerable<ICustomAttribute> AssemblyAttributes => _module.GetAssemblyAttributes().Select(a => new CustomAttributeILSpy(a));
        public INamespaceDefinition AssemblyNamespaceRoot => new NamespaceDefinitionILSpy(_module.RootNamespace);
        public virtual void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || (obj is AssemblyILSpy other && Equals(_module, other._module));
        public override int GetHashCode() => _module.GetHashCode();
    }
}
