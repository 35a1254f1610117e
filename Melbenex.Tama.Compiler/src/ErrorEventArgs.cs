namespace Melbenex.Tama.Compiler {
    using System;
    using FrontendModel;

    /// <summary>
    /// Contains information about a Tama-compiler error or warning.
    /// </summary>
    public sealed class ErrorEventArgs : EventArgs {
        /// <summary>
        /// Callers receive the message through the Error property.
        /// </summary>
        internal ErrorEventArgs(IErrorMessage error) {
            Error = error;
        }

        /// <summary>
        /// The error message or warning.
        /// </summary>
        public IErrorMessage Error { get; }
    }
}
