using ICSharpCode.Decompiler.DebugInfo;

namespace Melbenex.Tama.Compiler.FrontendModel {

    /// <summary>
    /// Source location whose start and end indices are the IL offsets of the sequence point, not
    /// character positions.
    /// </summary>
    internal class SourceLocationILSpy : LocationILSpy, ISourceLocation {
        public SourceLocationILSpy(SequencePoint sourceLocation) : base(sourceLocation) { }

        #region ISourceLocation members

        public string SourceDocument => Location.DocumentUrl;

        public int StartIndex => Location.Offset;

        public int EndIndex => Location.EndOffset;

        #endregion
    }
}
