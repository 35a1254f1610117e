/*
 * Records one IL operation: its opcode, an optional operand value and the IL location where it
 * occurs. The offset is copied from that location at construction, so the location must not be
 * null.
 */
using System.Reflection.Metadata;

namespace Melbenex.Tama.Compiler.FrontendModel {

    internal class SimpleOperationILSpy : IOperation {
        public SimpleOperationILSpy(ILOpCode operationCode, object value, IILLocation location) {
            OperationCode = operationCode;
            Value = value;
            Offset = location.Offset;
            Location = location;
        }

        public object Value { get; }

        #region IOperation members

        public ILOpCode OperationCode { get; }
        public int Offset { get; }
        public IILLocation Location { get; }

        public void Accept(IMetadataVisitor visitor) =>
            visitor.Visit(this);

        /// <summary>
        /// For offset 12, opcode Ldc_i4 and value 5 this prints _12: Ldc_i4 5.
        /// </summary>
        public override string ToString() => $"_{Offset}: {OperationCode} {Value}";
        #endregion
    }
}
