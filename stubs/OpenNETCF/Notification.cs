// Stand-in for OpenNETCF.Notification (the phone's notification LED and vibrator).
// OpenNETCF is not served by any package registry and a device is not rebuilt here:
// this stand-in only prints what it is told to standard error.
using System;

namespace OpenNETCF.Notification
{
	public class Led
	{
		public enum LedState
		{
			Off = 0,
			On = 1
		}

		public void SetLedStatus(int nLedNum, LedState state)
		{
			Console.Error.WriteLine("OpenNETCF: led " + nLedNum + " " + state.ToString().ToLower());
		}
	}

	public class Vibration
	{
		public static void Play()
		{
			Console.Error.WriteLine("OpenNETCF: vibration on");
		}

		public static void Stop()
		{
			Console.Error.WriteLine("OpenNETCF: vibration off");
		}
	}
}
