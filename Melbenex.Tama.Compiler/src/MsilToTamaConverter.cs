/*
 * Compiles each type that carries the Tama attribute into one Tama program by visiting assembly
 * metadata. Within a program, static fields get slots first, then task methods and the static
 * constructor are each converted by a MethodConverter, and types those methods reach are visited
 * on demand through VisitSatelliteType. Primary errors are reported at once and block output;
 * secondary errors are held until the program's members are visited. After each program the
 * per-program caches are cleared, while loaded ESI dictionaries and the program count persist
 * across programs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using Melbenex.Tam.Registers.Esi;
using Melbenex.Tama.Compiler.Errors;
using Melbenex.Tama.Compiler.FrontendModel;
using Melbenex.Tama.Vmid5;

namespace Melbenex.Tama.Compiler {

    internal sealed class MsilToTamaConverter : BaseMetadataVisitor {

        public MsilToTamaConverter(ITamaHost host) {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            _types = host.PlatformType;
            Generator = new TamaInstructionGenerator(host);
        }

        public ITamaHost Host { get; }

        private readonly ITamaPlatformType _types;

        public TamaInstructionGenerator Generator { get; }

        /// <summary>
        /// The program type currently being compiled; Visit(IMethodDefinition) compares against it
        /// to tell task code from satellite code.
        /// </summary>
        private ITypeReference? _programType;
        /// <summary>
        /// Counts programs across the whole assembly; zero after the visit yields NoTamaTasks.
        /// </summary>
        private int _programCount;

        #region Register Layout Allocate

        /// <summary>
        /// Maps each static field to the slot offset returned by Generator.AddStaticField; filled
        /// by Visit(IFieldDefinition) and cleared per program.
        /// </summary>
        private readonly IDictionary<IFieldDefinition, uint> _staticFields = new Dictionary<IFieldDefinition, uint>();
        /// <summary>
        /// Used as a set (values are always null) of types whose members were already visited for
        /// the current program.
        /// </summary>
        private readonly IDictionary<ITypeDefinition, object> _visitedTypes = new Dictionary<ITypeDefinition, object>();

        /// <summary>
        /// Per-type field offset maps, created lazily by GetFieldOffsetWithinType together with the
        /// matching _nextFieldOffset entry.
        /// </summary>
        internal IDictionary<ITypeDefinition, IDictionary<IFieldDefinition, uint>> _fieldOffsets = new Dictionary<ITypeDefinition, IDictionary<IFieldDefinition, uint>>();
        private readonly IDictionary<ITypeDefinition, uint> _nextFieldOffset = new Dictionary<ITypeDefinition, uint>();

        #endregion

        #region Register Layout Loader

        /// <summary>Tries to load an <c>EsiDict</c> from an ESI dictionary XML file.</summary>
        /// <param name="location">The source code location of the invoking operation.</param>
        /// <param name="rlid">The register layout identifier.</param>
        /// <param name="assembly">The assembly to retrieve the file location from.</param>
        private EtherCATDict? LoadEsiFromFile(IILLocation location, uint rlid, IAssembly assembly) {
            // Path.GetDirectoryName can return null (for example for a root path), in which case
            // no file is tried and LoadEsi falls back to the assembly resources.
            string? assemblyFolder;
            try {
                assemblyFolder = Path.GetDirectoryName(assembly.Location);
            } catch (PathTooLongException pathTooLong) {
                ReportTamaError(location, ErrorCode.InternalError, "Failed to determine the register layout directory. " + pathTooLong.Message);
                return null;
            }
            if (assemblyFolder == null)
                return null;
            // For rlid 7 this looks for "EsiDict.7.xml" beside the assembly.
            var fileName = Path.Combine(assemblyFolder, string.Format(CultureInfo.InvariantCulture, "EsiDict.{0}.xml", rlid));
            // A missing file is not an error; the resource lookup is tried next.
            if (!File.Exists(fileName)) {
                return null;
            }
            // Load failures are reported but still return null, so the resource fallback in
            // LoadEsi is still attempted.
            try {
                return EtherCATDict.Load(fileName);
            } catch (IOException io) {
                ReportTamaError(location, ErrorCode.InternalError, "Failed to load the ESI file. " + io.Message);
            } catch (UnauthorizedAccessException unauthorized) {
                ReportTamaError(location, ErrorCode.InternalError, "Failed to load the ESI file. " + unauthorized.Message);
            }
            return null;
        }

        /// <summary>Tries to load an <c>EsiDict</c> from the resource of an assembly.</summary>
        /// <param name="assembly">The assembly to load the resource from.</param>
        /// <param name="rlid">The register layout identifier.</param>
        private static EtherCATDict? LoadEsiFromAssembly(IAssembly assembly, uint rlid) {
            // The resource entry named "EsiDict_" and the identifier in invariant culture, such as
            // "EsiDict_7", is used; its value is cast to a byte array.
            foreach (var resourceReference in assembly.Resources) {
                // Every resource is scanned in order, and the first entry with a matching name
                // wins; each ResourceSet is disposed after its scan.
                using (var resourceSet = new ResourceSet(resourceReference.OpenStream())) {
                    foreach (DictionaryEntry entry in resourceSet) {
                        if (entry.Key is string name && name == string.Format(CultureInfo.InvariantCulture, "EsiDict_{0}", rlid))
                            return EtherCATDict.LoadFromBytes((byte[])entry.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The file beside the assembly takes precedence over an embedded resource. When neither is
        /// found nothing is cached, so a later RegisterRlid with the same rlid tries to load again.
        /// </summary>
        private void LoadEsi(IILLocation location, IMethodDefinition registerGetter, uint rlid) {
            var assembly = registerGetter.DefiningAssembly;
            var dictionary = LoadEsiFromFile(location, rlid, assembly) ?? LoadEsiFromAssembly(assembly, rlid);
            if (dictionary is not null)
                _esiDictionaries.Add(rlid, dictionary);
        }
        #endregion

        /// <summary>
        /// Prevent compilation into reference assemblies.
        /// </summary>
        /// <returns><see langword="false"/> when the type is a reference assembly type and an error was reported.</returns>
        private bool AssertImplementationAssembly(IILLocation callerLocation, ITypeDefinition typeDefinition) {
            var assembly = typeDefinition.DefiningAssembly;
            // An assembly counts as a reference assembly when it carries the platform's
            // ReferenceAssemblyAttribute.
            var isReferenceAssemblyType = assembly.AssemblyAttributes.Any(a => Equals(a.Type, Host.PlatformType.SystemRuntimeCompilerServicesReferenceAssemblyAttribute));
            if (isReferenceAssemblyType) {
                ReportTamaError(callerLocation, ErrorCode.ReferenceAssembly, assembly.Name);
            }
            return !isReferenceAssemblyType;
        }

        /// <summary>
        /// Any non-warning message marks the current program as failed, which suppresses writing
        /// its output files.
        /// </summary>
        internal void ReportTamaError(ILocation location, ErrorCode errorCode, params object[] args) {
            var message = new TamaCompilerErrorMessage(Host.SourceLocationProvider, location, errorCode, args);
            _primaryErrorsEncountered |= !message.IsWarning;
            Host.ReportTamaError(message);
        }

        /// <summary>
        /// Secondary errors are only collected here; VisitChildren reports them after the program
        /// is visited, and only when no primary error occurred.
        /// </summary>
        internal void ReportSecondaryError(IILLocation location, ErrorCode errorCode, params object[] args) {
            _secondaryErrors.Add(new TamaCompilerErrorMessage(Host.SourceLocationProvider, location, errorCode, args));
        }

        /// <summary>
        /// Returns the first argument of the first TamaTask attribute, or null when the method has
        /// none.
        /// </summary>
        internal Task? GetTamaTask(IMethodReference method) {
            Task? task = null;
            foreach (var attribute in method.Attributes) {
                if (Equals(attribute.Type, _types.TamaTaskAttribute)) {
                    task = (Task)attribute.Arguments.First();
                    break;
                }
            }
            return task;
        }

        #region Register Layout Allocate

        /// <summary>
        /// Offsets are handed out in the order fields are first requested, not declaration order:
        /// if the first requested field's stack size is 4, it gets 0 and the next requested field
        /// gets 4.
        /// </summary>
        internal uint GetFieldOffsetWithinType(IFieldDefinition field) {
            var type = field.ContainingTypeDefinition;
            if (!this._fieldOffsets.TryGetValue(type, out var offsets)) {
                offsets = new Dictionary<IFieldDefinition, uint>();
                this._fieldOffsets[type] = offsets;
                this._nextFieldOffset[type] = 0x0;
            }
            if (offsets.TryGetValue(field, out var offset) == false) {
                offset = this._nextFieldOffset[type];
                offsets[field] = offset;
                this._nextFieldOffset[type] = offset + MethodConverter.GetSizeOfTypeOnStack(field.Type.ResolvedType);
            }
            return offset;
        }

        #endregion

        /// <summary>
        /// A null entry marks a method whose conversion is in progress, which FindConverter reads
        /// as reentrant.
        /// </summary>
        internal void EnterMethod(IMethodReference method) {
            _visitedMethods[method] = null;
        }

        internal void LeaveMethod(IMethodReference method, MethodConverter converter) {
            _visitedMethods[method] = converter;
        }

        internal MethodConverter? FindConverter(IMethodReference method, out bool reentrant) {
            // Reentrant is true when the method is still being converted (found with a null
            // converter) or when it is itself a task.
            var found = _visitedMethods.TryGetValue(method.ResolvedMethod, out var converter);
            reentrant = found && converter == null
                                         || method.Attributes.Any(attr => Equals(attr.Type, _types.TamaTaskAttribute));
            return converter;
        }

        /// <summary>
        /// A field from another type first causes that type to be visited, so its static fields are
        /// registered in _staticFields before the lookup. Returns false for null or unregistered
        /// fields such as constants.
        /// </summary>
        internal bool TryGetStaticFieldOffset(IILLocation callerLocation, IFieldDefinition? field, IMethodReference caller, out uint offset) {
            if (field == null) {
                offset = 0;
                return false;
            }
            if (!Equals(field.ContainingType, caller.ContainingType))
                VisitSatelliteType(callerLocation, field.ContainingType.ResolvedType);
            return _staticFields.TryGetValue(field, out offset);
        }

        /// <summary>
        /// Each type is visited at most once per program. A type from a reference assembly gets one
        /// error, its members are skipped, and it is still marked visited so the error is not
        /// repeated.
        /// </summary>
        internal void VisitSatelliteType(IILLocation callerLocation, ITypeDefinition typeDefinition) {
            if (!this._visitedTypes.ContainsKey(typeDefinition) ) {
                if (AssertImplementationAssembly(callerLocation, typeDefinition)) {
                    typeDefinition.Fields.Accept(this);
                    typeDefinition.Methods.Accept(this);
                    typeDefinition.NestedTypes.Accept(this);
                }
                _visitedTypes.Add(typeDefinition, null);
            }
        }

        internal uint RegisterRlid(IILLocation location, IMethodDefinition registerGetter) {
            // Single throws unless the getter's containing type has exactly one register layout
            // attribute.
            var registerLayoutAttribute = registerGetter.ContainingType.ResolvedType.Attributes.Single(a => Equals(a.Type, _types.TamaRegisterLayoutAttribute));
            var rlid = (uint)registerLayoutAttribute.Arguments.First();

            // If the register layout identifier has already been loaded it is not loaded again.
            if (!_esiDictionaries.ContainsKey(rlid))
                LoadEsi(location, registerGetter, rlid);

            // The Alignment named argument is optional; without it the layout is defined with
            // alignment 4.
            var alignmentArgument = registerLayoutAttribute.NamedArguments.FirstOrDefault(na => na.Name == "Alignment");
            Generator.DefineRegisterLayout(location, rlid, alignmentArgument == null ? 4 : (int)alignmentArgument.Value);
            return rlid;
        }

        /// <summary>
        /// Returns null when no dictionary was found for the rlid.
        /// </summary>
        internal EtherCATDict? GetEsiDictionary(uint rlid) {
            _esiDictionaries.TryGetValue(rlid, out var esiDictionary);
            return esiDictionary;
        }

        public override void Visit(IAssembly assembly) {
            base.Visit(assembly);
            // A missing Tama attribute type means the assembly does not reference Tama; only
            // otherwise is an empty program count reported.
            if (_types.TamaAttribute == null) {
                ReportTamaError(assembly.AssemblyLocation, ErrorCode.TamaNotReferenced);
            } else if (this._programCount == 0) {
                ReportTamaError(assembly.AssemblyLocation, ErrorCode.NoTamaTasks);
            }
        }

        public override void Visit(IFieldDefinition fieldDefinition) {
            // Constants and global fields get no slot; each other static field is sized by its
            // stack size.
            if (fieldDefinition.IsStatic && !fieldDefinition.IsCompileTimeConstant && !fieldDefinition.IsGlobal) {
                var offset = Generator.AddStaticField(MethodConverter.GetSizeOfTypeOnStack(fieldDefinition.Type));
                _staticFields.Add(fieldDefinition, offset);
            }
            base.Visit(fieldDefinition);
        }

        public override void Visit(IMethodDefinition method) {
            if (Equals(method.ContainingType, _programType)) {
                // Task methods and the static constructor of the program type are converted
                // directly. Errors for non-static or parameterized tasks are reported, but
                // conversion still proceeds.
                if (GetTamaTask(method) != null || method.IsStaticConstructor) {
                    if (!method.IsStatic)
                        ReportTamaError(method.Location, ErrorCode.TaskNotStatic);
                    if (method.ParameterCount > 0)
                        ReportTamaError(method.Location, ErrorCode.TaskWithParameters);
                    var converter = new MethodConverter(this, method, true);
                    Generator.ReportMaxStackFromTask(converter.MaximalStackSize - 2);
                }
            } else if (!method.IsGlobal && method.IsStaticConstructor)
                ReportTamaError(method.Location, ErrorCode.SatelliteTypeHasStaticConstructor);
        }

        protected override void VisitChildren(ITypeDefinition typeDefinition) {
            if (typeDefinition.Attributes.Any(attr => attr.Type?.ResolvedType != null && Equals(attr.Type, _types.TamaAttribute))) {
                _programType = typeDefinition;
                _programCount++;
                // Marking the program type visited keeps VisitSatelliteType from visiting it again
                // as a satellite.
                _visitedTypes.Add(typeDefinition, null);

                var decoratedAssemblyName = typeDefinition.AssemblyName;
                var decoratedTypeName = typeDefinition.QualifiedName;

                // The generator is switched to a program named "QualifiedTypeName, AssemblyName"
                // before any code is produced.
                Generator.ChangeProgram(decoratedTypeName + ", " + decoratedAssemblyName);

                // create code
                typeDefinition.Fields.Accept(this);
                // Fields are visited before methods so that static field offsets exist when method
                // conversion looks them up through TryGetStaticFieldOffset.
                typeDefinition.Methods.Accept(this);
                typeDefinition.NestedTypes.Accept(this);

                #region write files
                // Output is written only when no primary error occurred and every secondary
                // message is a warning; secondary messages are reported first either way.
                if (!_primaryErrorsEncountered) {
                    _secondaryErrors.ForEach(error => Host.ReportTamaError(error));
                    if (_secondaryErrors.All(error => error.IsWarning)) {

                        // Uses the same naming as OutputComputer, so the written files match those
                        // registered earlier.
                        OutputComputer.GetOutput(decoratedAssemblyName, decoratedTypeName, out var binFileName, out var asmFileName);
                        try {
                            using (TextWriter listing = new StreamWriter(asmFileName))
                            using (var binary = new BinaryWriter(new FileStream(binFileName, FileMode.Create))) {
                                Generator.Emit(listing, binary);
                                Host.ReportCompilation(binFileName, asmFileName);
                            }
                        } catch (IOException ioException) {
                            ReportTamaError(typeDefinition.Location, ErrorCode.WritingFailed, ioException.Message);
                        } catch (UnauthorizedAccessException unauthorized) {
                            ReportTamaError(typeDefinition.Location, ErrorCode.WritingFailed, unauthorized.Message);
                        } catch (System.Security.SecurityException securityException) {
                            ReportTamaError(typeDefinition.Location, ErrorCode.WritingFailed, securityException.Message);
                        }
                    }
                }

                #endregion
                // clear caches
                _visitedTypes.Clear();
                // Per-program state is reset here; _esiDictionaries and _programCount are kept for
                // later programs.
                _visitedMethods.Clear();
                _staticFields.Clear();
                _fieldOffsets.Clear();
                _nextFieldOffset.Clear();
                _primaryErrorsEncountered = false;
                _secondaryErrors.Clear();
            }
        }

        /// <summary>
        /// Holds null while a method is being converted and its converter once finished.
        /// </summary>
        private readonly IDictionary<IMethodReference, MethodConverter> _visitedMethods = new Dictionary<IMethodReference, MethodConverter>();
        private bool _primaryErrorsEncountered;
        private readonly List<TamaCompilerErrorMessage> _secondaryErrors = new List<TamaCompilerErrorMessage>();

        private readonly IDictionary<uint, EtherCATDict> _esiDictionaries = new Dictionary<uint, EtherCATDict>();
    }
}
