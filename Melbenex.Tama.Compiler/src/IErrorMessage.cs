using Melbenex.Tama.Compiler.FrontendModel;

namespace Melbenex.Tama.Compiler {
  /// <summary>
  /// A compiler error or warning.
  /// </summary>
  public interface IErrorMessage {
    string Message { get; }

    long Code { get; }

    bool IsWarning { get; }

    string ErrorReporterIdentifier { get; }

    SourceInformation SourceInformation { get; }
  }

  /// <summary>
  /// A compiler error or warning at a location in the compiled code.
  /// </summary>
  internal interface ISourceErrorMessage : IErrorMessage {
    ISourceLocation SourceLocation { get; }

    ILocation Location { get; }
  }
}
