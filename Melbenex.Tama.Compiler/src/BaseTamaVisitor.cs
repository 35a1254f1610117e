/*
 * Default traversal for program visitors: a program visit walks its methods, a method visit
 * dispatches each operation through Accept, and an operation visit walks its arguments. The
 * constructor flag decides whether jump and switch visits also run the plain operation visit;
 * switch cases are visited either way.
 */
using Melbenex.Tama.Compiler;

namespace Melbenex.Tama.Compiler {

  internal abstract class BaseTamaVisitor : ITamaVisitor {
    private readonly bool _visitBaseClasses;

    internal BaseTamaVisitor(bool visitBaseClasses) {
      _visitBaseClasses = visitBaseClasses;
    }

    public virtual void Visit(TamaProgram program) {
      foreach (var method in program.Methods) {
        Visit(method);
      }
    }

    public virtual void Visit(TamaMethod method) {
      foreach (var operation in method.Operations) {
        // Accept picks the overload for the operation's runtime type, so jumps and switches reach
        // their own Visit.
        operation.Accept(this);
      }
    }

    public virtual void Visit(TamaOperation operation) {
      foreach (var argument in operation.Arguments)
        Visit(argument);
    }

    public virtual void Visit(TamaJump jump) {
      if (_visitBaseClasses)
        Visit((TamaOperation)jump);
    }

    public virtual void Visit(TamaSwitch @switch) {
      if (_visitBaseClasses) {
        Visit((TamaOperation)@switch);
      }
      foreach (var switchCase in @switch.JumpTable) {
        Visit(switchCase);
      }
    }

    public virtual void Visit(TamaCase @case) {
    }

    public virtual void Visit(ITamaArgument argument) {
    }
  }
}
