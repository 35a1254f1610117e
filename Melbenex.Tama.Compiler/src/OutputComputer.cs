/*
 * Computes the binary and listing file names for each type carrying the Tama attribute and
 * registers them with the host. MsilToTamaConverter calls the same GetOutput when writing, so both
 * agree on names.
 */
using System;
using System.IO;
using System.Linq;
using Melbenex.Tama.Compiler.FrontendModel;

namespace Melbenex.Tama.Compiler {
    internal sealed class OutputComputer : BaseMetadataVisitor {

        public OutputComputer(ITamaHost host) {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            _types = host.PlatformType;
        }

        public ITamaHost Host { get; }

        private readonly ITamaPlatformType _types;

        internal static void GetOutput(string assemblyName, string typeName, out string binFileName, out string asmFileName) {
            // Path.ChangeExtension replaces the assembly name's extension, so assembly "App.dll"
            // and type "Ns.Prog" give "App.Ns.Prog." followed by the binary extension.
            binFileName = Path.ChangeExtension(assemblyName, typeName + "." + Melbenex.Tama.TamaProgram.BinaryFileExtension);
            asmFileName = Path.ChangeExtension(assemblyName, typeName + "." + Melbenex.Tama.TamaProgram.IntermediateFileExtension);
        }

        protected override void VisitChildren(ITypeDefinition typeDefinition) {
            if (typeDefinition.Attributes.Any(attr => attr.Type.ResolvedType != null && Equals(attr.Type, _types.TamaAttribute))) {
                GetOutput(typeDefinition.AssemblyName, typeDefinition.QualifiedName, out var binFileName, out var asmFileName);

                Host.RegisterOutput(binFileName, asmFileName);
            }
        }
    }
}
