using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.TypeSystem;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Melbenex.Tama.Compiler.FrontendModel
{
    class MethodBodyILSpy : IMethodBody
    {
        readonly ILFunction _ilFunction;
        public MethodBodyILSpy(IMethodDefinition methodDefinition, ILFunction ilFunction, IEnumerable<IOperation> operations)
        {
            _ilFunction = ilFunction;
            Operations = operations;
            MethodDefinition = methodDefinition;
        }
        public IMethodDefinition MethodDefinition { get; }
        public IEnumerable<IOperation> Operations { get; }
        /// <summary>
        /// Each enumeration creates new wrappers, and these still equal earlier ones because
        /// equality follows the ILVariable.
        /// </summary>
        public IEnumerable<ILocalDefinition> LocalVariables => _ilFunction.Variables.Where(v => v.Kind.IsLocal()).Select(v => new LocalDefinitionILSpy(MethodDefinition, v));
        public void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
    }
}
