using Melbenex.Tama.Vmid5;

namespace Robots
{
	/// <summary>
	/// Starts the drive on an instruction and blinks its lamp while it runs.
	/// </summary>
	[Tama]
	public static class Blinker
	{
		static int ticks;

		[TamaTask(Task.Instruction)]
		public static void Start() {
			ticks = 0;
			Drive.TargetSpeed = 100;
		}

		[TamaTask(Task.Cyclic)]
		public static void Cycle() {
			ticks++;
			Drive.Lamp.Brightness = ticks / 50 % 2 == 0 ? 255 : 0;
			if (Drive.ActualSpeed > Drive.TargetSpeed)
				Drive.TargetSpeed = Drive.ActualSpeed;
		}
	}
}
