/*
 * Defers a call by storing the call site, callee and comment, then replaying them as a ProcessCall
 * on whichever method converter later processes it.
 */
using Melbenex.Tama.Compiler.FrontendModel;

namespace Melbenex.Tama.Compiler {
  internal sealed class TamaCallSubstitute : ITamaOperationSubstitute {

    private readonly IILLocation _location;
    private readonly IMethodReference _callee;
    private readonly string _comment;

    public TamaCallSubstitute(
      IILLocation location,
      IMethodReference callee,
      string comment
    ) {
      _location = location;
      _callee = callee;
      _comment = comment;
    }

    public void Process(MethodConverter methodConverter) {
      methodConverter.ProcessCall(_location, _callee, _comment);
    }
  }
}
