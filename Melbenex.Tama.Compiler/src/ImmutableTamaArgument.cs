using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// Represents an argument, an operation has.
  /// </summary>
  internal sealed class ImmutableTamaArgument : ITamaArgument {

    /// <summary>
    /// The value is fixed at construction, unlike jump and switch arguments whose value is computed
    /// when read.
    /// </summary>
    public ImmutableTamaArgument(uint value) {
      Value = value;
    }

    public uint Value { get; }
  }
}
