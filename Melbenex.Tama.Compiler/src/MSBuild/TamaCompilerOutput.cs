using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Melbenex.Tama.Compiler.Errors;

namespace Melbenex.Tama.Compiler.MSBuild {
  /// <summary>
  /// An MSBuild <see cref="Task"/> that returns information about the
  /// files created by a <see cref="Tamac" /> task.
  /// </summary>
  public class TamaCompilerOutput : Task {

    /// <summary>
    /// Gets or sets the file path to the assembly to compile
    /// (<c>ni.exe</c>).
    /// </summary>
    /// <value>A referenced file.</value>
    [Required]
    public string Assembly { get; set; }

    /// <summary>
    /// Gets the paths to the compiled Tama executables (usually
    /// <c>.tama</c>).
    /// </summary>
    /// <value>The list of produced files.</value>
    [Output]
    public ITaskItem[] Assemblies { get; protected set; }

    /// <summary>
    /// Gets the path of the Tama source files generated (usually
    /// <c>.asm</c>).
    /// </summary>
    /// <value>The list of produced files.</value>
    [Output]
    public ITaskItem[] AssemblerSources { get; protected set; }

    /// <summary>
    /// Reports without a source location, so the file and positions are empty or 0.
    /// </summary>
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Checked approximately one down.")]
    internal void LogError(ErrorCode code, params object[] arguments) {
      var error = ErrorMessage.Create(code, arguments);

      if (error.IsWarning) {
        Log.LogWarning(
          subcategory: null,
          warningCode: error.ErrorReporterIdentifier + error.LiteralCode,
          helpKeyword: null,
          file: null,
          lineNumber: 0,
          columnNumber: 0,
          endLineNumber: 0,
          endColumnNumber: 0,
          message: error.Message
        );
      }
      else {
        Log.LogError(
          subcategory: null,
          errorCode: error.ErrorReporterIdentifier + error.LiteralCode,
          helpKeyword: null,
          file: null,
          lineNumber: 0,
          columnNumber: 0,
          endLineNumber: 0,
          endColumnNumber: 0,
          message: error.Message
        );
      }
    }

    /// <summary>
    /// Only previews the output names without compiling, so MSBuild can know the outputs in
    /// advance.
    /// </summary>
    public override bool Execute() {

      using (var compiler = new TamaCompiler(Assembly)) {
        compiler.PreviewOutputs();

        var assemblies = compiler.GetProducedAssemblies();
        // A placeholder name keeps the item list from being empty.
        if (assemblies.Length == 0) {
          assemblies = new[] { "NoTamaAssembly.tama" };
        }
        Assemblies = assemblies.Select(assembly => new TaskItem(assembly)).ToArray();
        AssemblerSources = compiler
          .GetProducedAssemblerSources()
          .Select(assembly => new TaskItem(assembly))
          .ToArray();
      }
      // Always succeeds; errors in the preview are not turned into a failed task.
      return true;
    }
  }
}
