/*
 * Returns the raw bit patterns of float and double values as unsigned integers.
 */
namespace Melbenex.Tama.Compiler {
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Both fields share offset 0, so reading the uint reuses the float's bytes: 1.0f gives
    /// 0x3F800000.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct PrimitiveConverter {
        [FieldOffset(0)]
        readonly uint _uintValue;

        [FieldOffset(0)]
        float _floatValue;

        internal static uint Convert(float floatValue) {
            return new PrimitiveConverter { _floatValue = floatValue }._uintValue;
        }

        internal static ulong Convert(double doubleValue) {
            return (ulong)BitConverter.DoubleToInt64Bits(doubleValue);
        }
    }
}
