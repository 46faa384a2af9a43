/*
 * Builds, per axis, a list of rate ranges that clients read through Count, the one-based indexer
 * or enumeration.
 */
using System;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;
using System.Collections;
using System.Collections.Generic;

namespace ASCOM.GarvoTia.Telescope
{
    [Guid("BA0D3B04-BB6D-42D9-AE29-0E5F7E6252CE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public sealed class AxisRates : IAxisRates, IEnumerable
    {
        private readonly List<IRate> rates;

        public AxisRates(TelescopeAxes axis)
        {
            rates = new List<IRate>();
            // Any other axis leaves the list empty, so Count is 0.
            if (axis == TelescopeAxes.axisPrimary || axis == TelescopeAxes.axisSecondary)
            {
                // A single range covers both main axes, so Count is 1 for them.
                rates.Add(new Rate(0.0001, Driver.MaximumMoveAxisRateDegreesPerSecond));
            }
        }

        public Int32 Count
        {
            get { return rates.Count; }
        }

        public IEnumerator GetEnumerator() { return rates.GetEnumerator(); }

        public IRate this[Int32 index]
        {
            // Index 1 maps to element 0; index 0 or an index above Count throws from the list.
            get { return rates[index - 1]; }   // Allow for 1 based arrays in COM

        }

        public void Dispose()
        {
            foreach (var p in rates)
                p.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
