/*
 * Presents an ILSpy ILVariable as a front-end local definition tied to the method that owns it. It
 * also supplies the rule that decides which variable kinds count as locals. The method-body
 * wrapper filters a function's variables with IsLocal and wraps each match here.
 */
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel
{
    class LocalDefinitionILSpy : ILocalDefinition
    {
        readonly ILVariable _ilVariable;
        public LocalDefinitionILSpy(IMethodDefinition methodDefinition, ILVariable ilVariable)
        {
            _ilVariable = ilVariable;
            MethodDefinition = methodDefinition;
        }
        public string Name => _ilVariable.Name;
        public bool HasGeneratedName => _ilVariable.HasGeneratedName;
        /// <summary>
        /// Taken from the IsByRefLike flag of the variable's type.
        /// </summary>
        public bool IsReference => _ilVariable.Type.IsByRefLike;
        public ITypeReference Type => TypeReferenceILSpy.Create(_ilVariable.Type);
        /// <summary>
        /// No IL location is recorded for these locals, so consumers must handle null.
        /// </summary>
        public IILLocation Location => null;
        public IMethodDefinition MethodDefinition { get; }
        public void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
        /// <summary>
        /// Equality and hashing follow only the wrapped ILVariable; MethodDefinition plays no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is LocalDefinitionILSpy other))
                return false;
            return object.Equals(_ilVariable, other._ilVariable);
        }
        public override int GetHashCode() => _ilVariable.GetHashCode();
    }

    static class VariableKindExtensions
    {
        /// <summary>
        /// Kinds not listed here, such as parameters and stack slots, return false and are left out
        /// of a method body's LocalVariables.
        /// </summary>
        public static bool IsLocal(this VariableKind kind)
        {
            switch (kind)
            {
                case VariableKind.Local:
                case VariableKind.PinnedLocal:
                case VariableKind.PinnedRegionLocal:
                case VariableKind.UsingLocal:
                case VariableKind.ForeachLocal:
                case VariableKind.ExceptionLocal:
                case VariableKind.DisplayClassLocal:
                case VariableKind.PatternLocal:
                    return true;
                default:
                    return false;
            }
        }
    }
}
