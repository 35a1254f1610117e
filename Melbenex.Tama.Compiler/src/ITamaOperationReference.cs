using Melbenex.Tama.Compiler.FrontendModel;

namespace Melbenex.Tama.Compiler {
  /// <summary>
  /// An argument word of a <see cref="TamaOperation"/>.
  /// </summary>
  interface ITamaArgument {
    uint Value { get; }
  }

  /// <summary>
  /// A reference to the operation at an IL location, such as a jump or a switch case; the target
  /// is set once that operation is emitted.
  /// </summary>
  interface ITamaOperationReference {
    TamaOperation Target { get; set; }

    IILLocation ILSource { get; }
  }

  /// <summary>
  /// Stands for an IL operation and emits its replacement through the method converter.
  /// </summary>
  interface ITamaOperationSubstitute {
    void Process(MethodConverter methodConverter);
  }
}
