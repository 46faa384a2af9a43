/*
 * One moment of the mount's state as the control panel shows it: position, slewing, speed and
 * tracking-rate labels, tracking, status text and sound. The server's panel snapshot and the
 * driver's own fallback fill it, and the panel reads every label from one instance per refresh.
 */
namespace ASCOM.GarvoTia.Telescope
{
    internal sealed class ControlPanelSnapshot
    {
        /// <summary>
        /// Hours and degrees; NaN marks a value the mount did not answer.
        /// </summary>
        public double RightAscension { get; set; }
        public double Declination { get; set; }
        public double Azimuth { get; set; }
        public double Altitude { get; set; }
        public bool IsSlewing { get; set; }
        public string SpeedText { get; set; }
        public string TrackingRateText { get; set; }
        public bool TrackingEnabled { get; set; }
        public string StatusText { get; set; }
        public bool SoundEnabled { get; set; }
    }
}
