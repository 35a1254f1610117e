/*
 * Builds localized compiler messages from ErrorCode values. Create reads the ErrorAttribute on the
 * enum field of the same name and formats the resource string under that name with the given
 * arguments. The resource manager is created on first use. The remaining members expose the
 * attribute's code, reporter identifier and warning flag.
 */
namespace Melbenex.Tama.Compiler {
    using Errors;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A localized compiler message together with its error attribute.
    /// </summary>
    public sealed class ErrorMessage {
        /// <summary>
        /// The human readable error message.
        /// </summary>
        internal string Message { get; }
        static ResourceManager _resourceManager;

        static ResourceManager ResourceManager {
            get {
                if (_resourceManager == null)
                    _resourceManager = new ResourceManager("Melbenex.Tama.Compiler.Errors.Errors", typeof(ErrorMessage).Assembly);
                return _resourceManager;
            }
        }

        /// <summary>
        /// Each ErrorCode member needs an ErrorAttribute and a resource entry of the same name. The
        /// text is fetched for the invariant culture, while the arguments are formatted in the
        /// current culture.
        /// </summary>
        internal static ErrorMessage Create(ErrorCode code, params object[] args) {
            return new ErrorMessage(
                (ErrorAttribute)typeof(ErrorCode).GetField(code.ToString())
                    .GetCustomAttributes(typeof(ErrorAttribute), false)[0],
                string.Format(System.Globalization.CultureInfo.CurrentCulture, ResourceManager.GetString(code.ToString(), CultureInfo.InvariantCulture), args));
        }

        readonly ErrorAttribute _errorAttribute;

        ErrorMessage(ErrorAttribute errorAttribute, string message) {
            _errorAttribute = errorAttribute;
            Message = message;
        }

        internal string LiteralCode => FormatCode(_errorAttribute.Code);

        /// <summary>
        /// Pads to at least four digits: 7 gives "0007", and 12345 stays "12345".
        /// </summary>
        public static string FormatCode(uint code) =>
            code.ToString("D4", CultureInfo.InvariantCulture);

        internal string ErrorReporterIdentifier => _errorAttribute.ErrorReporterIdentifier;

        internal uint Code => _errorAttribute.Code;

        internal bool IsWarning => _errorAttribute.IsWarning;
    }
}
