using System;
using System.Collections.Generic;
using System.IO;
using static System.Math;
using Melbenex.Tama.Compiler.FrontendModel;
using Melbenex.Tama.Compiler.Errors;
using Melbenex.Tama.Vmid5;
using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// A generator for Tama assembler instructions.
  /// </summary>
  internal class TamaInstructionGenerator {

    private readonly ITamaHost _host;

    /// <summary>
    /// The current program.
    /// </summary>
    private TamaProgram currentProgram;

    /// <summary>
    /// Jump operations via <see cref="ILocation"/> that are already known
    /// but whose target <see cref="TamaOperation"/> is not yet known.
    /// </summary>
    private readonly Dictionary<ILocation, ICollection<ITamaOperationReference>>
      _forwardOperations = new Dictionary<
        ILocation,
        ICollection<ITamaOperationReference>
      >();

    /// <summary>
    /// Operations via <see cref="ILocation"/> that are already known.
    /// Operations are probably jump targets. All jumps of <see
    /// cref="_forwardOperations"/> should eventually have a target in
    /// this.
    /// </summary>
    private readonly Dictionary<ILocation, TamaOperation> _operations
      = new Dictionary<ILocation, TamaOperation>();

    /// <summary>
    /// Data structure to know where the <see cref="Emit(TamaOperation)"/>
    /// method should emit operations of the assembly while assembling.
    /// </summary>
    private readonly Stack<TamaMethod> _methodStack
      = new Stack<TamaMethod>(4);

    /// <summary>
    /// Instantiates a new <see cref="TamaInstructionGenerator"/>.
    /// </summary>
    /// <param name="host">
    /// The host describing the entities surrounding the compilation.
    /// </param>
    public TamaInstructionGenerator(ITamaHost host) {
      // A null host is rejected here because errors, the VM ID and the optimize flag are all read
      // from it.
      _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    private void ReportError(
      ILocation location, ErrorCode errorCode, params object[] args
    ) => _host.ReportTamaError(
      new TamaCompilerErrorMessage(
        _host.SourceLocationProvider, location, errorCode, args
      )
    );

    /// <summary>
    /// Backward jumps bind at once; forward jumps wait in the pending list until Emit sees an
    /// operation at the target location.
    /// </summary>
    private void RegisterJump(ITamaOperationReference source, ILocation target) {
      if (_operations.ContainsKey(target))
        _operations[target].Assign(source);
      else {
        if (!_forwardOperations.ContainsKey(target)) {
          _forwardOperations[target] =
            new List<ITamaOperationReference>();
        }
        _forwardOperations[target].Add(source);
      }
    }

    /// <summary>
    /// Pushes a method in the context of this
    /// <see cref="TamaInstructionGenerator"/>.
    /// </summary>
    /// <param name="method">
    /// The method definition to push on the context.
    /// </param>
    /// <param name="task">
    /// The task if the method is a task method.
    /// </param>
    internal void PushMethod(IMethodDefinition method, Task? task) {
      // The method is pushed before being registered as the init method or a task, so later Emit
      // calls land in it.
      var tamaMethod = new TamaMethod(method.Signature);
      _methodStack.Push(tamaMethod);
      currentProgram.Methods.Add(tamaMethod);
      if (method.IsStaticConstructor) {
        currentProgram.InitMethod = tamaMethod;
      }
      else {
        if (task != null) {
          // A second method for the same task is reported and ignored; the first one keeps the
          // slot.
          if (currentProgram.Tasks.ContainsKey(task.Value)) {
            ReportError(
              method.Location, ErrorCode.TaskDefinedMultipleTimes,
              task.Value
            );
          }
          else
            currentProgram.Tasks[task.Value] = tamaMethod;
        }
      }
    }

    /// <summary>
    /// Pops a method in the context of this <see
    /// cref="TamaInstructionGenerator"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// No stack entry <see cref="TamaProgram"/> is known.
    /// </exception>
    internal void PopMethod(uint localStackSize) {
      // Throws if nothing was pushed; the popped method is the one whose operations just ended.
      _methodStack.Pop().LocalStackSize = localStackSize;
    }

    /// <summary>
    /// Changes the current program. The generator now generates code in the
    /// context of the program passed.
    /// </summary>
    internal void ChangeProgram(string source) {
      // Pending jumps and known locations belong to one program only; leaving them would bind
      // jumps across programs.
      _forwardOperations.Clear();
      _operations.Clear();
      _methodStack.Clear();
      currentProgram = new TamaProgram(source, _host.Vmid);
    }

    internal void DefineRegisterLayout(
      ILocation location, uint registerLayoutID, int alignment
    ) {
      // Zero means no layout yet. Defining the same ID again is allowed; a different ID is an
      // error.
      if (currentProgram.RegisterLayoutID == 0) {
        currentProgram.RegisterLayoutID = registerLayoutID;
        currentProgram.RegisterAlignment = alignment;
      }
      else if (currentProgram.RegisterLayoutID != registerLayoutID) {
        ReportError(location, ErrorCode.MultipleRegisterLayouts);
      }
    }

    /// <summary>
    /// Returns the field's offset before growing the total, for example sizes 4 then 8 give offsets
    /// 0 and 4 and a total of 12.
    /// </summary>
    internal uint AddStaticField(uint size) {
      var offset = currentProgram.StaticFieldSize;
      currentProgram.StaticFieldSize += size;
      return offset;
    }

    /// <summary>
    /// The program needs the largest stack of any task, not their sum.
    /// </summary>
    internal void ReportMaxStackFromTask(uint maximalStackSize) =>
      currentProgram.MaximalStackSize
        = Max(currentProgram.MaximalStackSize, maximalStackSize);

    /// <summary>
    /// Emits an operation without arguments.
    /// </summary>
    internal void Emit(TamaOperation operation) {
      _methodStack.Peek().Add(operation);
      var ilSource = operation.ILSource;
      // Only the first operation at an IL location becomes the jump target, so later operations at
      // the same location never take over references.
      if (operation.ILSource != null
        && !_operations.ContainsKey(operation.ILSource)
      ) {
        _operations[ilSource] = operation;
        if (_forwardOperations.ContainsKey(ilSource)) {
          // Binds every jump that arrived before this target and then drops the pending entry, so
          // an empty pending list at output time means all jumps were resolved.
          foreach (var source in _forwardOperations[ilSource]) {
            operation.Assign(source);
          }
          _forwardOperations.Remove(ilSource);
        }
      }
    }

    /// <summary>
    /// Emits an operation with the given <paramref name="opcode"/>. Same as
    /// <see cref="Emit(TamaOperation)"/> but also allows you to specify
    /// arguments the operation takes.
    /// </summary>
    /// <param name="opcode">
    /// The operation bytecode designating the operation's name and code.
    /// </param>
    /// <param name="ilLocation">
    /// The IL location of the operation (originating from (F)CIL or TAMA).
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
    /// <remarks>
    /// Instructions with an opcode greater 7.0, the VMID 5.0 specifications
    /// did not include 64 bits instructions yet,
    /// so they have to be resolved in any way. This "resolving step" is
    /// called <i>64 Bit instruction folding</i> and has not yet been
    /// implemented.
    /// </remarks>
    internal void Emit(
      TamaOperationCode opcode,
      IILLocation ilLocation,
      string comment,
      params uint[] arguments
    ) {
      // Only the low 16 bits of the opcode are compared; codes above 0x0075 need a register
      // alignment of at least 8.
      if (((int)opcode & 0xFFFF) > 0x0075 && currentProgram.RegisterAlignment < 8) {
        ReportError(ilLocation, ErrorCode.UnsupportedWidth);
      }
      Emit(new TamaOperation(ilLocation, opcode, comment, arguments));
    }

    /// <summary>
    /// Emits a jump operation with the given <paramref name="opcode"/>. Same
    /// as <see cref="Emit(TamaOperationCode, IILLocation, string,
    /// uint[])"/> but also allows you to specify a <paramref name="target"/>
    /// to jumped to.
    /// </summary>
    /// <param name="opcode">
    /// The operation bytecode designating the operation's name and code.
    /// </param>
    /// <param name="ilLocation">
    /// The IL location of the operation (originating from (F)CIL or TAMA).
    /// </param>
    /// <param name="target">
    /// The IL location of the target to jump to.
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
    internal void EmitJump(
      TamaOperationCode opcode,
      IILLocation ilLocation,
      IILLocation target,
      string comment,
      params uint[] arguments
    ) {
      var jump = new TamaJump(ilLocation, opcode, comment, arguments);
      // The jump is emitted before its target is registered, so a jump to its own location binds
      // to itself.
      Emit(jump);
      RegisterJump(jump, target);
    }

    internal void EmitSwitch(
      IILLocation location,
      params IILLocation[] targets
    ) {
      // The switch is emitted first so the cases follow it in order; each case resolves like a
      // jump.
      var @switch = new TamaSwitch(location);
      Emit(@switch);
      foreach (var target in targets) {
        var switchCase = new TamaCase(target);
        @switch.JumpTable.Add(switchCase);
        RegisterJump(switchCase, target);
      }
    }

    public void Emit(TextWriter textWriter, BinaryWriter binaryWriter) {

      // Without a register layout nothing is written. The error points at the first operation, and
      // this assumes the first method has at least one operation.
      if (currentProgram.RegisterLayoutID == 0) {
        ReportError(
          currentProgram.Methods.Count > 0
            ? currentProgram.Methods[0].Operations[0].ILSource
            : null,
          ErrorCode.RegisterNotReferenced
        );
        return;
      }

      // Any unresolved jump stops all output; each pending reference is reported separately.
      if (_forwardOperations.Count > 0) {
        foreach (var collection in _forwardOperations.Values) {
          foreach (var jump in collection) {
            ReportError(jump.ILSource, ErrorCode.UnresolvedCall, '?');
          }
        }
      }
      else {
        if (_host.Optimize) {
          // Remove first operations. The TAMA writer cannot generate
          // references to operations with the offset 0 (for instance in
          // switches tables). This process that would optimize such
          // operations away would break.
          new Optimizer().Visit(currentProgram);
        }
        // Offsets are assigned after optimizing, because removing operations shifts every later
        // offset.
        new Linker().Visit(currentProgram);
        if (textWriter != null) {
          new TextEmitter(textWriter).Visit(currentProgram);
        }
        if (binaryWriter != null) {
          new BinaryEmitter(binaryWriter).Visit(currentProgram);
        }
      }
    }
  }
}
