using System;
using System.Collections.Generic;
using ICSharpCode.Decompiler.DebugInfo;

namespace Melbenex.Tama.Compiler.FrontendModel {

    /// <summary>
    /// Base wrapper for a debug sequence point; equality and hashing use the document and IL
    /// offsets only.
    /// </summary>
    internal class LocationILSpy : ILocation {
        /// <summary>
        /// Creates a LocationILSpy from a SequencePoint.
        /// </summary>
        /// <param name="sequencePoint">The SequencePoint to create a LocationILSpy for.</param>
        public LocationILSpy(SequencePoint sequencePoint) {
            SequencePoint = sequencePoint;
        }

        /// <summary>
        /// Gets the sequence point represented by this.
        /// </summary>
        protected SequencePoint SequencePoint { get; }

        #region ILocation Members

        /// <summary>
        /// The name of the file or assembly containing the source code from which the Location object was parsed.
        /// </summary>
        public string FileName => SequencePoint.DocumentUrl;

        #endregion
        #region Object Members

        /// <summary>True if this Location represents the same source location as the other.</summary>
        public override bool Equals(object other) {
            var otherLocation = other as LocationILSpy;
            if (otherLocation == null) return false;
            var left = SequencePoint;
            var right = otherLocation.SequencePoint;
            // Lines and columns are not compared; two points with the same document and offsets
            // are treated as the same location.
            return left.DocumentUrl == right.DocumentUrl
                && left.Offset == right.Offset
                && left.EndOffset == right.EndOffset;
        }

        /// <summary>Serves as a hash function for a particular type, suitable for use in hashing algorithms and data structures like a hash table.</summary>
        public override int GetHashCode() {
            unchecked {
                // The sum is unchecked so large hash values wrap around instead of throwing an
                // overflow exception.
                var result = 1369928374;
                // The default string comparer returns zero for a null document URL, so
                // documentless points can still be hashed.
                result += EqualityComparer<string>.Default.GetHashCode(SequencePoint.DocumentUrl);
                result += SequencePoint.Offset.GetHashCode();
                result += SequencePoint.EndOffset.GetHashCode();
                return result;
            }
        }
        #endregion
    }
}
