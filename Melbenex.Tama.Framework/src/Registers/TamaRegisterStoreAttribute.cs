namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks a setter that stores a register.
	/// </summary>
	public sealed class TamaRegisterStoreAttribute : TamaRegisterAccessorAttribute
	{
	}
}
