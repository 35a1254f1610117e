using System;

namespace Melbenex.Tama.Vmid5.Compiler {
	/// <summary>
	/// Decorates enum fields determining their serialization name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class OperationCodeAttribute : Attribute {
		/// <summary>
		/// The name used for serialization.
		/// </summary>
		public string Name { get; set; }
	}
}
