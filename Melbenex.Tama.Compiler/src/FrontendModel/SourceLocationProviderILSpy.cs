/*
 * Maps IL locations back to source positions using the module's debug information, which is loaded
 * only on first use and then kept. Locations that are not IL locations, or that cannot be matched,
 * fall back to whatever IPrimarySourceLocation the location already is, possibly null. Local names
 * and their compiler-generated flag come straight from the local definition.
 */
using System;
using System.Linq;
using ICSharpCode.Decompiler.DebugInfo;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {

    using MethodDefinitionHandle = System.Reflection.Metadata.MethodDefinitionHandle;

    internal class SourceLocationProviderILSpy : ISourceLocationProvider {
        private readonly Lazy<IDebugInfoProvider> _debugInfo;

        public SourceLocationProviderILSpy(MetadataModule module) {
            _debugInfo = new Lazy<IDebugInfoProvider>(() => module.GetDebugInfo());
        }

        #region ISourceLocationProvider Members

        public IPrimarySourceLocation GetPrimarySourceLocationFor(ILocation location) {
            if (location is IILLocation il) {
                if (il.MethodDefinition is MethodDefinitionILSpy definition && _debugInfo.Value != null) {
                    var sequencePoints = _debugInfo.Value.GetSequencePoints((MethodDefinitionHandle)definition.Method.MetadataToken);

                    SequencePoint lastBefore = null;
                    // Hidden points are skipped, and the scan relies on ascending offsets to keep
                    // the last point at or before the IL offset; with points at 0, 5 and 12 and
                    // offset 7, the point at 5 is chosen.
                    foreach (var sequencePoint in sequencePoints.Where(s => !s.IsHidden)) {
                        if (sequencePoint.Offset > il.Offset) { break; }
                        lastBefore = sequencePoint;
                    }
                    if (lastBefore != null)
                        return new PrimarySourceLocationILSpy(lastBefore);
                }
            }
            return location as IPrimarySourceLocation;
        }

        public IPrimarySourceLocation GetPrimarySourceLocationForDefinitionOf(ILocalDefinition localDefinition) {
            return localDefinition.Location as IPrimarySourceLocation;
        }

        public string GetSourceNameFor(ILocalDefinition localDefinition, out bool isCompilerGenerated) {
            isCompilerGenerated = localDefinition.HasGeneratedName;
            return localDefinition.Name;
        }
        #endregion
    }
}
