using System.Collections.Generic;

namespace Melbenex.Tama.Compiler.FrontendModel {
  /// <summary>
  /// The default walk over the model: assembly, root namespace, namespaces, types, then each type's
  /// fields, methods and nested types; a method's parameters and, when <see
  /// cref="TraverseIntoMethodBodies"/> is set, its body's locals and operations. Visitors override
  /// what they handle and call the base to walk on.
  /// </summary>
  abstract class BaseMetadataVisitor : IMetadataVisitor {
    private readonly HashSet<object> _visited = new HashSet<object>();

    /// <summary>
    /// Whether a method's body is walked after its parameters.
    /// </summary>
    protected bool TraverseIntoMethodBodies { get; set; }

    /// <summary>
    /// Marks <paramref name="element"/> as visited.
    /// </summary>
    /// <returns><c>true</c> if it had been visited before.</returns>
    protected bool MarkAsVisited(object element) => !_visited.Add(element);

    protected bool HasBeenVisited(object element) => _visited.Contains(element);

    public virtual void Visit(IAssembly assembly) => assembly.AssemblyNamespaceRoot?.Accept(this);

    public virtual void Visit(INamespaceDefinition namespaceDefinition) => namespaceDefinition.Members.Accept(this);

    public virtual void Visit(ITypeDefinition typeDefinition) => VisitChildren(typeDefinition);

    protected virtual void VisitChildren(ITypeDefinition typeDefinition) {
      typeDefinition.Fields.Accept(this);
      typeDefinition.Methods.Accept(this);
      typeDefinition.NestedTypes.Accept(this);
    }

    public virtual void Visit(IMethodDefinition method) {
      method.Parameters.Accept(this);
      if (TraverseIntoMethodBodies && method.HasBody)
        method.Body.Accept(this);
    }

    public virtual void Visit(IMethodBody methodBody) {
      methodBody.LocalVariables.Accept(this);
      methodBody.Operations.Accept(this);
    }

    public virtual void Visit(ILocalDefinition localDefinition) => MarkAsVisited(localDefinition);

    public virtual void Visit(IParameterDefinition parameterDefinition) => MarkAsVisited(parameterDefinition);

    public virtual void Visit(ITypeReference typeReference) { }

    public virtual void Visit(IArrayTypeReference arrayTypeReference) { }

    public virtual void Visit(INestedTypeReference nestedTypeReference) { }

    public virtual void Visit(IGenericTypeInstanceReference genericTypeInstance) { }

    public virtual void Visit(ICustomAttribute customAttribute) { }

    public virtual void Visit(IFieldDefinition fieldDefinition) { }

    public virtual void Visit(IFieldReference fieldReference) { }

    public virtual void Visit(IMethodImplementation methodImplementation) { }

    public virtual void Visit(IMethodReference methodReference) { }

    public virtual void Visit(IOperation operation) { }

    public virtual void Visit(IPointerTypeReference pointerTypeReference) { }

    public virtual void Visit(IPropertyDefinition propertyDefinition) { }

    public virtual void Visit(IResourceReference resourceReference) { }
  }
}
