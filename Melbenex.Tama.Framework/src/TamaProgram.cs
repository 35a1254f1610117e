using System;

namespace Melbenex.Tama
{
	/// <summary>
	/// Provides shared names for Tama programs.
	/// </summary>
	public static class TamaProgram
	{
		/// <summary>
		/// File extension used for binary Tama programs.
		/// </summary>
		public const string BinaryFileExtension = "tama";

		/// <summary>
		/// File extension used for intermediate representations of a Tama program.
		/// </summary>
		public const string IntermediateFileExtension = "asm";

		/// <summary>
		/// Gets the file name used for the binary form of a Tama program.
		/// </summary>
		/// <param name="tamaProgramType">The type of the Tama program.</param>
		public static string GetBinaryFileName(Type tamaProgramType) {
			if (tamaProgramType == null)
				throw new ArgumentNullException(nameof(tamaProgramType));
			var fullName = tamaProgramType.Assembly.FullName;
			// The assembly full name starts with the simple name followed by a comma, so this
			// keeps only the simple name without version or culture.
			var shortName = fullName.Substring(0, fullName.IndexOf(','));
			// For example, a type Demo.Blink in assembly Robots gives "Robots.Demo.Blink.tama".
			return shortName + "." + tamaProgramType.FullName + "." + BinaryFileExtension;
		}
	}
}
