/*
 * Indexes a sequence of operations by IL offset so callers can find the operation at an offset and
 * step to the next one. Reset must be called before any lookup.
 */
using System.Collections.Generic;
using System.Linq;
using Melbenex.Tama.Compiler.FrontendModel;

namespace Melbenex.Tama.Compiler {
    /// <summary>A provider for <see cref="IOperation" />s.</summary>
    internal sealed class OperationContainer {

        /// <summary>
        /// Returns null when no operation starts at the given offset.
        /// </summary>
        public IOperation? this[int offset] => _indices.TryGetValue(offset, out var index) ? _operations![index] : null;

        public void Reset(IEnumerable<IOperation> operations) {
            _operations = operations.ToArray();
            _indices.Clear();
            for (var i = 0; i < _operations.Length; i++) {
                // Dictionary.Add throws if two operations share an offset.
                _indices.Add(_operations[i].Offset, i);
            }
        }

        public IOperation Successor(IOperation operation) {
            // For the last operation the index passes the array end and throws.
            return _operations![_indices[operation.Offset] + 1];
        }

        private readonly IDictionary<int, int> _indices = new Dictionary<int, int>();

        private IOperation[]? _operations;
    }
}
