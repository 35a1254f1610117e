using System;

namespace Melbenex.Tama.Vmid5
{
	/// <summary>
	/// Marks a class as a Tama program.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	public sealed class TamaAttribute : Attribute
	{
		/// <summary>LVM version id.</summary>
		public const uint VirtualMachineId = 5;
	}
}
