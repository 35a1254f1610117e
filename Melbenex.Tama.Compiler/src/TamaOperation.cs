using System;
using System.Collections.Generic;
using Melbenex.Tama.Compiler.FrontendModel;
using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {
  /// <summary>
  /// An atomic TAMA assembler operation in the code that will be
  /// generated. E.g. <c>movep</c> or <c>lea</c>. Multiple operations
  /// generate one <c>.asm</c> assembler file.
  /// </summary>
  internal class TamaOperation : ITamaOperationSubstitute {

    /// <summary>
    /// Maximum argument count one assembler instruction can have. This
    /// should be the same number all Tama operations use, in order to have
    /// per-operation-constant instruction lengths. Only one argument is
    /// passed unless <see cref="TamaSwitch"/>.
    /// </summary>
    internal const int MaxArgumentCount = 3;

    /// <summary>
    /// Instantiates a new <see cref="TamaOperation"/>. Arguments of the
    /// operation are set to sensible arguments by default (depending on the
    /// <paramref name="operationCode"/>, so they can be filled on demand.
    /// </summary>
    /// <param name="ilSource">
    /// The IL/TAMA location of the operation's call-site. If the
    /// <see cref="TamaOperation"/> is generated artificially, then this may
    /// be <c>null</c>.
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
    public TamaOperation(
      IILLocation ilSource,
      TamaOperationCode operationCode,
      string comment,
      params uint[] arguments
    ) {
      // This location is the key under which jumps find this operation; a null location means it
      // can never be a jump target.
      ILSource = ilSource;
      OperationCode = operationCode;
      Comment = comment;
      // More than MaxArgumentCount arguments are not rejected here.
      Array.ForEach(
        arguments,
        argument => Arguments.Add(new ImmutableTamaArgument(argument))
      );
    }

    /// <summary>
    /// Gets the TAMA operation code to be used in a midcode (a
    /// <c>.asm</c> assembly file / compiled later on to a <c>.tama</c>
    /// file).
    /// </summary>
    /// <value>The operation's code.</value>
    public TamaOperationCode OperationCode { get; }

    /// <summary>
    /// Gets the name of the operation in Tama midcode (for instance "halt"
    /// for the compiler operation <see
    /// cref="TamaOperationCode.Halt"/>).
    /// </summary>
    /// <value>The operation name.</value>
    public string Mnemonic =>
      ((OperationCodeAttribute)
      typeof(TamaOperationCode)
      .GetField(OperationCode.ToString())
      .GetCustomAttributes(typeof(OperationCodeAttribute), true)[0]).Name;

    /// <summary>
    /// Gets a comment displayed next to the emitted operation in the
    /// output.
    /// </summary>
    /// <value>A comment associated to this instance.</value>
    public string Comment { get; }

    /// <summary>
    /// Gets the arguments of this <see cref="TamaOperation"/>, if any.
    /// </summary>
    /// <value>
    /// An array with length of <see cref="MaxArgumentCount"/> containing
    /// the <see cref="TamaOperation"/>'s arguments, if any.
    /// </value>
    public IList<ITamaArgument> Arguments { get; }
      = new List<ITamaArgument>(MaxArgumentCount);

    /// <summary>
    /// Gets and sets the operation's offset in the program. Must not be
    /// called during IL to TAMA conversion.
    /// </summary>
    /// <value>The operation's offset in the assembly code.</value>
    public uint Offset { get; internal set; }

    /// <summary>
    /// Each reference is added once per Assign call; there is no duplicate check.
    /// </summary>
    private readonly IList<ITamaOperationReference> _sources
      = new List<ITamaOperationReference>();

    /// <summary>
    /// Gets the sources of this operation instance. In fact, the sources are
    /// other <see cref="TamaOperation"/>s that make references to this
    /// operation, i.e. jump here.
    /// </summary>
    /// <returns>An enumerable over all references jumping to this.</returns>
    public IEnumerable<ITamaOperationReference> Sources => _sources;

    /// <summary>
    /// Gets a value indicating whether there are <see cref="Sources"/>,
    /// operations at all in the program somewhere that call or jump to
    /// this.
    /// </summary>
    /// <value><c>true</c> if there are sources.</value>
    public bool HasReferences => _sources.Count > 0;

    /// <summary>
    /// Gets the IL location of this <see cref="TamaOperation"/>'s
    /// call-site.
    /// </summary>
    /// <value>
    /// The IL/TAMA location of the operation's call-site. If the
    /// <see cref="TamaOperation"/> is generated artificially, then this may
    /// be <c>null</c>.
    /// </value>
    public IILLocation ILSource { get; }

    /// <summary>
    /// Assigns this <see cref="TamaOperation"/> as the target of the
    /// <paramref name="reference"/>.
    /// </summary>
    /// <param name="reference">The source that refers to this.</param>
    public void Assign(ITamaOperationReference reference) {
      // The target is set before the source is recorded, so both sides always change together.
      reference.Target = this;
      _sources.Add(reference);
    }

    /// <summary>
    /// Accepts the <paramref name="visitor"/>.
    /// </summary>
    /// <param name="visitor">The visitor to accept.</param>
    public virtual void Accept(ITamaVisitor visitor) =>
      visitor.Visit(this);

    /// <summary>
    /// The converter handles a plain operation directly, and calls through TamaCallSubstitute.
    /// </summary>
    void ITamaOperationSubstitute.Process(MethodConverter methodConverter) =>
      methodConverter.Process(this);
  }
}
