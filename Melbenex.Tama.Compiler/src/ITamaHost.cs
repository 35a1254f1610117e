using Melbenex.Tama.Compiler.FrontendModel;

namespace Melbenex.Tama.Compiler {
  /// <summary>
  /// The entity hosting a compilation: it maps locations to sources, knows the platform's types
  /// and settings, and receives outputs and errors.
  /// </summary>
  internal interface ITamaHost {
    ISourceLocationProvider SourceLocationProvider { get; }

    ITamaPlatformType PlatformType { get; }

    uint Vmid { get; }

    bool Optimize { get; }

    /// <summary>
    /// Records a pair of output files without reporting it.
    /// </summary>
    void RegisterOutput(string assembly, string source);

    /// <summary>
    /// Records and reports a pair of output files that were written.
    /// </summary>
    void ReportCompilation(string assembly, string source);

    void ReportTamaError(ISourceErrorMessage message);
  }
}
