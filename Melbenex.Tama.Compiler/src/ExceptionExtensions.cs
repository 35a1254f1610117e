using System;
using System.Text;

namespace Melbenex.Tama.Compiler {
  static class ExceptionExtensions {
    /// <summary>
    /// The message of <paramref name="exception"/> followed by those of its inner exceptions.
    /// </summary>
    internal static string FullMessage(this Exception exception) {
      var message = new StringBuilder(exception.Message);
      for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
        message.Append(' ').Append(inner.Message);
      return message.ToString();
    }
  }
}
