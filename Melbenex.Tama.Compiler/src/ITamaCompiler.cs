using System;

namespace Melbenex.Tama.Compiler {
  /// <summary>
  /// Compiles the Tama programs of an assembly, or previews the files that a compile writes.
  /// </summary>
  public interface ITamaCompiler {
    Action<string> VerboseMessageReporter { get; set; }

    bool Optimize { get; set; }

    uint Vmid { get; }

    event EventHandler<ErrorEventArgs> TamaError;

    void PreviewOutputs();

    void Compile();

    string[] GetProducedAssemblies();

    string[] GetProducedAssemblerSources();
  }
}
