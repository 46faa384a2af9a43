/*
 * Holds a minimum and maximum axis rate as a COM-visible ASCOM rate object with a fixed GUID;
 * Dispose only suppresses finalization, since nothing is held.
 */
using System;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;

namespace ASCOM.GarvoTia.Telescope
{
	[ClassInterface(ClassInterfaceType.AutoDual),
	Guid("4E62C670-F532-4D51-9A82-9D4FE5D695B8"),
	ComVisible(true)]
	public sealed class Rate : IRate
	{
		public Rate(double minimum, double maximum)
		{
			Minimum = minimum;
			Maximum = maximum;
		}

		public double Minimum { get; set; }
		public double Maximum { get; set; }
		public void Dispose() { GC.SuppressFinalize(this); }
	}
}
