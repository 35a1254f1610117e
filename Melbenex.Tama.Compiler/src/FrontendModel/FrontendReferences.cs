namespace Melbenex.Tama.Compiler.FrontendModel {
  /// <summary>
  /// A model element that is defined, not only referenced, by the assembly read.
  /// </summary>
  interface IDefinition {
  }

  interface IAssemblyReference : IReference {
  }

  interface INamespaceReference : IReference {
  }

  interface IPropertyReference : IReference {
  }

  /// <summary>
  /// A type given with type arguments.
  /// </summary>
  interface IParameterizedTypeReference : ITypeReference {
  }

  interface INestedTypeReference : ITypeReference {
  }

  interface IGenericTypeInstanceReference : ITypeReference {
  }
}
