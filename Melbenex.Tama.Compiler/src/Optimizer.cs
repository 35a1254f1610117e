/*
 * Removes no-op operations from each method while more than one operation remains; each removal
 * moves the no-op's jump sources onto the next operation.
 */
using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// A visitor for <see cref="TamaMethod"/>s that removes no-operations
  /// where possible.
  /// </summary>
  internal sealed class Optimizer : BaseTamaVisitor {
    internal Optimizer() : base(true) {
    }

    public override void Visit(TamaMethod method) {
      for (var i = 0; i < method.Operations.Count; ++i) {
        var operation = method.Operations[i];
        if (operation.OperationCode == TamaOperationCode.NoOperation
          && method.Operations.Count > 1
        ) {
          // A referenced no-op in last place stays, because no following operation could take its
          // references.
          if (!operation.HasReferences || i < method.Operations.Count - 1) {
            method.RemoveOperationAt(i);
            --i;
          }
        }
      }
    }
  }
}
