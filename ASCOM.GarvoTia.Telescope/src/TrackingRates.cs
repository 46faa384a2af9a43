/*
 * Lists the tracking rates the driver accepts, sidereal, lunar and solar, the ones ApplyTrackingRate
 * sends to the mount, for clients that read them through Count, the one-based indexer or
 * enumeration.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;

namespace ASCOM.GarvoTia.Telescope
{
    [Guid("7B1E0F52-3C4D-4A8E-9E61-2F5D8C0A9B17")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public sealed class TrackingRates : ITrackingRates, IEnumerable
    {
        private readonly DriveRates[] rates = { DriveRates.driveSidereal, DriveRates.driveLunar, DriveRates.driveSolar };

        public int Count
        {
            get { return rates.Length; }
        }

        public IEnumerator GetEnumerator() { return rates.GetEnumerator(); }

        public DriveRates this[int index]
        {
            // Index 1 maps to element 0, as COM collections count from one.
            get { return rates[index - 1]; }
        }

        public void Dispose() { GC.SuppressFinalize(this); }
    }
}
