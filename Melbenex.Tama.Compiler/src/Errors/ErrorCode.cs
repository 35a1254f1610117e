namespace Melbenex.Tama.Compiler.Errors {
  /// <summary>
  /// Each member carries its category, the TAMAC prefix and a number, so a reported code reads like
  /// TAMAC0003 for OverflowChecked. Numbers must stay unique and stable, since they form the
  /// reported code; add new members with the next free number.
  /// </summary>
  enum ErrorCode {
    [Error("Tama Compiler", "TAMAC", 1, isWarning: true)]
    NoTamaTasks,

    [Error("Tama Compiler", "TAMAC", 2)]
    RegisterIsHomed,

    [Error("Tama Compiler", "TAMAC", 3)]
    OverflowChecked,

    [Error("Tama Compiler", "TAMAC", 4)]
    VirtualCall,

    [Error("Tama Compiler", "TAMAC", 5)]
    UnresolvedCall,

    [Error("Tama Compiler", "TAMAC", 6)]
    ReEntrantCodeNotSupported,

    [Error("Tama Compiler", "TAMAC", 7)]
    MultipleRegisterLayouts,

    [Error("Tama Compiler", "TAMAC", 8)]
    InternalError,

    [Error("Tama Compiler", "TAMAC", 9)]
    TaskWithParameters,

    [Error("Tama Compiler", "TAMAC", 10)]
    TaskNotStatic,

    [Error("Tama Compiler", "TAMAC", 11)]
    IllegalMsil,

    [Error("Tama Compiler", "TAMAC", 12)]
    UnsupportedOperationCode,

    [Error("Tama Compiler", "TAMAC", 13)]
    UnsupportedWidth,

    [Error("Tama Compiler", "TAMAC", 14)]
    WritingFailed,

    [Error("Tama Compiler", "TAMAC", 15)]
    NoExceptions,

    [Error("Tama Compiler", "TAMAC", 16)]
    NoAbstractMethods,

    [Error("Tama Compiler", "TAMAC", 17)]
    SatelliteTypeHasStaticConstructor,

    [Error("Tama Compiler", "TAMAC", 18)]
    TaskDefinedMultipleTimes,

    /// <summary>
    /// Reported as a warning, so it does not fail the build.
    /// </summary>
    [Error("Tama Compiler", "TAMAC", 19, isWarning: true)]
    RegisterNotReferenced,

    [Error("Tama Compiler", "TAMAC", 20)]
    BaseInstanceField,

    [Error("Tama Compiler", "TAMAC", 21, isWarning: true)]
    UnsafeConversion,

    [Error("Tama Compiler", "TAMAC", 22)]
    ReferenceAssembly,

    [Error("Tama Compiler", "TAMAC", 23)]
    AssemblyResolutionFailed,

    [Error("Tama Compiler", "TAMAC", 24, isWarning: true)]
    TamaNotReferenced,

    [Error("Tama Compiler", "TAMAC", 25)]
    IllegalAssembly,

    [Error("Tama Compiler", "TAMAC", 26)]
    FileNotFound,
  }

}
