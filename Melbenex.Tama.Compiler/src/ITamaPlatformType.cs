/*
 * Gathers the type references the compiler needs from the frontend model into one interface: the
 * Tama attribute types, a bit helper type, the reference-assembly attribute and a set of System
 * types. Each member is a read-only ITypeReference.
 */
using System.Runtime.CompilerServices;

namespace Melbenex.Tama.Compiler {
  using FrontendModel;

  interface ITamaPlatformType {
    ITypeReference TamaAttribute { get; }
    ITypeReference TamaTaskAttribute { get; }
    ITypeReference TamaRegisterLayoutAttribute { get; }
    ITypeReference TamaRegisterAccessorAttribute { get; }
    ITypeReference TamaRegisterCompositeAttribute { get; }
    ITypeReference TamaRegisterLoadAttribute { get; }
    ITypeReference TamaRegisterStoreAttribute { get; }
    ITypeReference TamaRegisterLoadElementAttribute { get; }
    ITypeReference TamaRegisterStoreElementAttribute { get; }
    ITypeReference TamaRegisterBitFieldAttribute { get; }
    ITypeReference TamaBuiltInMethodAttribute { get; }

    /// <summary>
    /// The bit helper type sits in a Tama runtime namespace; the reference-assembly attribute is
    /// the one from System.Runtime.CompilerServices.
    /// </summary>
    ITypeReference TamaRuntimeCompilerServicesBitHelpers { get; }
    ITypeReference SystemRuntimeCompilerServicesReferenceAssemblyAttribute { get; }

    /// <summary>
    /// These System members are named by kind and bit width, such as Float32 and UInt8, rather than
    /// by C# keyword.
    /// </summary>
    ITypeReference SystemFloat32 { get; }
    ITypeReference SystemFloat64 { get; }
    ITypeReference SystemInt32 { get; }
    ITypeReference SystemInt64 { get; }
    ITypeReference SystemIntPtr { get; }
    ITypeReference SystemUInt16 { get; }
    ITypeReference SystemUInt32 { get; }
    ITypeReference SystemUInt64 { get; }
    ITypeReference SystemUInt8  { get; }
    ITypeReference SystemVoid { get; }

  }
}
