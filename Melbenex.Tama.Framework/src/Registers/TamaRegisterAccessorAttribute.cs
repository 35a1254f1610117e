using System;

namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks an accessor of a register; used alone on the <c>Length</c> getter of a register array.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
	public class TamaRegisterAccessorAttribute : Attribute
	{
		/// <summary>
		/// The byte offset of the register in the layout.
		/// </summary>
		public uint Offset { get; set; }

		/// <summary>
		/// The element count of a register array; 0 for a single register.
		/// </summary>
		public int Length { get; set; }

		/// <summary>
		/// Whether the register exists once per axis.
		/// </summary>
		public bool IsAxisSpecific { get; set; }
	}
}
