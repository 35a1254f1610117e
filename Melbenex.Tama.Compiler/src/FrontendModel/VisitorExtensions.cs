/*
 * Lets a whole sequence of metadata acceptors be visited in one call, each accepting the visitor
 * in enumeration order.
 */
using System.Collections.Generic;

namespace Melbenex.Tama.Compiler.FrontendModel {
    static class VisitorExtensions {
        public static void Accept(this IEnumerable<IMetadataAcceptor> metadataAcceptors, IMetadataVisitor visitor) {
            foreach (var a in metadataAcceptors) a.Accept(visitor);
        }
    }
}
