/*
 * Visitor over the Tama program model, with one Visit overload for each of seven node types.
 */
namespace Melbenex.Tama.Compiler {
  interface ITamaVisitor {
    void Visit(TamaProgram program);
    void Visit(TamaMethod method);
    void Visit(TamaOperation operation);
    void Visit(TamaJump jump);
    void Visit(TamaSwitch @switch);
    void Visit(TamaCase @case);
    void Visit(ITamaArgument argument);
  }
}
