/*
 * Tests the compiler end to end: each test compiles C# source into an assembly with
 * TamaBuild.CompileProgram, runs the Tama compiler on it with TamaBuild.Run, and checks the error
 * codes, output file names, listing text and binary. Listing parses the listing text, checks it
 * word by word against the binary, and lets the tests find operations by offset, mnemonic,
 * arguments and comment. The shared Program covers static fields of three types, a static
 * constructor, calls, a loop, a struct, an array, float and double arithmetic and a switch. The
 * last test checks the operand stack result tables of ClrHelper directly, without compiling
 * anything.
 */
using System;
using System.IO;
using System.Linq;
using Melbenex.Tama.Compiler.FrontendModel;
using Xunit;
using S = Melbenex.Tama.Compiler.FrontendModel.ClrOperandStackType;

namespace Melbenex.Tama.Compiler.Tests {
  public class CompilerTests {
    /// <summary>
    /// Drive is not declared in this source; it comes from the register layout that TamaBuild
    /// compiles in, whose RLID the listing reports as 7. The double field makes this program need
    /// an alignment of 8.
    /// </summary>
    const string Program = @"
using Melbenex.Tama.Vmid5;
namespace Demo {
  public struct Point { public int X; public int Y; public Point(int x, int y) { X = x; Y = y; } }
  public static class Util { public static int Clamp(int v, int max) { return v > max ? max : v; } }
  [Tama]
  public static class Blink {
    static int counter;
    static float gain;
    static double total;
    static Blink() { counter = 3; gain = 1.5f; }
    static int Twice(int x) { return x * 2; }
    [TamaTask(Task.Instruction)]
    public static void Run() {
      int s = Drive.Speed;
      if (s > 10) s = Twice(s); else s = Twice(s - 1);
      for (int i = 0; i < 3; i++) s += i;
      int[] values = new int[4];
      values[1] = new Point(s, 2).Y;
      Drive.Speed = Util.Clamp(s + values[1], 100);
    }
    [TamaTask(Task.Cyclic)]
    public static void Cycle() {
      gain = gain * 2.0f;
      total = total + gain;
      if (total > 10.0) total = 0;
      switch (counter) { case 0: counter = 5; break; case 1: counter = 7; break; case 2: counter = 9; break; }
    }
  }
}";

    [Fact]
    public void CompilesAProgramIntoBinaryAndListing() {
      // Alignment 8 is required by the double field; with the default alignment the compiler
      // reports TAMAC0013, as DoubleNeedsARegisterAlignmentOfEight shows. The name "Robots"
      // becomes the prefix of every output file name.
      var assembly = TamaBuild.CompileProgram(Program, alignment: 8, name: "Robots");
      var result = TamaBuild.Run(assembly);

      Assert.Empty(result.Errors);
      var folder = Path.GetDirectoryName(assembly);
      // Each output is named assembly name plus the full name of the [Tama] class, and is written
      // to the assembly's folder.
      Assert.Equal(new[] { Path.Combine(folder, "Robots.Demo.Blink.tama") }, result.Assemblies);
      Assert.Equal(new[] { Path.Combine(folder, "Robots.Demo.Blink.asm") }, result.Sources);
      var text = result.Listing;
      var listing = new Listing(text, result.Binary);
      // Magic, VMID, RLID and the static fields: int, float and double.
      Assert.Equal(new uint[] { 0x616D6154, 5, 7, 4 }, listing.Header.Take(4));
      Assert.Contains("# Target register layout (RLID): 0x00000007", text);
      // The code begins at offset 0 with halt.err, ahead of the first method.
      Assert.Equal("halt.err", listing.At(0).Mnemonic);
      // The init entry and the two tasks point at their methods' first operations.
      var methods = text.Split("# Method ").Skip(1).Select(m => m.Substring(0, m.IndexOf('\n')));
      // Ordinal sorting makes the check independent of the order the methods are emitted in; the
      // six names show that the static constructor, the struct constructor and Util.Clamp, a
      // method of another class, are all converted.
      Assert.Equal(new[] { "Demo.Blink..cctor()", "Demo.Blink.Cycle()", "Demo.Blink.Run()", "Demo.Blink.Twice(System.Int32)", "Demo.Point..ctor(System.Int32, System.Int32)", "Demo.Util.Clamp(System.Int32, System.Int32)" }, methods.OrderBy(n => n, StringComparer.Ordinal));
      // Header index 5 is the init entry, 7 the Instruction task entry and 9 the Cyclic task
      // entry; indices 6, 8 and 10 hold their stack sizes, following the order of the Task enum.
      Assert.Equal(EntryOf(text, "Demo.Blink..cctor()"), listing.Header[5]);
      Assert.Equal(EntryOf(text, "Demo.Blink.Run()"), listing.Header[7]);
      Assert.Equal(EntryOf(text, "Demo.Blink.Cycle()"), listing.Header[9]);
      // The header line pads the task name and prints its entry as eight lowercase hex digits.
      Assert.Contains($"# Task entry point Cyclic          : 0x{listing.Header[9]:x8}", text);
      // Twice is converted once and called twice, at its first operation.
      var twice = EntryOf(text, "Demo.Blink.Twice(System.Int32)");
      // The last argument of a call is the target offset; Run calls Twice in both branches of its
      // if, so exactly two calls reach the single converted body.
      Assert.Equal(2, listing.Named("call").Count(c => c.Arguments.Last() == twice));
      // Every jump, call and switch case lands on an operation.
      foreach (var jump in listing.Operations.Where(o => o.Mnemonic.StartsWith("j", StringComparison.Ordinal) || o.Mnemonic == "call"))
        Assert.Contains(listing.Operations, o => o.Offset == jump.Arguments.Last());
      var @switch = listing.Named("switch").Single();
      // The first switch argument is the case count, 3 for the cases 0, 1 and 2; the case targets
      // follow.
      Assert.Equal(3U, @switch.Arguments[0]);
      // Each case starts by loading its constant: 5 and 7 use short forms, while 9 uses the
      // general ldc with an argument.
      Assert.Equal(new[] { "ldc.5", "ldc.7", "ldc" }, @switch.Arguments.Skip(1).Select(t => listing.At(t).Mnemonic));
      // int, float and double arithmetic, comparisons, the struct and the array.
      Assert.Contains(listing.Operations, o => o.Mnemonic == "mul" && o.Comment == "integer multiplication");
      Assert.Contains(listing.Operations, o => o.Mnemonic == "mul.f" && o.Comment == "float multiplication");
      Assert.Contains(listing.Operations, o => o.Mnemonic == "add.d" && o.Comment == "double addition");
      Assert.Contains(listing.Operations, o => o.Mnemonic == "cgt.d");
      Assert.Contains(listing.Operations, o => o.Mnemonic == "blk.push");
      Assert.Contains(listing.Operations, o => o.Mnemonic == "newvec");
      Assert.Contains("load local variable s : Int32", text);
    }

    /// <summary>
    /// Finds the header line of the method, takes the line after it and reads eight hex digits
    /// after its "0x"; for the line "0x0000002a ldc ..." it returns 0x2a. The header must end in
    /// '\n', and an unknown method makes Substring throw because IndexOf returns -1.
    /// </summary>
    static uint EntryOf(string listing, string method) {
      var block = listing.Substring(listing.IndexOf("# Method " + method + "\n", StringComparison.Ordinal));
      var line = block.Split('\n')[1];
      return Convert.ToUInt32(line.Substring(2, 8), 16);
    }

    [Fact]
    public void OptimizeRemovesNoOperationsAndKeepsJumpsRight() {
      // Without a name, the output files take the assembly's own name, so Prog.dll gives
      // Prog.Demo.Blink.tama.
      var assembly = TamaBuild.CompileProgram(Program, alignment: 8);
      // The plain binary must be read from disk before the optimized run, which writes a file of
      // the same name.
      var plain = new Listing(TamaBuild.Run(assembly).Listing, File.ReadAllBytes(Path.ChangeExtension(assembly, "Demo.Blink.tama")));
      var result = TamaBuild.Run(assembly, optimize: true);
      var optimized = new Listing(result.Listing, result.Binary);

      Assert.Contains(plain.Operations, o => o.Mnemonic == "nop");
      Assert.DoesNotContain(optimized.Operations, o => o.Mnemonic == "nop");
      // The optimizer only removes nop operations; every other operation is kept.
      Assert.Equal(plain.Operations.Count(o => o.Mnemonic != "nop"), optimized.Operations.Count);
      // Each jump still lands on the operation it landed on before, or on the one after a removed
      // no-operation.
      var plainJumps = plain.Operations.Where(o => o.Mnemonic.StartsWith("j", StringComparison.Ordinal)).ToList();
      var optimizedJumps = optimized.Operations.Where(o => o.Mnemonic.StartsWith("j", StringComparison.Ordinal)).ToList();
      Assert.Equal(plainJumps.Count, optimizedJumps.Count);
      // Jumps are paired in listing order; since offsets shift once nops are removed, targets are
      // compared by their comments instead.
      foreach (var (before, after) in plainJumps.Zip(optimizedJumps)) {
        // A jump to a removed nop must land on the first non-nop operation at or after its old
        // target.
        var target = plain.Operations.SkipWhile(o => o.Offset != before.Arguments.Last()).First(o => o.Mnemonic != "nop");
        Assert.Equal(target.Comment, optimized.At(after.Arguments.Last()).Comment);
      }
    }

    [Fact]
    public void BinaryFileNameIsTheOneTheCompilerWrites() {
      var assembly = TamaBuild.CompileProgram(@"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P { [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = 1; } }
}", name: "Robots");
      var result = TamaBuild.Run(assembly);
      // The compiled assembly is loaded by reflection, so the file name predicted from the type
      // can be compared with the one the compiler wrote.
      var type = System.Reflection.Assembly.LoadFile(assembly).GetType("Demo.P");

      Assert.Equal(Path.GetFileName(result.Assemblies.Single()), Melbenex.Tama.TamaProgram.GetBinaryFileName(type));
    }

    [Fact]
    public void DoubleNeedsARegisterAlignmentOfEight() {
      const string program = @"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P { [TamaTask(Task.Cyclic)] public static void C() { double d = Drive.Speed; Drive.Speed = (int)(d * 0.5); } }
}";
      Assert.Empty(TamaBuild.Run(TamaBuild.CompileProgram(program, alignment: 8)).Errors);

      // With the default alignment each double operation in this code is reported on its own,
      // giving four TAMAC0013 errors.
      Assert.Equal(new[] { "TAMAC0013", "TAMAC0013", "TAMAC0013", "TAMAC0013" }, TamaBuild.Run(TamaBuild.CompileProgram(program)).Codes);
    }

    [Fact]
    public void BitFieldMembersCallTheirHelperWhoseBodyIsConverted() {
      // Mode and Ready are bit fields of Status; each read becomes a call to a helper named by
      // width and first bit.
      var result = TamaBuild.Run(TamaBuild.CompileProgram(@"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P { [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = (int)(Drive.Status.Mode + Drive.Status.Ready); } }
}"));
      var text = result.Listing;
      var listing = new Listing(text, result.Binary);

      var mode = EntryOf(text, "Melbenex.Tama.Runtime.CompilerServices.BitHelpers.Get3Bits4(System.UInt32)");
      var ready = EntryOf(text, "Melbenex.Tama.Runtime.CompilerServices.BitHelpers.GetBit3(System.UInt32)");
      Assert.Contains(listing.Named("call"), c => c.Comment == "get field Mode" && c.Arguments.Last() == mode);
      Assert.Contains(listing.Named("call"), c => c.Comment == "get field Ready" && c.Arguments.Last() == ready);
      // Get3Bits4 shifts by 4 and masks three bits.
      Assert.Equal(new[] { "ldloc", "ldc.4", "shr.u", "ldc.7", "and", "ret.n" }, listing.Operations.SkipWhile(o => o.Offset != mode).Take(6).Select(o => o.Mnemonic));
    }

    [Fact]
    public void StackSizeIsThePeakOfTheDeepestPath() {
      var result = TamaBuild.Run(TamaBuild.CompileProgram(@"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P {
    static int F(int a) { if (a > 0) return 1; return a + a * (a - a * a); }
    [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = F(Drive.Speed); }
  }
}"));

      // F: five operands, the argument and two locals, and two words; C adds its operand.
      Assert.Equal(10U, new Listing(result.Listing, result.Binary).Header[4]);
    }

    [Fact]
    public void ReferenceReturnedByACalleeIsLoadedThrough() {
      var result = TamaBuild.Run(TamaBuild.CompileProgram(@"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P {
    static int s;
    static ref int R() { return ref s; }
    [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = R(); }
  }
}"));

      Assert.Empty(result.Errors);
      // The callee returns an address, so ldind must dereference it before streg.b stores the
      // value to the register.
      Assert.Equal(new[] { "call", "ldind", "streg.b" }, new Listing(result.Listing, result.Binary).Operations.Skip(2).Take(3).Select(o => o.Mnemonic));
    }

    /// <summary>
    /// Each case adds members to a non-static class P so that instance and virtual methods can be
    /// declared; recursion, an instance task, a task parameter, a virtual call, a throw and a
    /// generic base class each have their own code.
    /// </summary>
    [Theory]
    [InlineData("static int R(int n) { return n > 0 ? R(n - 1) : 0; } [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = R(3); }", "TAMAC0006")]
    [InlineData("[TamaTask(Task.Cyclic)] public void C() { Drive.Speed = 1; }", "TAMAC0010")]
    [InlineData("[TamaTask(Task.Cyclic)] public static void C(int a) { Drive.Speed = a; }", "TAMAC0009")]
    [InlineData("public virtual int V() { return 1; } [TamaTask(Task.Cyclic)] public static void C() { P p = null; Drive.Speed = p.V(); }", "TAMAC0004")]
    [InlineData("static System.Exception e; [TamaTask(Task.Cyclic)] public static void C() { if (Drive.Speed > 1) throw e; }", "TAMAC0015")]
    [InlineData("public class B<T> { public int x; } public class D : B<int> { } [TamaTask(Task.Cyclic)] public static void C() { var d = new D(); Drive.Speed = 1; }", "TAMAC0020")]
    public void FaultsInAProgramAreReportedAndStopTheOutput(string members, string code) {
      var result = TamaBuild.Run(TamaBuild.CompileProgram(@"
using Melbenex.Tama.Vmid5;
namespace Demo { [Tama] public class P { " + members + " } }"));

      Assert.Contains(code, result.Codes);
      // Any error stops the output: no binary is listed.
      Assert.Empty(result.Assemblies);
    }

    [Fact]
    public void StackResultTablesFollowEcma335() {
      // Binary tables are indexed [right, left].
      Assert.Equal(S.Int32, Binary(ClrHelper.AddResult, S.Int32, S.Int32));
      // Binary indexes the tables [right, left], so this row is NativeInt on the left plus Int32
      // on the right.
      Assert.Equal(S.NativeInt, Binary(ClrHelper.AddResult, S.NativeInt, S.Int32));
      // Reference on the left plus Int32 on the right gives a Reference, while two References
      // cannot be added but can be subtracted, giving NativeInt.
      Assert.Equal(S.Reference, Binary(ClrHelper.AddResult, S.Int32, S.Reference));
      Assert.Equal(S.Float, Binary(ClrHelper.AddResult, S.Float, S.Float));
      Assert.Equal(S.Invalid, Binary(ClrHelper.AddResult, S.Float, S.Int32));
      Assert.Equal(S.Invalid, Binary(ClrHelper.AddResult, S.Reference, S.Reference));
      Assert.Equal(S.NativeInt, Binary(ClrHelper.SubResult, S.Reference, S.Reference));
      Assert.Equal(S.Invalid, Binary(ClrHelper.SubResult, S.Reference, S.Int32));
      Assert.Equal(S.Invalid, Binary(ClrHelper.DivMulRemResult, S.Int32, S.Reference));
      Assert.Equal(S.Invalid, Binary(ClrHelper.IntOperationResult, S.Float, S.Float));
      // The shift amount is the right operand: Int64 shifted by Int32 keeps Int64, while an Int64
      // shift amount is Invalid.
      Assert.Equal(S.Int64, Binary(ClrHelper.ShiftOperationResult, S.Int32, S.Int64));
      Assert.Equal(S.Invalid, Binary(ClrHelper.ShiftOperationResult, S.Int64, S.Int32));
      Assert.Equal(S.Float, ClrHelper.UnaryResult[(int)S.Float]);
      Assert.Equal(S.Invalid, ClrHelper.UnaryResult[(int)S.Object]);
      Assert.Equal(S.Int32, Binary(ClrHelper.CompResult, S.Float, S.Float));
      Assert.Equal(S.Invalid, Binary(ClrHelper.CompResult, S.Object, S.Object));
      Assert.Equal(S.Int32, Binary(ClrHelper.EqCompResult, S.Object, S.Object));
      Assert.Equal(S.Invalid, Binary(ClrHelper.EqCompResult, S.Int64, S.Int32));
      // A null type has no stack type and maps to Invalid.
      Assert.Equal(S.Invalid, ClrHelper.ClrOperandStackTypeFor(null));
    }

    static S Binary(S[,] table, S right, S left) => table[(int)right, (int)left];
  }
}
