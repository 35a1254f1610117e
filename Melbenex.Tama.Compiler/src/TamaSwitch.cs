using System.Collections.Generic;
using Melbenex.Tama.Compiler.FrontendModel;
using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// An operation that performs multiple jumps (VMID5.0's
  /// <i>branchtable</i>) in the program flow to one of multiple
  /// <see cref="TamaCase"/> at given indices.
  /// </summary>
  internal sealed class TamaSwitch : TamaOperation, ITamaArgument {

    /// <summary>
    /// Instantiates a new <see cref="TamaSwitch"/>.
    /// </summary>
    /// <param name="ilSource">
    /// The IL/TAMA location of the operation's call-site.
    /// </param>
    public TamaSwitch(IILLocation ilSource)
      : base(ilSource, TamaOperationCode.Switch, "switch table") =>
      Arguments.Add(this);

    /// <summary>
    /// Overridden so visitors get the switch overload and can visit its jump table.
    /// </summary>
    public override void Accept(ITamaVisitor visitor) =>
      visitor.Visit(this);

    /// <summary>
    /// Gets a list of all targets this <see cref="TamaSwitch"/> may jump at.
    /// </summary>
    public IList<TamaCase> JumpTable { get; } = new List<TamaCase>();

    /// <summary>
    /// For example, three cases give an argument of 3 followed by three target words.
    /// </summary>
    uint ITamaArgument.Value => (uint)JumpTable.Count;
  }
}
