using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;

namespace Melbenex.Tama.Compiler.FrontendModel {
  /// <summary>
  /// Kinds of value the CLR evaluation stack can hold; smaller integer types widen to Int32 on the
  /// stack, so there are no narrower members.
  /// </summary>
  enum ClrOperandStackType {
    Int32,
    Int64,
    NativeInt,
    Float,
    Reference,
    Object,
    Pointer,
    /// <summary>
    /// Result for a type that maps to no stack kind.
    /// </summary>
    Invalid,
  }

  /// <summary>
  /// Both Int8 and UInt8 appear, so signedness must be read from the code and not assumed from the
  /// width.
  /// </summary>
  enum PrimitiveTypeCode {
    Boolean,
    Char,
    Int8,
    Float32,
    Float64,
    Int16,
    Int32,
    Int64,
    IntPtr,
    Pointer,
    Reference,
    String,
    UInt8,
    UInt16,
    UInt32,
    UInt64,
    UIntPtr,
    Void,
    /// <summary>
    /// Invalid marks a code that could not be determined, while NotPrimitive marks a valid type
    /// that is simply no primitive; keep the two apart.
    /// </summary>
    Invalid,
    NotPrimitive
  }


  /// <summary>
  /// IsVector tells a single-dimension zero-based array apart from a general array of the same
  /// element type.
  /// </summary>
  interface IArrayTypeReference : ITypeReference {
    ITypeReference ElementType { get; }

    bool IsVector { get; }
  }

  interface IAssembly : IAssemblyReference, IDefinition {
    /// <summary>The name of this Assembly.</summary>
    /// <remarks>This name may be qualified as given in the assembly's source, i.e.
    /// it may differ from the actual local name of this assembly</remarks>
    string Name { get; }

    /// <summary>The path where the Assembly got resolved.</summary>
    string Location { get; }

    /// <summary>All Resources exposed by this assembly (embedded and maybe linked).</summary>
    IEnumerable<IResourceReference> Resources { get; }

    /// <summary>Location of the assembly.</summary>
    ILocation AssemblyLocation { get; }

    /// <summary>Attributes associated with the Assembly itself.</summary>
    IEnumerable<ICustomAttribute> AssemblyAttributes { get; }

    /// <summary>Assembly's global (root) namespace.</summary>
    INamespaceDefinition AssemblyNamespaceRoot { get; }
  }

  /// <summary>
  /// Represents an attribute instantiation.
  /// </summary>
  interface ICustomAttribute : IMetadataAcceptor {
    /// <summary>
    /// The type of the custom attribute.
    /// </summary>
    ITypeReference Type { get; }

    /// <summary>
    /// The constructor argument values provided by this instance when instantiated.
    /// </summary>
    IEnumerable<object> Arguments { get; }

    /// <summary>
    /// The named argument values provided by this instance when instantiated.
    /// </summary>
    IEnumerable<NamedArgument> NamedArguments { get; }
  }

  /// <summary>
  /// A field definition is also a reference to itself, so code taking a reference accepts either.
  /// </summary>
  interface IFieldDefinition : IFieldReference, IDefinition {
    /// <summary>
    /// The type definition that declares this field, if known.
    /// </summary>
    ITypeDefinition ContainingTypeDefinition { get; }

    /// <summary>
    /// Indicates whether the field is immutable and only assigned in its initializer.
    /// </summary>
    bool IsCompileTimeConstant { get; }
  }

  /// <summary>
  /// IsStatic and IsGlobal are separate flags; a global field belongs to the global namespace
  /// rather than to a type.
  /// </summary>
  interface IFieldReference : IReference {
    /// <summary>
    /// True if the field is a reference to static field member of an object or global.
    /// </summary>
    bool IsStatic { get; }

    /// <summary>
    /// True if the field is a member of the global namespace.
    /// </summary>
    bool IsGlobal { get; }

    /// <summary>
    /// Type of the field.
    /// </summary>
    ITypeReference Type { get; }

    /// <summary>
    /// The containing class, global namespace or struct of the field.
    /// </summary>
    ITypeReference ContainingType { get; }

    /// <summary>
    /// The name, often compiler-generated, of the field.
    /// </summary>
    string Name { get; }
  }

  /// <summary>
  /// Position of an instruction by byte offset within the body of the given method.
  /// </summary>
  interface IILLocation : ILocation {
    IMethodDefinition MethodDefinition { get; }

    int Offset { get; }
  }

  /// <summary>
  /// IsReference is also true for a value-type local whose address is taken, so it is not just the
  /// reference-type check.
  /// </summary>
  interface ILocalDefinition : IMetadataAcceptor {
    /// <summary>
    /// The name of the local used in the original source (if any).
    /// </summary>
    string Name { get; }

    /// <summary>
    /// True if the compiler generated the name of the local.
    /// Name might be null in this case.
    /// </summary>
    bool HasGeneratedName { get; }

    /// <summary>
    /// type reference is a reference type or this local has been turned into
    /// a variable reference to be used with ldloca.
    /// </summary>
    bool IsReference { get; }

    /// <summary>
    /// Declared type.
    /// </summary>
    ITypeReference Type { get; }

    /// <summary>
    /// Location inside the method's IL, not a source line.
    /// </summary>
    IILLocation Location { get; }

    IMethodDefinition MethodDefinition { get; }
  }

  /// <summary>
  /// The root interface for a hierarchy of visitor interfaces with which to traverse
  /// and optionally transform an object model representation of a set of metadata.
  /// </summary>
  interface IMetadataAcceptor {
    /// <summary>
    /// Calls <paramref name="visitor"/> with the most derived type of this model element.
    /// This can be used by visitors to avoid their own deep knowledge of the class hierarchy.
    /// </summary>
    /// <param name="visitor">The visitor that shall inspect this node.</param>
    void Accept(IMetadataVisitor visitor);
  }

  /// <summary>
  /// One overload per model element kind; elements call the most specific overload through Accept,
  /// so adding a kind needs a new overload here.
  /// </summary>
  interface IMetadataVisitor {
    void Visit(ITypeReference typeReference);
    void Visit(IArrayTypeReference arrayTypeReference);
    void Visit(INestedTypeReference nestedTypeReference);
    void Visit(IGenericTypeInstanceReference genericTypeInstance);
    void Visit(IAssembly assembly);
    void Visit(ICustomAttribute customAttribute);
    void Visit(IFieldDefinition fieldDefinition);
    void Visit(IFieldReference fieldReference);
    void Visit(ILocalDefinition localDefinition);
    void Visit(IMethodBody methodBody);
    void Visit(IMethodDefinition method);
    void Visit(IMethodImplementation methodImplementation);
    void Visit(IMethodReference methodReference);
    void Visit(INamespaceDefinition namespaceDefinition);
    void Visit(IOperation operation);
    void Visit(IParameterDefinition parameterDefinition);
    void Visit(IPointerTypeReference pointerTypeReference);
    void Visit(IPropertyDefinition propertyDefinition);
    void Visit(IResourceReference resourceReference);
    void Visit(ITypeDefinition typeDefinition);
  }

  /// <summary>
  /// Locals and operations come from the body of MethodDefinition.
  /// </summary>
  interface IMethodBody : IMetadataAcceptor {
    IMethodDefinition MethodDefinition { get; }

    IEnumerable<ILocalDefinition> LocalVariables { get; }

    /// <summary>
    /// Operations in IL order, each with its own byte offset.
    /// </summary>
    IEnumerable<IOperation> Operations { get; }
  }

  /// <summary>
  /// Read Body only when HasBody is true.
  /// </summary>
  interface IMethodDefinition : IMethodReference, IDefinition {
    bool IsStaticConstructor { get; }

    IILLocation Location { get; }

    /// <summary>
    /// Return value attributes.
    /// </summary>
    IEnumerable<ICustomAttribute> ReturnValueAttributes { get; }

    bool IsStatic { get; }

    int ParameterCount { get; }

    IEnumerable<IParameterDefinition> Parameters { get; }

    string Name { get; }

    bool IsVirtual { get; }

    bool IsGlobal { get; }

    bool ReturnValueIsByRef { get; }

    /// <summary>
    /// The containing class (struct?) or interface.
    /// </summary>
    ITypeDefinition ContainingTypeDefinition { get; }

    /// <summary>
    /// Containing assembly.
    /// </summary>
    IAssembly DefiningAssembly { get; }

    /// <summary>
    /// Method Body.
    /// </summary>
    IMethodBody Body { get; }

    /// <summary>
    /// False for methods that have no IL of their own.
    /// </summary>
    bool HasBody { get; }
  }

  /// <summary>
  /// Pairs a declared method with the method that implements it.
  /// </summary>
  interface IMethodImplementation : IMetadataAcceptor {
    /// <summary>Method declaration.</summary>
    IMethodReference ImplementedMethod { get; }

    /// <summary>Method implementation.</summary>
    IMethodReference ImplementingMethod { get; }
  }

  /// <summary>
  /// A reference may need resolution before definition data can be read; ResolvedMethod supplies
  /// that.
  /// </summary>
  interface IMethodReference : IReference {
    /// <summary>Signature of the method, including return type.</summary>
    string Signature { get; }

    /// <summary>
    /// The containing class (struct?), interface or null if not known.
    /// </summary>
    ITypeReference ContainingType { get; }

    /// <summary>Resolved (actual) method.</summary>
    IMethodDefinition ResolvedMethod { get; }

    /// <summary>Return type.</summary>
    ITypeReference Type { get; }
  }

  /// <summary>
  /// Members holds mixed element kinds, so callers dispatch through Accept.
  /// </summary>
  interface INamespaceDefinition : INamespaceReference, IDefinition {
    IEnumerable<IMetadataAcceptor> Members { get; }
  }

  /// <summary>
  /// Location may be null, so error reporting must fall back to Offset.
  /// </summary>
  interface IOperation : IMetadataAcceptor {
    /// <summary>An object representing the source code location
    /// from which this operation instance originated.</summary>
    /// <remarks>A compiler might not be able to generate this object. 
    /// In this case, it will be null</remarks>
    IILLocation Location { get; }

    /// <summary>
    /// Operand of the instruction; its runtime type depends on OperationCode.
    /// </summary>
    object Value { get; }

    ILOpCode OperationCode { get; }

    /// <summary>
    /// Byte offset of the instruction in the method body, used as a jump target.
    /// </summary>
    int Offset { get; }
  }

  /// <summary>
  /// Index gives the parameter's position in the signature.
  /// </summary>
  interface IParameterDefinition : IReference, IDefinition {
    ITypeReference Type { get; }

    int Index { get; }

    string Name { get; }

    IILLocation Location { get; }

    bool IsByReference { get; }
  }

  /// <summary>
  /// TargetType is the type pointed to, not the pointer itself.
  /// </summary>
  interface IPointerTypeReference : ITypeReference {
    ITypeReference TargetType { get; }
  }

  /// <summary>
  /// Lines and columns of a span in a source document.
  /// </summary>
  interface IPrimarySourceLocation : ISourceLocation, ILocation {
    int StartLine { get; }

    int StartColumn { get; }

    int EndLine { get; }

    int EndColumn { get; }
  }

  interface IPropertyDefinition : IPropertyReference, IDefinition {
    ITypeReference Type { get; }

    string Name { get; }

    IEnumerable<IParameterDefinition> Parameters { get; }
  }

  /// <summary>
  /// Interface that is implemented by all metadata model types (and their associated parts)
  /// that provide a context for their members, i.e. types, fields, methods, etc.
  /// </summary>
  interface IReference : IMetadataAcceptor{
    /// <summary>
    /// The localized attributes associated with this definition.
    /// </summary>
    IEnumerable<ICustomAttribute> Attributes { get; }
  }

  /// <summary>
  /// Each call opens a stream of the resource contents, which the caller must dispose.
  /// </summary>
  interface IResourceReference : IMetadataAcceptor {
    Stream OpenStream();
  }

  /// <summary>
  /// Span given as character indices into SourceDocument.
  /// </summary>
  interface ISourceLocation : ILocation {
    string SourceDocument { get; }

    int StartIndex { get; }

    int EndIndex { get; }
  }

  /// <summary>
  /// Maps IL positions and locals back to source; a compiler-generated local name is flagged
  /// through the out parameter.
  /// </summary>
  interface ISourceLocationProvider {
    /// <summary>
    /// Gets the primary source location of the given location.
    /// </summary>
    /// <param name="location">The location.</param>
    IPrimarySourceLocation GetPrimarySourceLocationFor(ILocation location);

    /// <summary> 
    /// Gets the primary location from where the given local has been declared in the original IL code.
    /// </summary>
    /// <param name="localDefinition">The local.</param>
    IPrimarySourceLocation GetPrimarySourceLocationForDefinitionOf(ILocalDefinition localDefinition);

    /// <summary>
    /// Gets the name of the given local as it has been used inside the original IL code.
    /// </summary>
    /// <param name="localDefinition">The local.</param>
    /// <param name="isCompilerGenerated">Determines if the name has been generated by the compiler.</param>
    string GetSourceNameFor(ILocalDefinition localDefinition, out bool isCompilerGenerated);
  }

  /// <summary>
  /// UnderlyingType holds the storage type of an enum.
  /// </summary>
  interface ITypeDefinition : ITypeReference, IDefinition {
    ITypeReference UnderlyingType { get; }

    IILLocation Location { get; }

    IAssembly DefiningAssembly { get; }

    IEnumerable<IFieldDefinition> Fields { get; }

    IEnumerable<IMethodDefinition> Methods { get; }

    IEnumerable<IPropertyDefinition> Properties { get; }

    IEnumerable<ITypeDefinition> NestedTypes { get; }

    /// <summary>
    /// BaseTypes lists base class and interfaces, while GetBaseClass gives the class only.
    /// </summary>
    IEnumerable<ITypeReference> BaseTypes { get; }

    /// <summary>
    /// True when the type equals typeReference or inherits from it.
    /// </summary>
    bool DerivesFromOrIsSameAs(ITypeReference typeReference);

    ITypeDefinition GetBaseClass();
  }

  /// <summary>
  /// QualifiedName may collide between generic or overloaded types, so prefer comparing resolved
  /// types where it matters.
  /// </summary>
  interface ITypeReference : IReference {
    /// <summary>
    /// The (unqualified) name of this type.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The (qualified) name of this type.
    /// Might not be unique if this type is generic, overloaded or abstract.
    /// </summary>
    string QualifiedName { get; }

    /// <summary>
    /// True if this instance represents a value type.
    /// </summary>
    bool IsValueType { get; }

    /// <summary>
    /// True if this instance represents a reference type.
    /// </summary>
    bool IsReferenceType { get; }

    /// <summary>
    /// True if this instance is an enum constant, ie. isLiteral is true and type is an enum.
    /// </summary>
    bool IsEnum { get; }

    /// <summary>
    /// A reference to the type.
    /// </summary>
    /// <returns>A type reference.</returns>
    ITypeDefinition ResolvedType { get; }

    /// <summary>
    /// Returns the type as a type code.
    /// </summary>
    PrimitiveTypeCode TypeCode { get; }

    /// <summary>
    /// The name of the assembly this type was loaded or defined by.
    /// </summary>
    string AssemblyName { get; }

    /// <summary>
    /// Returns the size of the type.
    /// </summary>
    int GetSizeOfType();

    /// <summary>
    /// Visits this type as a reference instead of through its most derived definition.
    /// </summary>
    void AcceptAsReference(IMetadataVisitor visitor);
  }
}
