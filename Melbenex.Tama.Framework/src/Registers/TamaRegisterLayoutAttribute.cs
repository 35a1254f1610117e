using System;

namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks a class as the register layout of a drive; its extern properties access the
	/// registers.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	public sealed class TamaRegisterLayoutAttribute : Attribute
	{
		/// <summary>
		/// Creates an instance of the <see cref="TamaRegisterLayoutAttribute"/>.
		/// </summary>
		/// <param name="rlid">The register layout ID (RLID).</param>
		public TamaRegisterLayoutAttribute(uint rlid) {
			Rlid = rlid;
		}

		/// <summary>
		/// The register layout ID (RLID).
		/// </summary>
		public uint Rlid { get; }

		/// <summary>
		/// The alignment of the registers in bytes; 8 allows operations on 64-bit values.
		/// </summary>
		public int Alignment { get; set; } = 4;
	}
}
