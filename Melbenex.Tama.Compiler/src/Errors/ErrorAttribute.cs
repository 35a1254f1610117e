using System;

namespace Melbenex.Tama.Compiler.Errors {
  /// <summary>
  /// Describes an <see cref="ErrorCode"/> member: the reported code is the reporter identifier
  /// followed by the number, so "TAMAC" and 3 give TAMAC0003.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
  sealed class ErrorAttribute : Attribute {
    /// <summary>
    /// Creates the description of an error code.
    /// </summary>
    /// <param name="category">The category the message belongs to, such as "Tama Compiler"; not reported.</param>
    /// <param name="errorReporterIdentifier">The prefix of the reported code, such as "TAMAC".</param>
    /// <param name="code">The number of the reported code; unique and stable per member.</param>
    /// <param name="isWarning"><see langword="true"/> if the message is reported as a warning.</param>
    public ErrorAttribute(string category, string errorReporterIdentifier, uint code, bool isWarning = false) {
      ErrorReporterIdentifier = errorReporterIdentifier;
      Code = code;
      IsWarning = isWarning;
    }

    /// <summary>
    /// The prefix of the reported code.
    /// </summary>
    public string ErrorReporterIdentifier { get; }

    /// <summary>
    /// The number of the reported code.
    /// </summary>
    public uint Code { get; }

    /// <summary>
    /// <see langword="true"/> if the message is a warning rather than an error.
    /// </summary>
    public bool IsWarning { get; }
  }
}
