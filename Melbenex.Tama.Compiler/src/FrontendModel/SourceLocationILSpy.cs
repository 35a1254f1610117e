/*
 * Exposes a sequence point's document and its start and end offsets as a source range; equality
 * and hashing come from LocationILSpy, which compares these same three values.
 */
using ICSharpCode.Decompiler.DebugInfo;

namespace Melbenex.Tama.Compiler.FrontendModel {

    internal class SourceLocationILSpy : LocationILSpy, ISourceLocation {
        public SourceLocationILSpy(SequencePoint sequencePoint) : base(sequencePoint) { }

        #region ISourceLocation members

        public string SourceDocument => SequencePoint.DocumentUrl;

        public int StartIndex => SequencePoint.Offset;

        public int EndIndex => SequencePoint.EndOffset;

        #endregion
    }
}
