using System;

namespace Melbenex.Tama.Vmid5.Compiler
{
	/// <summary>
	/// Marks methods as built-in Tama instructions.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
	sealed class BuiltInMethodAttribute : Attribute
	{
		/// <summary>
		/// Each built-in method carries exactly one operation code, since multiple attributes are
		/// not allowed.
		/// </summary>
		public BuiltInMethodAttribute(TamaOperationCode opcodeValue) {
			OpcodeValue = opcodeValue;
		}

		public TamaOperationCode OpcodeValue { get; }
	}
}
