using System;

namespace Melbenex.Tama.Registers
{
	/// <summary>
	/// Marks a type whose members are bit fields of one register word.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
	public sealed class TamaRegisterBitFieldAttribute : Attribute
	{
	}
}
