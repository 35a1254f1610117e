/*
 * Assigns every operation its word offset in one pass: an operation takes one word for its opcode
 * plus one per argument, and each switch case adds one more word.
 */
using System;
using Melbenex.Tama.Vmid5;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// A visitor for <see cref="TamaOperation"/>s that assigns an
  /// <see cref="TamaOperation.Offset"/> to all operations.
  /// </summary>
  internal sealed class Linker : BaseTamaVisitor {
    public static uint CodeStartOffset => 0;

    internal static readonly Array Tasks = Enum.GetValues(typeof(Vmid5.Task));

    internal Linker() : base(true) { }

    uint _offset;

    public override void Visit(TamaProgram program) {
      // Offset 0 is left for the halt that both emitters write first.
      _offset = CodeStartOffset + 1;
      base.Visit(program);
    }

    public override void Visit(TamaOperation operation) {
      operation.Offset = _offset;
      _offset += (uint)(1 + operation.Arguments.Count);
      base.Visit(operation);
    }

    public override void Visit(TamaCase @case) {
      ++_offset;
      base.Visit(@case);
    }
  }
}
