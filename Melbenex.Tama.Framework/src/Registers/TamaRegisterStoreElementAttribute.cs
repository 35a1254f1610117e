namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks the indexer setter that stores an element of a register array.
	/// </summary>
	public sealed class TamaRegisterStoreElementAttribute : TamaRegisterAccessorAttribute
	{
	}
}
