namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks the getter of a composite register, whose members are registers themselves.
	/// </summary>
	public sealed class TamaRegisterCompositeAttribute : TamaRegisterAccessorAttribute
	{
		/// <summary>
		/// The byte offset of the composite's shadow registers, which stores write to.
		/// </summary>
		public uint ShadowOffset { get; set; }
	}
}
