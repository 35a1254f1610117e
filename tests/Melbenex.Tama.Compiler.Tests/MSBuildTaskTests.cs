/*
 * Tests the MSBuild tasks: Tamac writes the binary and listing and returns them as item lists,
 * TamaCompilerOutput names the same outputs without compiling, and RetrieveWorkspace finds the
 * folder holding a .TAMws file. Each task runs with a RecordingBuildEngine so its messages and
 * errors can be checked.
 */
using System.IO;
using System.Linq;
using Melbenex.Tama.Compiler.MSBuild;
using Microsoft.Build.Framework;
using Xunit;

namespace Melbenex.Tama.Compiler.Tests {
  public class MSBuildTaskTests {
    const string Program = @"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama] public static class P { [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = 1; } }
}";

    [Fact]
    public void TamacWritesAndListsTheOutputs() {
      var assembly = TamaBuild.CompileProgram(Program);
      var engine = new RecordingBuildEngine();
      // Optimize makes the listing free of nop operations, checked at the end.
      var task = new Tamac { BuildEngine = engine, Assembly = assembly, Optimize = true };

      Assert.True(task.Execute());
      var binary = Path.ChangeExtension(assembly, "Demo.P.tama");
      var listing = Path.ChangeExtension(assembly, "Demo.P.asm");
      Assert.Equal(new[] { binary }, task.Assemblies.Select(i => i.ItemSpec));
      Assert.Equal(new[] { listing }, task.AssemblerSources.Select(i => i.ItemSpec));
      // The listing is reported before the binary.
      Assert.Equal(new[] { "produced " + listing, "produced " + binary }, engine.Messages.Select(m => m.Message));
      Assert.DoesNotContain(" nop ", File.ReadAllText(listing));
    }

    [Fact]
    public void PreviewListsTheOutputsWithoutCompiling() {
      var assembly = TamaBuild.CompileProgram(Program);
      var task = new TamaCompilerOutput { BuildEngine = new RecordingBuildEngine(), Assembly = assembly };

      Assert.True(task.Execute());
      Assert.Equal(new[] { Path.ChangeExtension(assembly, "Demo.P.tama") }, task.Assemblies.Select(i => i.ItemSpec));
      Assert.Equal(new[] { Path.ChangeExtension(assembly, "Demo.P.asm") }, task.AssemblerSources.Select(i => i.ItemSpec));
      // The preview only names the outputs; nothing is written.
      Assert.False(File.Exists(task.Assemblies[0].ItemSpec));
    }

    [Fact]
    public void PreviewOfAnAssemblyWithoutProgramNamesAPlaceholder() {
      var assembly = TamaBuild.Compile("Plain", new[] { "public static class Q { }" });
      var task = new TamaCompilerOutput { BuildEngine = new RecordingBuildEngine(), Assembly = assembly };

      Assert.True(task.Execute());
      // An assembly without a Tama program still yields a binary name, the placeholder, but no
      // listing.
      Assert.Equal("NoTamaAssembly.tama", task.Assemblies.Single().ItemSpec);
      Assert.Empty(task.AssemblerSources);
    }

    [Fact]
    public void WorkspaceIsTheNearestFolderWithATamwsFile() {
      var root = Directory.CreateTempSubdirectory("tama").FullName;
      var workspace = Directory.CreateDirectory(Path.Combine(root, "ws")).FullName;
      // The extension is written in mixed case, TAMws.
      File.WriteAllText(Path.Combine(workspace, "Demo.TAMws"), string.Empty);
      var project = Directory.CreateDirectory(Path.Combine(workspace, "src", "robot")).FullName;
      var file = Path.Combine(project, "Robot.csproj");
      File.WriteAllText(file, string.Empty);

      // A file, its project folder and the workspace folder itself all resolve to the nearest
      // folder above or at the path that holds the .TAMws file.
      foreach (var path in new[] { file, project, workspace }) {
        var task = new RetrieveWorkspace { BuildEngine = new RecordingBuildEngine(), Path = path };
        Assert.True(task.Execute());
        Assert.Equal(workspace, task.WorkspaceDirectory);
      }
    }

    [Fact]
    public void NoWorkspaceSucceedsWithNothing() {
      var engine = new RecordingBuildEngine();
      var task = new RetrieveWorkspace { BuildEngine = engine, Path = Directory.CreateTempSubdirectory("tama").FullName };

      // Finding no workspace is not a failure: the task succeeds, leaves WorkspaceDirectory null
      // and logs no error.
      Assert.True(task.Execute());
      Assert.Null(task.WorkspaceDirectory);
      Assert.Empty(engine.Errors);
    }
  }
}
