/*
 * Marks a position inside a method's IL: the method definition, the assembly file it came from,
 * and a start offset, with an end offset kept only for equality. Locations built from an
 * ILFunction resolve its method through the shared MethodDefinitionILSpy cache.
 */
using ICSharpCode.Decompiler.DebugInfo;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    internal class ILLocationILSpy : IILLocation {
        private readonly int _endIlOffset;
        public string FileName { get; }
        public IMethodDefinition MethodDefinition { get; }
        public int Offset { get; }
        public ILLocationILSpy(IMethodDefinition methodDefinition) {
            MethodDefinition = methodDefinition;
            // FileName stays null when no method is given.
            FileName         = MethodDefinition?.DefiningAssembly.Location;
        }

        public ILLocationILSpy(int startIlOffset, int endIlOffset, ILFunction ilFunction)
            : this(ilFunction.Method == null ? null : MethodDefinitionILSpy.Resolve(ilFunction.Method)) {
            Offset = startIlOffset;
            _endIlOffset = endIlOffset;
        }

        private bool Equals(ILLocationILSpy other) =>
            Offset == other.Offset
            && _endIlOffset == other._endIlOffset
            && FileName == other.FileName &&
            Equals(MethodDefinition, other.MethodDefinition);
        public override bool Equals(object obj) => ReferenceEquals(this, obj)
                                                   || (obj is ILLocationILSpy other && this.Equals(other));
        /// <summary>
        /// Hashes only the two offsets, which equality also compares, so equal locations hash
        /// alike; for offsets 2 and 5 the hash is (2 * 397) ^ 5 = 799.
        /// </summary>
        public override int GetHashCode() => this.Offset * 397 ^ this._endIlOffset;
    }
}
