/*
 * Immutable description of one register slot, with its offsets, dereference text, length and axis
 * data, all set once in the constructor.
 */
namespace Melbenex.Tama.Compiler {
    using TypeReference = Melbenex.Tama.Compiler.FrontendModel.ITypeReference;

    internal class RegisterSlot {
        /// <summary>
        /// Shared fallback slot with zero offsets, length and axis index, no axis data, and the
        /// literal dereference "ILLEGAL".
        /// </summary>
        public static readonly RegisterSlot Default = new RegisterSlot(0, 0, "ILLEGAL", 0, 0, null, null);

        /// <summary>
        /// The parameter order puts firstAxisDereference before axisHost, so callers must pass them
        /// in that order.
        /// </summary>
        public RegisterSlot(uint offset, uint shadowOffset, string dereference, int length, int axisIndex, string firstAxisDereference, TypeReference axisHost) {
            Offset = offset;
            ShadowOffset = shadowOffset;
            Dereference = dereference;
            Length = length;
            AxisIndex = axisIndex;
            AxisHost = axisHost;
            FirstAxisDereference = firstAxisDereference;
        }

        #region properties
        public uint Offset {
            get;
        }

        public uint ShadowOffset {
            get;
        }

        public string Dereference {
            get;
        }

        public int Length {
            get;
        }

        public int AxisIndex {
            get;
        }

        public string FirstAxisDereference {
            get;
        }

        public TypeReference AxisHost {
            get;
        }
        #endregion
    }
}
