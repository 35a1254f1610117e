namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks the indexer getter that loads an element of a register array.
	/// </summary>
	public sealed class TamaRegisterLoadElementAttribute : TamaRegisterAccessorAttribute
	{
	}
}
