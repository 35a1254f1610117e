/*
 * Wraps a decoded attribute. It exposes the attribute's type through the shared type-reference
 * factory, its positional argument values and its named arguments, and each read projects the
 * underlying collections again.
 */
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.TypeSystem;

namespace Melbenex.Tama.Compiler.FrontendModel {
    internal class CustomAttributeILSpy : ICustomAttribute {
        private readonly IAttribute _customAttribute;
        public CustomAttributeILSpy(IAttribute customAttribute) => _customAttribute = customAttribute;
        /// <summary>
        /// The factory returns null for an unknown type, so Type can be null.
        /// </summary>
        public ITypeReference Type => TypeReferenceILSpy.Create(_customAttribute.AttributeType);
        /// <summary>
        /// Only each fixed argument's value is kept; its declared type is dropped.
        /// </summary>
        public IEnumerable<object> Arguments => _customAttribute.FixedArguments.Select(a => a.Value);
        public IEnumerable<NamedArgument> NamedArguments => _customAttribute.NamedArguments.Select(na => new NamedArgument(na.Name, na.Value));
        public void Accept(IMetadataVisitor visitor) => visitor.Visit(this);
    }
}
