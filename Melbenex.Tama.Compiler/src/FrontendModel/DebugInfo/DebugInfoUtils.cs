using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler.DebugInfo;
using ICSharpCode.Decompiler.Metadata;
using SequencePoint = ICSharpCode.Decompiler.DebugInfo.SequencePoint;

namespace Melbenex.Tama.Compiler.FrontendModel.DebugInfo {

    static class DebugInfoUtils {
        /// <summary>
        /// Opens the portable PDB of a module: the file with the module's name and the extension
        /// .pdb beside it, else the PDB embedded in the module. Returns null when there is neither
        /// or it cannot be read (a Windows PDB, for instance), so the module compiles without
        /// source positions.
        /// </summary>
        public static IDebugInfoProvider? LoadSymbols(MetadataFile module) {
            if (string.IsNullOrEmpty(module?.FileName))
                return null;
            try {
                var pdbFileName = Path.ChangeExtension(module.FileName, ".pdb");
                if (File.Exists(pdbFileName)) {
                    // Prefetching reads the whole file now, so the PDB is not kept open or locked.
                    using (var stream = File.OpenRead(pdbFileName)) {
                        var provider = MetadataReaderProvider.FromPortablePdbStream(stream, MetadataStreamOptions.PrefetchMetadata);
                        return new PortablePdbDebugInfoProvider(module, provider, pdbFileName, "Portable PDB " + pdbFileName);
                    }
                }
                if (module is PEFile peFile) {
                    var entry = peFile.Reader.ReadDebugDirectory()
                        .FirstOrDefault(d => d.Type == DebugDirectoryEntryType.EmbeddedPortablePdb);
                    if (entry.Type == DebugDirectoryEntryType.EmbeddedPortablePdb) {
                        var provider = peFile.Reader.ReadEmbeddedPortablePdbDebugDirectoryData(entry);
                        return new PortablePdbDebugInfoProvider(module, provider, module.FileName, "Embedded portable PDB in " + module.FileName);
                    }
                }
            } catch (Exception e) when (e is BadImageFormatException || e is IOException || e is UnauthorizedAccessException
                                        || e is ArgumentException || e is NotSupportedException) {
                // No readable portable PDB or an invalid path: the module compiles without symbols.
            }
            return null;
        }
    }

    /// <summary>
    /// Sequence points and local variable names read from a portable PDB, kept for the lifetime of
    /// the compilation.
    /// </summary>
    sealed class PortablePdbDebugInfoProvider : IDebugInfoProvider {
        private readonly MetadataFile _module;
        private readonly MetadataReader _pdb;

        internal PortablePdbDebugInfoProvider(MetadataFile module, MetadataReaderProvider provider, string sourceFileName, string description) {
            _module = module;
            _pdb = provider.GetMetadataReader();
            SourceFileName = sourceFileName;
            Description = description;
        }

        public string Description { get; }

        /// <summary>
        /// The file the symbols were read from: the PDB, or the module for an embedded PDB.
        /// </summary>
        public string SourceFileName { get; }

        /// <summary>
        /// The points in IL offset order. Each ends where the next begins, the last at the end of
        /// the method body; hidden points have both lines set to 0xFEEFEE.
        /// </summary>
        public IList<SequencePoint> GetSequencePoints(MethodDefinitionHandle method) {
            var result = new List<SequencePoint>();
            if (MetadataTokens.GetRowNumber(method) > _pdb.MethodDebugInformation.Count)
                return result;
            foreach (var point in _pdb.GetMethodDebugInformation(method).GetSequencePoints()) {
                if (result.Count > 0)
                    result[result.Count - 1].EndOffset = point.Offset;
                result.Add(new SequencePoint {
                    Offset      = point.Offset,
                    StartLine   = point.StartLine,
                    StartColumn = point.StartColumn,
                    EndLine     = point.EndLine,
                    EndColumn   = point.EndColumn,
                    DocumentUrl = point.Document.IsNil ? null : _pdb.GetString(_pdb.GetDocument(point.Document).Name)
                });
            }
            if (result.Count > 0)
                result[result.Count - 1].EndOffset = GetCodeSize(method);
            return result;
        }

        public IList<Variable> GetVariables(MethodDefinitionHandle method)
            => GetLocals(method).Select(local => new Variable(local.Index, _pdb.GetString(local.Name))).ToList();

        /// <summary>
        /// The name of the local in slot <paramref name="index"/>; a slot reused in several scopes
        /// gets the name from the first scope.
        /// </summary>
        public bool TryGetName(MethodDefinitionHandle method, int index, out string name) {
            foreach (var local in GetLocals(method)) {
                if (local.Index == index) {
                    name = _pdb.GetString(local.Name);
                    return true;
                }
            }
            name = null;
            return false;
        }

        /// <summary>
        /// Tuple element names and dynamic flags are not read; the types stay as in the metadata.
        /// </summary>
        public bool TryGetExtraTypeInfo(MethodDefinitionHandle method, int index, out PdbExtraTypeInfo extraTypeInfo) {
            extraTypeInfo = default;
            return false;
        }

        private IEnumerable<LocalVariable> GetLocals(MethodDefinitionHandle method) {
            foreach (var scope in _pdb.GetLocalScopes(method)) {
                foreach (var variable in _pdb.GetLocalScope(scope).GetLocalVariables())
                    yield return _pdb.GetLocalVariable(variable);
            }
        }

        private int GetCodeSize(MethodDefinitionHandle method) {
            var rva = _module.Metadata.GetMethodDefinition(method).RelativeVirtualAddress;
            return rva == 0 ? 0 : _module.GetMethodBody(rva).GetILReader().Length;
        }
    }
}
