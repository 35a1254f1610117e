using Melbenex.Tama.Registers;

namespace Robots
{
	/// <summary>
	/// The registers of the example drive (register layout 16).
	/// </summary>
	[TamaRegisterLayout(16)]
	public class Drive
	{
		public static extern int TargetSpeed { [TamaRegisterLoad(Offset = 0x10)] get; [TamaRegisterStore(Offset = 0x10)] set; }

		public static extern int ActualSpeed { [TamaRegisterLoad(Offset = 0x14)] get; }

		public static extern Lamp Lamp { [TamaRegisterComposite(Offset = 0x40, ShadowOffset = 0x80)] get; }
	}

	/// <summary>
	/// The status lamp of the drive.
	/// </summary>
	public class Lamp
	{
		public extern int Brightness { [TamaRegisterLoad(Offset = 0)] get; [TamaRegisterStore(Offset = 0)] set; }
	}
}
