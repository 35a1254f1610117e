using Melbenex.Tama.Compiler.FrontendModel;
using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// An operation that jumps in the program flow to some other
  /// <see cref="Target"/>.
  /// </summary>
  internal sealed class TamaJump : TamaOperation, ITamaOperationReference, ITamaArgument {

    /// <summary>
    /// Instantiates a new <see cref="TamaJump"/>.
    /// </summary>
    /// <param name="ilSource">
    /// The IL/TAMA location of the operation's call-site.
    /// </param>
    /// <param name="comment">
    /// The comment displayed next to the emitted operation in the output.
    /// </param>
    /// <param name="arguments">
    /// Zero or more arguments to Emit along with the instruction.
    /// </param>
    /// <exception cref="NotSupportedException">
    /// The operation is not supported.
    /// </exception>
    public TamaJump(
      IILLocation ilSource,
      TamaOperationCode operationCode,
      string comment,
      params uint[] arguments
    ) : base(ilSource, operationCode, comment, arguments) {
      // The jump's own target offset is stored as its last argument, so the linker counts it and
      // both emitters write it.
      Arguments.Add(this);
    }

    /// <summary>
    /// Gets the operation this <see cref="TamaJump"/> jumps to. Might be
    /// <c>null</c> while still traversing the program and the target is
    /// not yet "there". Is set later.
    /// </summary>
    /// <value>The one and only target this jump operation jumps at.</value>
    public TamaOperation Target { get; set; }

    public override void Accept(ITamaVisitor visitor) =>
      visitor.Visit(this);

    uint ITamaArgument.Value {
      // Reads 0 while the target is still unbound, and the right offset only after the linker has
      // run.
      get => Target?.Offset ?? 0;
    }
  }
}
