using Melbenex.Tama.Compiler.FrontendModel;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// A single entry of the jump table of a <see cref="TamaSwitch"/>.
  /// </summary>
  internal sealed class TamaCase : ITamaOperationReference {

    /// <summary>
    /// Instantiates a new <see cref="TamaCase"/>.
    /// </summary>
    /// <param name="ilSource">
    /// The IL/TAMA location of the case's target.
    /// </param>
    public TamaCase(IILLocation ilSource) {
      // Target stays null until the generator resolves this location, either at once or when the
      // target operation is emitted later.
      ILSource = ilSource;
    }

    /// <summary>
    /// Gets or sets the operation this case jumps to.
    /// </summary>
    public TamaOperation Target { get; set; }

    /// <summary>
    /// Gets the IL/TAMA location of this case.
    /// </summary>
    public IILLocation ILSource { get; }
  }
}
