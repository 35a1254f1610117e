/*
 * Exposes a method definition to the rest of the compiler, keeping one wrapper per method in the
 * compilation's shared cache. Most members read straight through to the wrapped method. Body
 * instead reads the raw IL from the module's portable executable file and builds an ILFunction
 * with debug symbols. It then hands both to an OperationReader, which produces the instruction
 * list stored in the returned MethodBodyILSpy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    internal class MethodDefinitionILSpy : MethodReferenceILSpy, IMethodDefinition {
        private MethodDefinitionILSpy(IMethod methodDefinition) : base(methodDefinition) {
        }

        /// <summary>
        /// GetOrAddShared keys the cache on the method itself, so repeated resolves of one method
        /// in one compilation return the same wrapper and only the first call constructs it.
        /// </summary>
        public static IMethodDefinition Resolve(IMethod methodDefinition) =>
            (IMethodDefinition)methodDefinition.Compilation.CacheManager.GetOrAddShared(methodDefinition, key => new MethodDefinitionILSpy((IMethod)key));

        #region IMethodDefinition members

        public bool IsStaticConstructor => Method.IsConstructor && IsStatic;

        public IILLocation Location => new ILLocationILSpy(this);

        public IEnumerable<ICustomAttribute> ReturnValueAttributes =>
            from a in Method.GetReturnTypeAttributes()
            select new CustomAttributeILSpy(a);
        public bool IsStatic => Method.IsStatic;
        public int ParameterCount => Method.Parameters.Count;
        public IEnumerable<IParameterDefinition> Parameters =>
            Method.Parameters.Select((p,index) => new ParameterDefinitionILSpy(p,index));
        public string Name => Method.Name;
        public bool IsVirtual => Method.IsVirtual;
        public bool HasBody => Method.HasBody;
        public bool IsGlobal => Method.ParentModule == null;
        public bool ReturnValueIsByRef => Method.ReturnType.Kind == TypeKind.ByReference;
        public ITypeDefinition ContainingTypeDefinition => TypeDefinitionILSpy.Create(Method.DeclaringTypeDefinition);
        public IAssembly DefiningAssembly => AssemblyILSpy.Resolve(Method.ParentModule);
        #endregion

        public IMethodBody Body {
            get {
                PEFile peFile = null;

                var ownsPeFile = false;

                try {
                    var module = (MetadataModule)Method.ParentModule;

                    // When the module's reader already holds the whole image, its file is reused
                    // and left open. Otherwise a fresh file is opened from disk by name and marked
                    // as owned, so that only this file is disposed in the finally block.
                    if (((PEFile)module.MetadataFile).Reader.IsEntireImageAvailable) {
                        peFile = (PEFile)module.MetadataFile;
                    }
                    else {
                        peFile = new PEFile(module.MetadataFile.FileName, PEStreamOptions.Default);
                        ownsPeFile = true;
                    }

                    // The metadata token is cast to a definition handle, which locates the
                    // method's relative virtual address and thus its body bytes.
                    var handle = (MethodDefinitionHandle)Method.MetadataToken;
                    var body = peFile.Reader.GetMethodBody(peFile.Metadata.GetMethodDefinition(handle).RelativeVirtualAddress);

                    var operationReader = new OperationReader(module);
                    var ilFunction = new ILReader(module) {
                        UseDebugSymbols = true,
                        DebugInfo       = module.GetDebugInfo()
                    }.ReadIL(handle, body);

                    // Both the raw body and the ILFunction read from it go to the operation
                    // reader, so the instructions and the IL tree come from the same bytes.
                    return new MethodBodyILSpy(this, ilFunction, operationReader.ReadInstructions(Method, body, ilFunction));

                }
                finally {
                    if (ownsPeFile) {
                        peFile?.Dispose();
                    }
                }


            }
        }


        
        public override void Accept(IMetadataVisitor visitor) => visitor.Visit(this);

        #region object overrides

        public override bool Equals(object obj) =>
            ReferenceEquals(this, obj) || obj is MethodDefinitionILSpy o && Equals(Method, o.Method);

        public override int GetHashCode() => Method.GetHashCode();

        #endregion
    }
}
