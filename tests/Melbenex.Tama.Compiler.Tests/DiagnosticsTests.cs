/*
 * Checks how faults reach the user, both through the Tamac MSBuild task logging into a
 * RecordingBuildEngine and through the codes TamaBuild.Run collects. The cases cover a fault in
 * program code, a warning, an assembly built without debug info, outputs that cannot be written,
 * and input files that are missing, are not assemblies, or lack references, the framework or a
 * Tama program. Faulty throws a static exception field, which is reported as TAMAC0015; several
 * tests replace that statement to get a warning or a clean build.
 */
using System.IO;
using System.Linq;
using Melbenex.Tama.Compiler.MSBuild;
using Xunit;

namespace Melbenex.Tama.Compiler.Tests {
  public class DiagnosticsTests {
    const string Faulty = @"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P {
    [TamaTask(Task.Cyclic)]
    public static void C() {
      Drive.Speed = 1;
      if (Drive.Speed > 2) throw error;
    }
    static System.Exception error;
  }
}";

    [Fact]
    public void FaultIsLoggedByTamacAtItsSourceLineAndNothingIsWritten() {
      var assembly = TamaBuild.CompileProgram(Faulty);
      var engine = new RecordingBuildEngine();
      var task = new Tamac { BuildEngine = engine, Assembly = assembly };

      Assert.False(task.Execute());
      var error = Assert.Single(engine.Errors);
      Assert.Equal("TAMAC0015", error.Code);
      // The location comes from the debug information: the source file Prog1.cs beside the
      // assembly.
      Assert.Equal(Path.Combine(Path.GetDirectoryName(assembly), "Prog1.cs"), error.File);
      Assert.Equal(8, error.LineNumber);
      // Six spaces and "if (Drive.Speed > 2) ", 27 characters in all, precede "throw", which
      // therefore starts at column 28, counted from 1.
      Assert.Equal(28, error.ColumnNumber);
      Assert.False(string.IsNullOrEmpty(error.Message));
      Assert.Empty(task.Assemblies);
      Assert.False(File.Exists(Path.ChangeExtension(assembly, "Demo.P.tama")));
    }

    [Fact]
    public void WarningDoesNotStopTheOutput() {
      var assembly = TamaBuild.CompileProgram(@"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P { [TamaTask(Task.Cyclic)] public static void C() { byte b = (byte)Drive.Speed; Drive.Speed = b; } }
}");
      var engine = new RecordingBuildEngine();
      var task = new Tamac { BuildEngine = engine, Assembly = assembly };

      Assert.True(task.Execute());
      // The byte cast draws TAMAC0021, a warning that still lets Execute succeed and the binary be
      // written.
      Assert.Equal("TAMAC0021", Assert.Single(engine.Warnings).Code);
      Assert.True(new FileInfo(task.Assemblies.Single().ItemSpec).Length > 0);
    }

    [Fact]
    public void WithoutPdbTheProgramCompilesAndMessagesNameTheAssembly() {
      var assembly = TamaBuild.CompileProgram(Faulty.Replace("throw error;", "Drive.Speed = (byte)Drive.Speed;"), pdb: false);
      var result = TamaBuild.Run(assembly);

      Assert.Equal("TAMAC0021", result.Codes.Single());
      // Without a PDB there is no source location, so the message names the assembly file instead.
      Assert.Equal(assembly, result.Errors.Single().SourceInformation.FileName);
      Assert.Single(result.Assemblies);
    }

    [Fact]
    public void OutputThatCannotBeWrittenIsReported() {
      var folder = Directory.CreateTempSubdirectory("tama").FullName;
      // A folder with the listing's name blocks writing the .asm file, which must be reported as
      // TAMAC0014 with no output listed.
      Directory.CreateDirectory(Path.Combine(folder, "Prog.Demo.P.asm"));
      var result = TamaBuild.Run(TamaBuild.CompileProgram(Faulty.Replace("throw error;", "Drive.Speed = 3;"), folder: folder));

      Assert.Equal("TAMAC0014", result.Codes.Single());
      Assert.Contains("Prog.Demo.P.asm", result.Errors.Single().Message);
      Assert.Empty(result.Assemblies);
    }

    [Fact]
    public void MissingFile() {
      var result = TamaBuild.Run(Path.Combine(Path.GetTempPath(), "missing.dll"));

      Assert.Equal("TAMAC0026", result.Codes.Single());
      Assert.Contains("missing.dll", result.Errors.Single().Message);
    }

    [Fact]
    public void FileThatIsNoAssembly() {
      var path = Path.Combine(Directory.CreateTempSubdirectory("tama").FullName, "text.dll");
      File.WriteAllText(path, "no assembly");

      Assert.Equal("TAMAC0025", TamaBuild.Run(path).Codes.Single());
    }

    [Fact]
    public void UnresolvableReference() {
      // The library is built in a folder of its own, where the compiler does not look.
      var library = TamaBuild.Compile("Library", new[] { "public static class Helper { public static int One() { return 1; } }" });
      var program = TamaBuild.Compile("Prog", new[] { "public static class Q { public static int Two() { return Helper.One() + 1; } }" }, references: new[] { library });

      var result = TamaBuild.Run(program);

      Assert.Equal("TAMAC0023", result.Codes.Single());
      Assert.Contains("Library", result.Errors.Single().Message);
    }

    [Fact]
    public void AssemblyWithoutFramework() {
      var assembly = TamaBuild.Compile("Plain", new[] { "public static class Q { }" }, referenceFramework: false);

      Assert.Equal(new[] { "TAMAC0024" }, TamaBuild.Run(assembly).Codes);
    }

    [Fact]
    public void AssemblyWithoutTamaProgram() {
      var assembly = TamaBuild.Compile("NoProgram", new[] { "public static class Q { public static Melbenex.Tama.Vmid5.Task T; }" });
      var result = TamaBuild.Run(assembly);

      Assert.Equal(new[] { "TAMAC0001" }, result.Codes);
      // An assembly without a Tama program yields only a warning, not an error.
      Assert.True(result.Errors.Single().IsWarning);
    }

    [Fact]
    public void CallIntoReferenceAssembly() {
      var library = TamaBuild.Compile("Contracts", new[] { "[assembly: System.Runtime.CompilerServices.ReferenceAssembly] public static class Helper { public static int One() { return 1; } }" });
      // The program is built in the library's folder so the reference resolves and the call into
      // the reference assembly itself is what gets reported.
      var program = TamaBuild.Compile("Prog", new[] { TamaBuild.Layout.Replace("ALIGNMENT", "4"), @"
using Melbenex.Tama.Vmid5;
namespace Demo { [Tama] public static class P { [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = Helper.One(); } } }" }, folder: Path.GetDirectoryName(library), references: new[] { library });
      var result = TamaBuild.Run(program);

      Assert.Contains("TAMAC0022", result.Codes);
      // Errors carry the number 22 for the code TAMAC0022.
      Assert.Contains("Contracts", result.Errors.First(e => e.Code == 22).Message);
    }
  }
}
