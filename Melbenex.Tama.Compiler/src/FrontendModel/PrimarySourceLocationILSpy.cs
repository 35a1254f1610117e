/*
 * Adds line and column bounds, read directly from the wrapped sequence point, to a source location
 * whose equality and offsets come from the base classes.
 */
using ICSharpCode.Decompiler.DebugInfo;

namespace Melbenex.Tama.Compiler.FrontendModel {

    internal class PrimarySourceLocationILSpy : SourceLocationILSpy, IPrimarySourceLocation {
        public PrimarySourceLocationILSpy(SequencePoint sequencePoint) : base(sequencePoint) { }

        public int StartLine => SequencePoint.StartLine;
        public int EndLine => SequencePoint.EndLine;

        public int StartColumn => SequencePoint.StartColumn;

        public int EndColumn => SequencePoint.EndColumn;
    }
}
