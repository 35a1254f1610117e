using System.Collections.Generic;
using Melbenex.Tama.Vmid5;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// Represents a TAMA assembler program containing <see
  /// cref="TamaMethod"/>s that feature assembler operations. Used by the
  /// <see cref="TamaInstructionGenerator"/> while generating methods.
  /// </summary>
  internal sealed class TamaProgram {

    /// <summary>
    /// Instantiates a new <see cref="TamaProgram"/>.
    /// </summary>
    /// <param name="source">The source assembly's name.</param>
    /// <param name="virtualMachineID">The VM ID the program belongs to.</param>
    public TamaProgram(string source, uint virtualMachineID) {
      // Layout ID, alignment, field size and stack size start at 0; a layout ID of 0 means not yet
      // defined.
      Source = source;
      VirtualMachineID = virtualMachineID;
    }

    /// <summary>
    /// Gets the methods that belong to this program. Tasks and other
    /// static methods.
    /// </summary>
    /// <value>Methods that belong to this program.</value>
    public IList<TamaMethod> Methods { get; } = new List<TamaMethod>(4);

    /// <summary>
    /// Gets tasks that belong to this program. These are methods as well.
    /// </summary>
    /// <value>Tasks that belong to this program.</value>
    public IDictionary<Task, TamaMethod> Tasks { get; }
      = new Dictionary<Task, TamaMethod>();

    /// <summary>
    /// Gets or sets the static initialization method. This is <c>null</c>,
    /// if there is no such method.
    /// </summary>
    /// <value>The initialization method, if any.</value>
    public TamaMethod InitMethod { get; internal set; }

    /// <summary>
    /// Gets the source assembly's name.
    /// </summary>
    /// <value>The source assembly's file path.</value>
    public string Source { get; }

    /// <summary>
    /// The ID of the VM the program is deployed on.
    /// </summary>
    /// <value>The VM ID the program runs on.</value>
    public uint VirtualMachineID { get; }

    /// <summary>
    /// The assembly read by the program to access its registers
    /// (<see cref="Register"/>).
    /// </summary>
    /// <value>The register layout ID (RLID).</value>
    public uint RegisterLayoutID { get; set; }

    /// <summary>
    /// Gets or sets the register mapping's alignment.
    /// </summary>
    /// <value>The mapping alignment in bytes.</value>
    public int RegisterAlignment { get; set; }

    /// <summary>
    /// The amount of memory to be occupied by static fields of this program in
    /// bytes (= sum of sizes of all static fields).
    /// </summary>
    /// <value>The static fields size in bytes.</value>
    public uint StaticFieldSize { get; set; }

    /// <summary>
    /// Gets or sets the current maximal stack size required by the program.
    /// </summary>
    public uint MaximalStackSize { get; set; }
  }
}
