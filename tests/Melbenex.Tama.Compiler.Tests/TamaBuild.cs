/*
 * Test helpers that turn C# source into assemblies with Roslyn and then run the Tama compiler on
 * them, recording what it reports. A test typically calls CompileProgram, which substitutes the
 * alignment into the register layout and passes it to Compile alongside the program text, then
 * hands the resulting path to Run. Compile writes into a fresh temporary folder unless one is
 * given, so several assemblies can share a folder by passing the same path. RecordingBuildEngine
 * separately captures what an MSBuild task logs, sorted into errors, warnings and messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace Melbenex.Tama.Compiler.Tests {
  /// <summary>
  /// Builds small Tama programs with Roslyn into a folder of their own, beside a copy of the
  /// framework, and runs the compiler on them.
  /// </summary>
  static class TamaBuild {
    /// <summary>
    /// Points at the assembly that defines TamaAttribute; Compile both references it and copies it
    /// into each output folder.
    /// </summary>
    internal static readonly string FrameworkPath = typeof(Melbenex.Tama.Vmid5.TamaAttribute).Assembly.Location;

    /// <summary>
    /// A register layout: a static register, two axes with an axis-specific composite that nests
    /// two more, a register array and a bit-field register.
    /// </summary>
    internal const string Layout = @"
using Melbenex.Tama.Registers;
namespace Demo {
  [TamaRegisterLayout(7, Alignment = ALIGNMENT)]
  public class Drive {
    public static extern int Speed { [TamaRegisterLoad(Offset = 0x10)] get; [TamaRegisterStore(Offset = 0x10)] set; }
    public static extern Axis Axis1 { [TamaRegisterComposite(Offset = 0x100, ShadowOffset = 0x200)] get; }
    public static extern Axis Axis2 { [TamaRegisterComposite(Offset = 0x140, ShadowOffset = 0x240)] get; }
    public static extern Table Table { [TamaRegisterComposite(Offset = 0x400, ShadowOffset = 0x500, Length = 4)] get; }
    public static extern Status Status { [TamaRegisterLoad(Offset = 0x20)] get; }
  }
  public class Axis {
    public extern Motion Motion { [TamaRegisterComposite(Offset = 0x10, ShadowOffset = 0x10, IsAxisSpecific = true)] get; }
  }
  public class Motion {
    public extern int Position { [TamaRegisterLoad(Offset = 4)] get; [TamaRegisterStore(Offset = 4)] set; }
    public extern Limits Limits { [TamaRegisterComposite(Offset = 0x20, ShadowOffset = 0x20)] get; }
  }
  public class Limits {
    public extern Range Upper { [TamaRegisterComposite(Offset = 0x10, ShadowOffset = 0x10)] get; }
  }
  public class Range {
    public extern int Max { [TamaRegisterLoad(Offset = 8)] get; }
  }
  public class Table {
    public extern int this[int index] { [TamaRegisterLoadElement] get; [TamaRegisterStoreElement] set; }
    public extern int Length { [TamaRegisterAccessor(Length = 4)] get; }
  }
  [TamaRegisterBitField]
  public class Status {
    public extern uint Ready { [TamaRegisterLoad(Offset = 3, Width = 1)] get; }
    public extern uint Mode { [TamaRegisterLoad(Offset = 4, Width = 3)] get; }
  }
}";

    /// <summary>
    /// Built once, when the type is initialized, from the runtime's list of platform assembly
    /// paths. Only files named "System.*" (ordinal match) or netstandard.dll are kept, so every
    /// test compilation sees the same reference set.
    /// </summary>
    static readonly MetadataReference[] Platform = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
      .Split(Path.PathSeparator)
      .Where(path => Path.GetFileName(path) is var name && (name.StartsWith("System.", StringComparison.Ordinal) || name == "netstandard.dll"))
      .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
      .ToArray();

    /// <summary>
    /// Compiles <paramref name="sources"/> into <c>name.dll</c> in a new folder, or in
    /// <paramref name="folder"/>, and gives its path.
    /// </summary>
    internal static string Compile(string name, IEnumerable<string> sources, bool pdb = true, string folder = null, IEnumerable<string> references = null, bool referenceFramework = true, IEnumerable<ResourceDescription> resources = null) {
      // Without a folder, each call gets its own new temporary subfolder prefixed "tama".
      folder ??= Directory.CreateTempSubdirectory("tama").FullName;
      var path = Path.Combine(folder, name + ".dll");
      // Each source gets its own file path in the folder, e.g. Prog0.cs for the layout and
      // Prog1.cs for the program from CompileProgram. Roslyn needs the encoding to write these
      // texts into debug information.
      var trees = sources.Select((source, i) => CSharpSyntaxTree.ParseText(source, path: Path.Combine(folder, $"{name}{i}.cs"), encoding: System.Text.Encoding.UTF8)).ToList();
      // An extra tree that stamps the assembly with a target-framework attribute.
      trees.Add(CSharpSyntaxTree.ParseText("[assembly: System.Runtime.Versioning.TargetFramework(\".NETCoreApp,Version=v10.0\")]"));
      // Extra references are given as file paths and come after the platform set.
      var refs = Platform.Concat((references ?? Enumerable.Empty<string>()).Select(r => MetadataReference.CreateFromFile(r)));
      if (referenceFramework) {
        // Overwrites any earlier copy, so repeated calls into a shared folder do not throw.
        File.Copy(FrameworkPath, Path.Combine(folder, Path.GetFileName(FrameworkPath)), true);
        refs = refs.Append(MetadataReference.CreateFromFile(FrameworkPath));
      }
      var compilation = CSharpCompilation.Create(name, trees, refs, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
      using (var dll = File.Create(path))
      using (var pdbStream = pdb ? File.Create(Path.ChangeExtension(path, ".pdb")) : null) {
        // Resources, if any, are embedded as manifest resources.
        var result = compilation.Emit(dll, pdbStream, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb), manifestResources: resources);
        // The dll file already exists at this point, so a failed build can leave a partial file
        // behind. Only error-severity diagnostics go into the message, one per line.
        if (!result.Success)
          throw new InvalidOperationException(string.Join(Environment.NewLine, result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
      }
      return path;
    }

    /// <summary>
    /// Compiles a Tama program together with the register layout.
    /// </summary>
    internal static string CompileProgram(string program, int alignment = 4, string name = "Prog", bool pdb = true, string folder = null) =>
      Compile(name, new[] { Layout.Replace("ALIGNMENT", alignment.ToString()), program }, pdb, folder);

    /// <summary>
    /// Runs <see cref="TamaCompiler"/> on <paramref name="assembly"/>, as the Tamac task does.
    /// </summary>
    internal static Result Run(string assembly, bool optimize = false, bool preview = false) {
      var result = new Result();
      // The produced paths are read inside the using block, while the compiler is still alive.
      using (var compiler = new TamaCompiler(assembly)) {
        // Subscribed before compiling so every reported error is collected. Errors do not make Run
        // throw; callers inspect Result.Errors.
        compiler.TamaError += (sender, args) => result.Errors.Add(args.Error);
        compiler.Optimize = optimize;
        if (preview)
          compiler.PreviewOutputs();
        else
          compiler.Compile();
        // Read after either mode, so a preview also reports the outputs it would produce.
        result.Assemblies = compiler.GetProducedAssemblies();
        result.Sources = compiler.GetProducedAssemblerSources();
      }
      return result;
    }

    /// <summary>
    /// Holds the collected errors and output paths of one compiler run.
    /// </summary>
    internal sealed class Result {
      internal List<IErrorMessage> Errors { get; } = new List<IErrorMessage>();
      internal string[] Assemblies { get; set; }
      internal string[] Sources { get; set; }
      /// <summary>
      /// Each code is the reporter identifier followed by the formatted numeric code.
      /// </summary>
      internal IEnumerable<string> Codes => Errors.Select(e => e.ErrorReporterIdentifier + ErrorMessage.FormatCode((uint)e.Code));
      /// <summary>
      /// Single throws unless exactly one assembler source was produced.
      /// </summary>
      internal string Listing => File.ReadAllText(Sources.Single());
      /// <summary>
      /// Likewise requires exactly one produced assembly.
      /// </summary>
      internal byte[] Binary => File.ReadAllBytes(Assemblies.Single());
    }
  }

  /// <summary>
  /// A build engine that keeps what a task logs.
  /// </summary>
  sealed class RecordingBuildEngine : IBuildEngine {
    /// <summary>
    /// Every logged event is appended here in arrival order and never cleared.
    /// </summary>
    internal List<BuildErrorEventArgs> Errors { get; } = new List<BuildErrorEventArgs>();
    internal List<BuildWarningEventArgs> Warnings { get; } = new List<BuildWarningEventArgs>();
    internal List<BuildMessageEventArgs> Messages { get; } = new List<BuildMessageEventArgs>();

    /// <summary>
    /// With false here, a task that logs an error should report failure instead of continuing.
    /// </summary>
    public bool ContinueOnError => false;
    public int LineNumberOfTaskNode => 0;
    public int ColumnNumberOfTaskNode => 0;
    public string ProjectFileOfTaskNode => "test.proj";
    /// <summary>
    /// Nested project builds are not supported and always report failure.
    /// </summary>
    public bool BuildProjectFile(string projectFileName, string[] targetNames, System.Collections.IDictionary globalProperties, System.Collections.IDictionary targetOutputs) => false;
    /// <summary>
    /// Custom events are dropped.
    /// </summary>
    public void LogCustomEvent(CustomBuildEventArgs e) { }
    public void LogErrorEvent(BuildErrorEventArgs e) => Errors.Add(e);
    public void LogMessageEvent(BuildMessageEventArgs e) => Messages.Add(e);
    public void LogWarningEvent(BuildWarningEventArgs e) => Warnings.Add(e);
  }
}
