namespace Melbenex.Tama.Compiler {
    using FrontendModel;
    using System.Diagnostics.Contracts;
    using Melbenex.Tama.Compiler.Errors;

    /// <summary>
    /// A Tama compiler message with the precise location of the source code that caused it.
    /// </summary>
    internal class TamaCompilerErrorMessage : ISourceErrorMessage, IErrorMessage {
        /// <summary>
        /// Creates a Tama compiler message with the precise location of the source code that caused it.
        /// </summary>
        /// <param name="sourceLocationProvider">Provides the filename and line numbers.</param>
        /// <param name="location">Points to a location inside a method body.</param>
        public TamaCompilerErrorMessage(ISourceLocationProvider sourceLocationProvider, ILocation location, ErrorCode errorCode, params object[] args) {
            // The message is built before the location is resolved, so a missing resource or
            // attribute fails construction first.
            _message = ErrorMessage.Create(errorCode, args);

            // Prefers the resolved source position; when the provider gives null, the original
            // location is kept.
            Location = sourceLocationProvider.GetPrimarySourceLocationFor(location) ?? location;
        }

        readonly ErrorMessage _message;

        /// <summary>
        /// The <see cref="ILocation"/> as <see cref="ISourceLocation"/>.
        /// </summary>
        public ISourceLocation SourceLocation => Location as ISourceLocation;

        /// <summary>
        /// The identifier of the error reporter.
        /// </summary>
        public string ErrorReporterIdentifier => _message.ErrorReporterIdentifier;

        /// <summary>
        /// The unique compiler message code.
        /// </summary>
        /// <remarks>
        /// The code is a stable (it doesn't change when the compiler version
        /// changes) identifier of this error. The code is, for example,
        /// displayed in the error list and coupled into the documentation
        /// of error messages.
        /// </remarks>
        public long Code => _message.Code;

        /// <summary>
        /// <see langword="true"/> if this is a compiler warning.
        /// </summary>
        public bool IsWarning => _message.IsWarning;

        /// <summary>
        /// Creates the source information of this message.
        /// </summary>
        /// <returns>
        /// A <see cref="SourceInformation"/> describing the <see cref="Location"/>.
        /// </returns>
        public SourceInformation SourceInformation {
            get {
                string fileName;
                int startLine, startColumn, endLine, endColumn;
                // Three shapes are handled: a primary location gives lines and columns, another
                // source location gives only character indexes with zero columns, and anything
                // else gives just a file name with all positions zero.
                if (SourceLocation != null) {
                    fileName = SourceLocation.SourceDocument;
                    if (SourceLocation is IPrimarySourceLocation psLocation) {
                        startLine = psLocation.StartLine;
                        startColumn = psLocation.StartColumn;
                        endLine = psLocation.EndLine;
                        endColumn = psLocation.EndColumn;
                    } else {
                        // Without lines, the character index takes the start line's slot.
                        startLine = SourceLocation.StartIndex;
                        startColumn = 0;
                        endLine = SourceLocation.EndIndex;
                        endColumn = 0;
                    }
                } else {
                    // Location may be null, leaving the file name null as well.
                    fileName = Location?.FileName;
                    startLine = startColumn = endLine = endColumn = 0;
                }
                return new SourceInformation(fileName, startLine, startColumn, endLine, endColumn);
            }
        }

        /// <summary>
        /// The human readable error message.
        /// </summary>
        public string Message => _message.Message;

        /// <summary>
        /// Either the resolved source location or the location passed to the constructor; it is
        /// null only if null was passed in.
        /// </summary>
        public ILocation Location { get; }
    }

    /// <summary>
    /// Information about the source location of an error.
    /// </summary>
    public class SourceInformation {
        /// <summary>
        /// The source code where the error was encountered.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// The first line of the erroneous source code.
        /// </summary>
        public int StartLine { get; }

        /// <summary>
        /// The first column in <see cref="StartLine"/> of
        /// the erroneous source code.
        /// </summary>
        public int StartColumn { get; }

        /// <summary>
        /// The line after the last erroneous source code.
        /// </summary>
        public int EndLine { get; }

        /// <summary>
        /// The column after the last erroneous source code.
        /// </summary>
        public int EndColumn { get; }

        internal SourceInformation(string fileName, int startLine, int startColumn, int endLine, int endColumn) {
            FileName = fileName;
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
        }

        /// <inheritdoc />
        public override string ToString() {
            // An empty range prints one position, and a position of (0,0) prints only the file
            // name. For example "a.tam(3,5)" versus "a.tam(3,5)-(4,1)".
            if (EndLine == StartLine && EndColumn == StartColumn) {
                if (StartLine == 0 && StartColumn == 0) {
                    return FileName;
                }
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}({1},{2})", FileName, StartLine, StartColumn);
            }
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}({1},{2})-({3},{4})", FileName, StartLine, StartColumn, EndLine, EndColumn);
        }
    }
}
