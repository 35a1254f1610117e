namespace Melbenex.Tama.Vmid5
{
	/// <summary>
	/// The tasks of a Tama program; the binary header has one entry point per member, in this
	/// order.
	/// </summary>
	public enum Task
	{
		/// <summary>
		/// Runs once per instruction sent to the program.
		/// </summary>
		Instruction = 0,

		/// <summary>
		/// Runs in every cycle of the VM.
		/// </summary>
		Cyclic = 1,
	}
}
