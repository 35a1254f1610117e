namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks a getter that loads a register; on a bit-field type <see
	/// cref="TamaRegisterAccessorAttribute.Offset"/> is the first bit.
	/// </summary>
	public sealed class TamaRegisterLoadAttribute : TamaRegisterAccessorAttribute
	{
		/// <summary>
		/// The width in bits of a bit-field member.
		/// </summary>
		public uint Width { get; set; }
	}
}
