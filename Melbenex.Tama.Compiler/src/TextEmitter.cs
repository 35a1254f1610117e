/*
 * Writes the linked program as a readable assembler listing: a header of '#' comment lines with
 * program data, entry points and local stack sizes, then the halt at CodeStartOffset, then each
 * method under its signature. Each operation line holds its offset, its mnemonic, its argument
 * words padded to a fixed number of columns, and its comment. A switch then lists its case targets
 * in parentheses on the following line.
 */
using System;
using System.IO;
using Melbenex.Tama.Vmid5;
using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// A visitor of Tama assemblies that writes the whole assembly into the
  /// <see cref="TextWriter"/> given to its constructor as specified by the
  /// format of Tama assembler files (<c>.asm</c>).
  /// </summary>
  internal sealed class TextEmitter : BaseTamaVisitor {

    private const char CommentChar = '#';
    private readonly TextWriter _writer;

    /// <summary>
    /// Passing false keeps the base jump and switch visits from writing the operation line a second
    /// time, because the overrides here write it themselves.
    /// </summary>
    public TextEmitter(TextWriter writer) : base(false) {
      _writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    /// <summary>
    /// Counts the argument columns written for the current operation so that the row can be padded.
    /// </summary>
    private int _argumentCount;

    /// <summary>
    /// Each word fills a 13-character column: 0x, eight hex digits, then padding.
    /// </summary>
    private void EmitWord(uint word) =>
      _writer.Write("0x{0,-11:x8}", word);

    public override void Visit(TamaProgram program) {
      _writer.WriteLine(
        "{0} Tama assembly file",
        CommentChar
      );
      _writer.WriteLine(
        "{0} Target virtual machine (VMID): 0x{1:x8}",
        CommentChar,
        program.VirtualMachineID
      );
      _writer.WriteLine(
        "{0} Source: {1}",
        CommentChar,
        program.Source
      );
      // The listing includes the local compile time, so the text output differs from run to run.
      _writer.WriteLine(
        "{0} Compile time: {1}",
        CommentChar,
        DateTime.Now
      );
      _writer.WriteLine(
        "{0} Target register layout (RLID): 0x{1:x8}",
        CommentChar,
        program.RegisterLayoutID
      );
      _writer.WriteLine(
        "{0} Space for static fields: 0x{1:x8}",
        CommentChar,
        program.StaticFieldSize
      );
      _writer.WriteLine(
        "{0} Maximal stack size: 0x{1:x8}",
        CommentChar,
        program.MaximalStackSize
      );
      _writer.WriteLine(
        "{0} Init entry point                 : 0x{1:x8} (local stack size = 0x{2:x8})",
        CommentChar,
        program.InitMethod != null ? program.InitMethod.Operations[0].Offset : Linker.CodeStartOffset,
        program.InitMethod != null ? program.InitMethod.LocalStackSize : 0
      );

      foreach (Vmid5.Task task in Linker.Tasks) {
        _writer.WriteLine(
          "{0} Task entry point {1,-16}: 0x{2:x8} (local stack size = 0x{3:x8})",
          CommentChar, task,
          program.Tasks.ContainsKey(task)
            ? program.Tasks[task].Operations[0].Offset
            : Linker.CodeStartOffset,
          program.Tasks.ContainsKey(task)
            ? program.Tasks[task].LocalStackSize
            : 0U
        );
      }
      // Mirrors the halt that the binary emitter writes at CodeStartOffset, so offsets in the
      // listing match the binary.
      var halt = new TamaOperation(
        null,
        TamaOperationCode.HaltWithError,
        "precautious halt"
      ) {
        Offset = Linker.CodeStartOffset
      };
      Visit(halt);
      base.Visit(program);
    }

    public override void Visit(TamaMethod method) {
      _writer.WriteLine();
      _writer.WriteLine("{0} Method {1}", CommentChar, method.Signature);
      base.Visit(method);
    }

    public override void Visit(TamaOperation operation) {
      _writer.Write("0x{0,-11:x8}", operation.Offset);
      _writer.Write(
        "{0,-10}",
        operation.Mnemonic.Replace('_', '.')
      );
      _argumentCount = 0;
      base.Visit(operation);
      // Pads up to MaxArgumentCount columns so that comments line up; for example, two arguments
      // get one blank 13-character column. An operation with more arguments gets no padding.
      while (_argumentCount < TamaOperation.MaxArgumentCount) {
        _writer.Write("{0,-13}", ' ');
        ++_argumentCount;
      }
      _writer.WriteLine("{0} {1}", CommentChar, operation.Comment);
    }

    public override void Visit(TamaJump jump) {
      Visit((TamaOperation)jump);
      base.Visit(jump);
    }

    public override void Visit(TamaSwitch @switch) {
      Visit((TamaOperation)@switch);
      _writer.Write("      (   ");
      base.Visit(@switch);
      _writer.WriteLine(')');
    }

    /// <summary>
    /// Case targets are written as words but not counted, because they go on the switch's own
    /// parenthesised line.
    /// </summary>
    public override void Visit(TamaCase @case) =>
      EmitWord(@case.Target.Offset);

    public override void Visit(ITamaArgument argument) {
      EmitWord(argument.Value);
      ++_argumentCount;
      base.Visit(argument);
    }
  }
}
