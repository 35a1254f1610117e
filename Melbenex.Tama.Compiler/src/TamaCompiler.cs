using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Melbenex.Tama.Compiler.FrontendModel;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler {
    public sealed class TamaCompiler : ITamaHost, ITamaCompiler, IDisposable {
        /// <summary>
        /// Built on first use, so construction never creates it; Dispose disposes it only if it was
        /// created.
        /// </summary>
        readonly Lazy<AggregatingSourceLocationProvider> _sourceLocationProvider;
        private readonly string _location;
        private readonly PEFile _file;
        private readonly IAssembly _mainAssembly;
        /// <summary>
        /// Null after a successful load; otherwise one of the four caught exception types, and the
        /// fields assigned after the failing step stay null.
        /// </summary>
        private readonly Exception _initializationException;
        /// <summary>
        /// Backing field for TamaAssembly; a failed lookup leaves it null, so later reads search
        /// the modules again.
        /// </summary>
        private IModule _tamaAssembly;
        /// <summary>
        /// Kept in step with _producedSources: both lists get one entry per RegisterOutput call, so
        /// equal indexes belong to the same output.
        /// </summary>
        private readonly List<string> _producedAssemblies = new List<string>();
        private readonly List<string> _producedSources = new List<string>();

        public TamaCompiler(string location) {
            _location = location;
            try {
                // LoadInMemory makes the resolver in CreateTypeSystemFromFile prefetch whole
                // images of referenced assemblies too.
                var settings = new DecompilerSettings { LoadInMemory = true };
                _file = LoadPEFile(location, settings);
                TypeSystem = CreateTypeSystemFromFile(_file, settings);
                _mainAssembly = AssemblyILSpy.Resolve(TypeSystem.MainModule);
            } catch (Exception exception) when (exception is FileNotFoundException || exception is MetadataFileNotSupportedException || exception is BadImageFormatException || exception is ResolutionException) {
                _initializationException = exception;
            }

            // Set up outside the try so error reporting in Process still has a provider when
            // loading failed.
            _sourceLocationProvider = new Lazy<AggregatingSourceLocationProvider>(CreateSourceLocationProvider);
        }

        public void Dispose() {
            // Null if opening the file failed; set if only type system creation or resolution
            // failed.
            _file?.Dispose();
            if (_sourceLocationProvider.IsValueCreated)
                _sourceLocationProvider.Value.Dispose();
        }

        /// <summary>
        /// For example, a Vmid of 5 gives "Vmid5", which TamaPlatformType uses as a namespace
        /// segment.
        /// </summary>
        internal string VmidNamespace => $"Vmid{Vmid}";

        /// <summary>
        /// Prefers the module named "Melbenex.Tama.Framework" and falls back to "Tama"; null when
        /// neither is loaded.
        /// </summary>
        internal IModule TamaAssembly => _tamaAssembly ?? (_tamaAssembly = GetAssemblyByName("Melbenex.Tama.Framework") ?? GetAssemblyByName("Tama"));

        internal IDecompilerTypeSystem TypeSystem { get; }

        public Action<string> VerboseMessageReporter { get; set; }

        private static PEFile LoadPEFile(string fileName, DecompilerSettings settings) {
            // PrefetchEntireImage reads the whole image into memory when the PEFile is created.
            return new PEFile(fileName,
                new FileStream(fileName, FileMode.Open, FileAccess.Read),
                streamOptions: PEStreamOptions.PrefetchEntireImage,
                metadataOptions: settings.ApplyWindowsRuntimeProjections ? MetadataReaderOptions.ApplyWindowsRuntimeProjections : MetadataReaderOptions.None
            );
        }

        private static IDecompilerTypeSystem CreateTypeSystemFromFile(PEFile file, DecompilerSettings settings) {
            // Referenced assemblies are looked up relative to the input file, using the target
            // framework and runtime pack detected from its metadata.
            var resolver = new UniversalAssemblyResolver(
                file.FileName,
                settings.ThrowOnAssemblyResolveErrors,
                file.DetectTargetFrameworkId(),
                file.DetectRuntimePack(),
                settings.LoadInMemory ? PEStreamOptions.PrefetchEntireImage : PEStreamOptions.Default,
                settings.ApplyWindowsRuntimeProjections ? MetadataReaderOptions.ApplyWindowsRuntimeProjections : MetadataReaderOptions.None
            );
            return new DecompilerTypeSystem(file, resolver);
        }

        private AggregatingSourceLocationProvider CreateSourceLocationProvider() {
            // With no main assembly an empty provider is returned, so callers never get null.
            if (_mainAssembly == null)
                return new AggregatingSourceLocationProvider(new Dictionary<IAssembly, ISourceLocationProvider>());
            // Only the main assembly gets a provider, built over the type system's main module.
            return new AggregatingSourceLocationProvider(
                new Dictionary<IAssembly, ISourceLocationProvider> {
                    { _mainAssembly, new SourceLocationProviderILSpy(TypeSystem.MainModule) }
                }
            );
        }

        private void ClearOutputs() {
            _producedAssemblies.Clear();
            _producedSources.Clear();
        }

        /// <summary>
        /// Exact match on assembly name over all modules in the type system; null when none
        /// matches.
        /// </summary>
        private IModule GetAssemblyByName(string assemblyName) => TypeSystem.Modules.FirstOrDefault(m => m.AssemblyName == assemblyName);

        /// <summary>
        /// Silent when no reporter is set.
        /// </summary>
        private void ReportMessage(string message) => VerboseMessageReporter?.Invoke(message);

        private void Process(Func<IMetadataVisitor> visitorFactory) {
            // Runs before the failure checks, so a failed run leaves empty output lists rather
            // than those of a previous run.
            ClearOutputs();

            // Construction never throws for a missing file, a bad or unsupported image or an
            // unresolved reference; the exception is kept and turned into exactly one build error
            // here, and nothing is visited. Any other exception type escapes the constructor.
            if (_initializationException is FileNotFoundException fileNotFoundException) {
                ((ITamaHost)this).ReportTamaError(new TamaCompilerErrorMessage(((ITamaHost)this).SourceLocationProvider, new FileLocation(_location), Errors.ErrorCode.FileNotFound, fileNotFoundException.FullMessage()));
                return;
            }

            // Both image errors map to IllegalAssembly, and no exception text is passed on.
            if (_initializationException is MetadataFileNotSupportedException || _initializationException is BadImageFormatException) {
                ((ITamaHost)this).ReportTamaError(new TamaCompilerErrorMessage(((ITamaHost)this).SourceLocationProvider, new FileLocation(_location), Errors.ErrorCode.IllegalAssembly));
                return;
            }

            if (_initializationException is ResolutionException) {
                ((ITamaHost)this).ReportTamaError(new TamaCompilerErrorMessage(((ITamaHost)this).SourceLocationProvider, new FileLocation(_location), Errors.ErrorCode.AssemblyResolutionFailed, _initializationException.FullMessage()));
                return;
            }

            // The factory gives a new visitor on every call, so no visitor state carries over
            // between runs.
            _mainAssembly.Accept(visitorFactory());
        }

        public void PreviewOutputs() {
            // Differs from Compile only in the visitor type; both reset the output lists first.
            Process(() => new OutputComputer(this));
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public string[] GetProducedAssemblies() => _producedAssemblies.ToArray();

        public string[] GetProducedAssemblerSources() => _producedSources.ToArray();

        public event EventHandler<ErrorEventArgs> TamaError;

        public bool Optimize { get; set; }

        public void Compile() {
            Process(() => new MsilToTamaConverter(this));
        }

        /// <summary>
        /// Read from the static VirtualMachineId of the Vmid5 TamaAttribute; VmidNamespace is built
        /// from it.
        /// </summary>
        public uint Vmid => Melbenex.Tama.Vmid5.TamaAttribute.VirtualMachineId;

        ISourceLocationProvider ITamaHost.SourceLocationProvider {
            get {
                return _sourceLocationProvider.Value;
            }
        }

        /// <summary>
        /// A new instance on each access, so its cached references are not shared between reads of
        /// this property.
        /// </summary>
        ITamaPlatformType ITamaHost.PlatformType => new TamaPlatformType(this);

        void ITamaHost.RegisterOutput(string assembly, string source) {
            _producedAssemblies.Add(assembly);
            _producedSources.Add(source);
        }

        /// <summary>
        /// Registers the pair first, then reports the source before the assembly.
        /// </summary>
        void ITamaHost.ReportCompilation(string assembly, string source) {
            ((ITamaHost)this).RegisterOutput(assembly, source);
            ReportMessage($"produced {source}");
            ReportMessage($"produced {assembly}");
        }

        void ITamaHost.ReportTamaError(ISourceErrorMessage message) {
            // With no subscribers the error is dropped.
            TamaError?.Invoke(this, new ErrorEventArgs(message));
        }
    }

    /// <summary>
    /// Lazily resolves and caches type references for the framework's attribute and helper types
    /// and for system primitive types, looked up through the compiler's type system.
    /// </summary>
    internal sealed class TamaPlatformType : ITamaPlatformType {
        readonly TamaCompiler _host;
        ITypeReference _tamaAttribute;
        ITypeReference _tamaTaskAttribute;
        ITypeReference _tamaRegisterLayoutAttribute;
        ITypeReference _tamaRegisterAccessorAttribute;
        ITypeReference _tamaRegisterCompositeAttribute;
        ITypeReference _tamaRegisterLoadAttribute;
        ITypeReference _tamaRegisterStoreAttribute;
        ITypeReference _tamaRegisterLoadElementAttribute;
        ITypeReference _tamaRegisterStoreElementAttribute;
        ITypeReference _tamaBuiltInMethodAttribute;
        ITypeReference _tamaBitHelpers;
        ITypeReference _tamaRegisterBitFieldAttribute;
        ITypeReference _systemReferenceAssemblyAttribute;
        ITypeReference _systemFloat32;
        ITypeReference _systemFloat64;
        ITypeReference _systemInt32;
        ITypeReference _systemInt64;
        ITypeReference _systemIntPtr;
        ITypeReference _systemUInt16;
        ITypeReference _systemUInt32;
        ITypeReference _systemUInt64;
        ITypeReference _systemUInt8;
        ITypeReference _systemVoid;

        public TamaPlatformType(TamaCompiler host) {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// The last name is the type name and the rest form the namespace, e.g.
        /// "Melbenex","Tama","Vmid5","TamaAttribute" gives namespace Melbenex.Tama.Vmid5 and type
        /// TamaAttribute. The resolved reference is cached in the passed field; while the framework
        /// module is absent null is returned and nothing is cached.
        /// </summary>
        private ITypeReference GetTamaType(ref ITypeReference typeReference, params string[] names) {
            if (typeReference == null) {
                // For a single name, Take(0) gives an empty namespace.
                var ns = string.Join(".", names.Take(names.Length - 1));
                var name = names.Last();
                if (_host.TamaAssembly == null)
                    return null;
                // Looks up a non-generic type (zero type parameters) in the framework module.
                typeReference = TypeDefinitionILSpy.Create(_host.TamaAssembly.GetTypeDefinition(ns, name, 0));
            }

            return typeReference;
        }

        /// <summary>
        /// Resolves a built-in type by its known type code on first use and caches it in the passed
        /// field.
        /// </summary>
        private ITypeReference GetSystemType(ref ITypeReference typeReference, KnownTypeCode knownTypeCode) {
            if (typeReference == null)
                typeReference = TypeReferenceILSpy.Create(_host.TypeSystem.FindType(knownTypeCode));
            return typeReference;
        }

        /// <summary>
        /// The namespace follows the VM id, e.g. Melbenex.Tama.Vmid5 for id 5.
        /// </summary>
        public ITypeReference TamaAttribute => GetTamaType(ref _tamaAttribute, "Melbenex", "Tama", _host.VmidNamespace, "TamaAttribute");

        public ITypeReference TamaTaskAttribute => GetTamaType(ref _tamaTaskAttribute, "Melbenex", "Tama", _host.VmidNamespace, "TamaTaskAttribute");

        /// <summary>
        /// Register attributes live in the fixed Melbenex.Tama.Registers namespace, independent of
        /// the VM id.
        /// </summary>
        public ITypeReference TamaRegisterLayoutAttribute => GetTamaType(ref _tamaRegisterLayoutAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterLayoutAttribute");

        public ITypeReference TamaRegisterAccessorAttribute => GetTamaType(ref _tamaRegisterAccessorAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterAccessorAttribute");

        public ITypeReference TamaRegisterCompositeAttribute => GetTamaType(ref _tamaRegisterCompositeAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterCompositeAttribute");

        public ITypeReference TamaRegisterLoadAttribute => GetTamaType(ref _tamaRegisterLoadAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterLoadAttribute");

        public ITypeReference TamaRegisterStoreAttribute => GetTamaType(ref _tamaRegisterStoreAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterStoreAttribute");

        public ITypeReference TamaRegisterStoreElementAttribute => GetTamaType(ref _tamaRegisterStoreElementAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterStoreElementAttribute");

        public ITypeReference TamaRegisterLoadElementAttribute => GetTamaType(ref _tamaRegisterLoadElementAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterLoadElementAttribute");

        public ITypeReference TamaRegisterBitFieldAttribute => GetTamaType(ref _tamaRegisterBitFieldAttribute, "Melbenex", "Tama", "Registers", "TamaRegisterBitFieldAttribute");

        /// <summary>
        /// Five names give namespace Melbenex.Tama.VmidN.Compiler and type BuiltInMethodAttribute.
        /// </summary>
        public ITypeReference TamaBuiltInMethodAttribute => GetTamaType(ref _tamaBuiltInMethodAttribute, "Melbenex", "Tama", _host.VmidNamespace, "Compiler", "BuiltInMethodAttribute");

        /// <summary>
        /// Namespace Melbenex.Tama.Runtime.CompilerServices, type BitHelpers.
        /// </summary>
        public ITypeReference TamaRuntimeCompilerServicesBitHelpers => GetTamaType(ref _tamaBitHelpers, "Melbenex", "Tama", "Runtime", "CompilerServices", "BitHelpers");

        /// <summary>
        /// Found by full name across the whole type system rather than only in the framework
        /// module, and cached on first read.
        /// </summary>
        public ITypeReference SystemRuntimeCompilerServicesReferenceAssemblyAttribute => _systemReferenceAssemblyAttribute ?? (_systemReferenceAssemblyAttribute = TypeReferenceILSpy.Create(_host.TypeSystem.FindType(new FullTypeName("System.Runtime.CompilerServices.ReferenceAssemblyAttribute"))));

        /// <summary>
        /// Float32 maps to KnownTypeCode.Single and Float64 below to Double.
        /// </summary>
        public ITypeReference SystemFloat32 => GetSystemType(ref _systemFloat32, KnownTypeCode.Single);

        public ITypeReference SystemFloat64 => GetSystemType(ref _systemFloat64, KnownTypeCode.Double);

        public ITypeReference SystemInt32 => GetSystemType(ref _systemInt32, KnownTypeCode.Int32);

        public ITypeReference SystemInt64 => GetSystemType(ref _systemInt64, KnownTypeCode.Int64);

        public ITypeReference SystemIntPtr => GetSystemType(ref _systemIntPtr, KnownTypeCode.IntPtr);

        public ITypeReference SystemUInt16 => GetSystemType(ref _systemUInt16, KnownTypeCode.UInt16);

        public ITypeReference SystemUInt32 => GetSystemType(ref _systemUInt32, KnownTypeCode.UInt32);

        public ITypeReference SystemUInt64 => GetSystemType(ref _systemUInt64, KnownTypeCode.UInt64);

        /// <summary>
        /// UInt8 maps to KnownTypeCode.Byte.
        /// </summary>
        public ITypeReference SystemUInt8 => GetSystemType(ref _systemUInt8, KnownTypeCode.Byte);

        public ITypeReference SystemVoid => GetSystemType(ref _systemVoid, KnownTypeCode.Void);
    }
}
