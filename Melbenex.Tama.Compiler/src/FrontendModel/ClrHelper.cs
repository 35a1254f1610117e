using System.Linq;
using static Melbenex.Tama.Compiler.FrontendModel.ClrOperandStackType;

namespace Melbenex.Tama.Compiler.FrontendModel {
  /// <summary>
  /// The kinds of the CLR evaluation stack and the result tables of ECMA-335 Partition III 1.5.
  /// A binary table is indexed [right operand, left operand], as the operands are popped top
  /// first; <see cref="Invalid"/> where the standard gives no result. Unmanaged pointers take part
  /// like native integers, and keep their kind when an integer is added or subtracted.
  /// </summary>
  static class ClrHelper {
    internal static ClrOperandStackType ClrOperandStackTypeFor(ITypeReference type) {
      if (type == null)
        return Invalid;
      // Enums report the type code of their underlying type.
      switch (type.TypeCode) {
        case PrimitiveTypeCode.Boolean:
        case PrimitiveTypeCode.Char:
        case PrimitiveTypeCode.Int8:
        case PrimitiveTypeCode.UInt8:
        case PrimitiveTypeCode.Int16:
        case PrimitiveTypeCode.UInt16:
        case PrimitiveTypeCode.Int32:
        case PrimitiveTypeCode.UInt32:
          return Int32;
        case PrimitiveTypeCode.Int64:
        case PrimitiveTypeCode.UInt64:
          return Int64;
        case PrimitiveTypeCode.IntPtr:
        case PrimitiveTypeCode.UIntPtr:
          return NativeInt;
        case PrimitiveTypeCode.Float32:
        case PrimitiveTypeCode.Float64:
          return Float;
        case PrimitiveTypeCode.Reference:
          return Reference;
        case PrimitiveTypeCode.Pointer:
          return Pointer;
        case PrimitiveTypeCode.String:
        case PrimitiveTypeCode.NotPrimitive:
          return Object;
        default:
          return Invalid;
      }
    }

    const int Kinds = (int)Invalid + 1;

    /// <summary>
    /// Builds a binary table from (right, left, result) triples.
    /// </summary>
    static ClrOperandStackType[,] Binary(params ClrOperandStackType[] entries) {
      var table = new ClrOperandStackType[Kinds, Kinds];
      for (var right = 0; right < Kinds; right++)
        for (var left = 0; left < Kinds; left++)
          table[right, left] = Invalid;
      for (var i = 0; i < entries.Length; i += 3)
        table[(int)entries[i], (int)entries[i + 1]] = entries[i + 2];
      return table;
    }

    /// <summary>
    /// Table III.2 for div, mul and rem; the numeric part of add and sub.
    /// </summary>
    static readonly ClrOperandStackType[] Numeric = {
      Int32, Int32, Int32, NativeInt, Int32, NativeInt, Int32, NativeInt, NativeInt,
      NativeInt, NativeInt, NativeInt, Int64, Int64, Int64, Float, Float, Float,
    };

    /// <summary>
    /// Table III.2 for add: an integer added to a pointer on either side keeps the pointer.
    /// </summary>
    internal static readonly ClrOperandStackType[,] AddResult = Binary(Numeric.Concat(new[] {
      Int32, Reference, Reference, NativeInt, Reference, Reference, Reference, Int32, Reference, Reference, NativeInt, Reference,
      Int32, Pointer, Pointer, NativeInt, Pointer, Pointer, Pointer, Int32, Pointer, Pointer, NativeInt, Pointer }).ToArray());

    /// <summary>
    /// Table III.2 for sub: an integer off a pointer keeps the pointer; two pointers give their
    /// distance.
    /// </summary>
    internal static readonly ClrOperandStackType[,] SubResult = Binary(Numeric.Concat(new[] {
      Int32, Reference, Reference, NativeInt, Reference, Reference, Reference, Reference, NativeInt,
      Int32, Pointer, Pointer, NativeInt, Pointer, Pointer, Pointer, Pointer, NativeInt }).ToArray());

    internal static readonly ClrOperandStackType[,] DivMulRemResult = Binary(Numeric);

    /// <summary>
    /// Table III.5 for and, or, xor, div.un and rem.un.
    /// </summary>
    internal static readonly ClrOperandStackType[,] IntOperationResult = Binary(
      Int32, Int32, Int32, NativeInt, Int32, NativeInt, Int32, NativeInt, NativeInt,
      NativeInt, NativeInt, NativeInt, Int64, Int64, Int64);

    /// <summary>
    /// Table III.6: the shifted value (left) keeps its kind; the amount (right) is an int32 or a
    /// native int.
    /// </summary>
    internal static readonly ClrOperandStackType[,] ShiftOperationResult = Binary(
      Int32, Int32, Int32, NativeInt, Int32, Int32, Int32, Int64, Int64,
      NativeInt, Int64, Int64, Int32, NativeInt, NativeInt, NativeInt, NativeInt, NativeInt);

    /// <summary>
    /// Table III.3 for neg and not.
    /// </summary>
    internal static readonly ClrOperandStackType[] UnaryResult = { Int32, Int64, NativeInt, Float, Invalid, Invalid, Invalid, Invalid };

    /// <summary>
    /// Table III.4 for the ordering comparisons and branches: the result is an int32.
    /// </summary>
    static readonly ClrOperandStackType[] Ordered = {
      Int32, Int32, Int32, NativeInt, Int32, Int32, Int32, NativeInt, Int32, NativeInt, NativeInt, Int32,
      Int64, Int64, Int32, Float, Float, Int32, Reference, Reference, Int32,
      Pointer, Pointer, Int32, Pointer, NativeInt, Int32, NativeInt, Pointer, Int32, Pointer, Int32, Int32, Int32, Pointer, Int32,
    };

    internal static readonly ClrOperandStackType[,] CompResult = Binary(Ordered);

    /// <summary>
    /// Table III.4 for ceq, beq and bne.un: managed pointers compare with native ints as well, and
    /// object references with each other.
    /// </summary>
    internal static readonly ClrOperandStackType[,] EqCompResult = Binary(Ordered.Concat(new[] {
      NativeInt, Reference, Int32, Reference, NativeInt, Int32, Object, Object, Int32 }).ToArray());
  }
}
