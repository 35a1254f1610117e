using System.Collections.Generic;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// Represents a method and all its assembler operations.
  /// </summary>
  /// <seealso
  /// cref="T:Melbenex.Tama.Compiler.TamaOperation"/>
  internal sealed class TamaMethod {

    /// <summary>
    /// Operations belonging to this method (to the CIL method resp) being
    /// converted to Tama.
    /// </summary>
    private readonly List<TamaOperation> _operations =
      new List<TamaOperation>(10);

    /// <summary>
    /// Instantiates a new <see cref="TamaMethod"/>.
    /// </summary>
    /// <param name="signature"></param>
    public TamaMethod(string signature) {
      Signature = signature;
    }

    /// <summary>
    /// Gets all operations the method has.
    /// </summary>
    public IReadOnlyList<TamaOperation> Operations => _operations;

    /// <summary>
    /// Gets this method's signature. That's basically its name with all
    /// argument types and return type decorations.
    /// </summary>
    /// <value>The method's name and signature.</value>
    /// <remarks>
    /// This property is used in the generated program's <c>.tama</c>
    /// assembly.
    /// </remarks>
    public string Signature { get; }

    /// <summary>
    /// Gets or sets the size of the tasks stack. It is calculated during
    /// assembling.
    /// </summary>
    /// <value>Maximal stack size of all operations in the method.</value>
    public uint LocalStackSize { get; set; }

    /// <summary>
    /// Operations are kept in emit order, which is also their layout order.
    /// </summary>
    public void Add(TamaOperation operation) => _operations.Add(operation);

    /// <summary>
    /// References to the removed operation are moved to the next one, so the caller must not remove
    /// the last operation while it has references.
    /// </summary>
    public void RemoveOperationAt(int operationIndex) {
      var operation = Operations[operationIndex];
      _operations.RemoveAt(operationIndex);
      // For example, a no-op at index 2 that is jumped to passes its sources to the operation that
      // moves into index 2.
      foreach (var source in operation.Sources) {
        Operations[operationIndex].Assign(source);
      }
    }
  }
}
