/*
 * Writes the linked program in binary form: a header of little-endian 32-bit values, then one
 * opcode word per operation followed by its argument words and switch case targets, then an MD5
 * digest of everything written before it. Offsets must already be set by the linker, because entry
 * points and jump targets are read from them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Melbenex.Tama.Vmid5;
using Melbenex.Tama.Vmid5.Compiler;

namespace Melbenex.Tama.Compiler {

  /// <summary>
  /// A visitor of Tama assemblies that emits the whole assembly in binary form,
  /// i.e. the Tama executable (<c>.tama</c>) understood by the VM
  /// on the NT card.
  /// </summary>
  internal sealed class BinaryEmitter : BaseTamaVisitor {

    internal const int MagicPrefix = 0x616D6154;

    private readonly BinaryWriter _writer;

    public BinaryEmitter(BinaryWriter writer) : base(true) {
      _writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    public override void Visit(TamaProgram program) {
      _writer.Write(MagicPrefix);
      _writer.Write(program.VirtualMachineID);
      _writer.Write(program.RegisterLayoutID);
      _writer.Write(program.StaticFieldSize);
      _writer.Write(program.MaximalStackSize);

      // An entry point with no method points at the halt placed at CodeStartOffset, with a zero
      // local stack size.
      if (program.InitMethod != null) {
        _writer.Write(program.InitMethod.Operations[0].Offset);
        _writer.Write(program.InitMethod.LocalStackSize);
      }
      else {
        _writer.Write(Linker.CodeStartOffset);
        _writer.Write(0U);
      }

      // Writes one entry per value of the task enumeration, in its order, whether or not the
      // program defines that task.
      foreach (Task task in Linker.Tasks) {
        if (program.Tasks.ContainsKey(task)) {
          _writer.Write(program.Tasks[task].Operations[0].Offset);
          _writer.Write(program.Tasks[task].LocalStackSize);
        }
        else {
          _writer.Write(Linker.CodeStartOffset);
          _writer.Write(0U);
        }
      }
      // The halt written first occupies CodeStartOffset, which the linker leaves free by starting
      // methods one word later.
      var halt = new TamaOperation(
        null,
        TamaOperationCode.HaltWithError,
        "precautious halt"
      ) {
        Offset = Linker.CodeStartOffset
      };

      Visit(halt);
      base.Visit(program);

      // Flushing and rewinding let MD5 read all header and code bytes, so the stream must be
      // readable and seekable; hashing leaves the position at the end, where the digest is
      // appended.
      using (var messageDigest = MD5.Create()) {
        messageDigest.Initialize();
        _writer.Flush();
        _writer.BaseStream.Seek(0, SeekOrigin.Begin);
        _writer.Write(messageDigest.ComputeHash(_writer.BaseStream));
      }
    }

    public override void Visit(TamaOperation operation) {
      _writer.Write((uint)operation.OperationCode);
      base.Visit(operation);
    }

    public override void Visit(TamaCase @case) {
      _writer.Write(@case.Target.Offset);
      base.Visit(@case);
    }

    public override void Visit(ITamaArgument argument) {
      _writer.Write(argument.Value);
      base.Visit(argument);
    }
  }
}
