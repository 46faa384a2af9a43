/*
 * The mount stand-in's state and its answers to LX200 commands. Positions are right ascension in
 * hours and declination in degrees; the site longitude is kept east-positive while the protocol
 * sends it west-positive, and the protocol's UTC offset is the hours added to local time to give
 * UTC. Motion is advanced from the elapsed time before every command is answered.
 */
using System;
using System.Globalization;

namespace ObvaNex.MountStandIn
{
    internal sealed class Mount
    {
        /// <summary>
        /// A slew takes three seconds and one more for every 30 degrees it goes.
        /// </summary>
        private const double SlewBaseSeconds = 3.0;
        private const double SlewDegreesPerSecond = 30.0;
        private const double SiderealHoursPerHour = 1.00273790935;
        /// <summary>
        /// The sky's own rate, the unit of the guide, centring and find speeds.
        /// </summary>
        private const double SiderealDegreesPerSecond = 15.041 / 3600.0;

        private double rightAscension;
        private double declination;
        private double targetRightAscension;
        private double targetDeclination;
        private double latitude = 35.0;
        private double eastLongitude = 135.0;
        private double utcOffsetHours = -TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
        private TimeSpan clockCorrection = TimeSpan.Zero;
        private bool tracking = true;
        /// <summary>
        /// How fast the tracked object moves east among the stars, in hours of right ascension per
        /// hour: none for the stars, the moon's and the sun's for lunar and solar tracking.
        /// </summary>
        private double trackingDriftHoursPerHour;
        private double moveRateDegreesPerSecond = 0.5 * SiderealDegreesPerSecond;
        private bool movingNorth, movingSouth, movingEast, movingWest;
        private int backlashDeclination;
        private int backlashRightAscension;

        // A goto or home slew runs from the start position to the end position over slewSeconds.
        private bool slewing;
        private bool homing;
        private DateTime slewStartUtc;
        private double slewSeconds;
        private double slewStartRa, slewStartDec, slewEndRa, slewEndDec;
        private DateTime lastUpdateUtc = DateTime.UtcNow;

        public Mount()
        {
            // Starts at home: pointing at the pole, on the meridian.
            declination = 90.0;
            rightAscension = LocalSiderealTime(MountUtc());
        }

        /// <summary>
        /// Returns the reply to send, or null for a command that gets none.
        /// </summary>
        public string Execute(string command)
        {
            Advance();
            string body = command.Substring(1, command.Length - 2);
            switch (body)
            {
                case "GR": return FormatHours(rightAscension) + "#";
                case "GD": return FormatSigned(declination) + "#";
                case "GA": return FormatSigned(Altitude(rightAscension, declination)) + "#";
                case "GZ": return FormatDegrees(Azimuth()) + "#";
                case "GS": return FormatHours(LocalSiderealTime(MountUtc())) + "#";
                case "Gm": return (HourAngle(rightAscension) >= 0.0 ? "E" : "W") + "#";
                case "GU": return Status() + "#";
                case "MS": return StartGoto();
                case "CM":
                    rightAscension = targetRightAscension;
                    declination = targetDeclination;
                    return "SYNCED#";
                case "Mn": movingNorth = true; return null;
                case "Ms": movingSouth = true; return null;
                case "Me": movingEast = true; return null;
                case "Mw": movingWest = true; return null;
                case "Qn": movingNorth = false; return null;
                case "Qs": movingSouth = false; return null;
                case "Qe": movingEast = false; return null;
                case "Qw": movingWest = false; return null;
                case "Q":
                    movingNorth = movingSouth = movingEast = movingWest = false;
                    slewing = homing = false;
                    return null;
                case "RG": moveRateDegreesPerSecond = 0.5 * SiderealDegreesPerSecond; return null;
                case "RC": moveRateDegreesPerSecond = 4 * SiderealDegreesPerSecond; return null;
                case "RM": moveRateDegreesPerSecond = 24 * SiderealDegreesPerSecond; return null;
                case "RS": moveRateDegreesPerSecond = 2.0; return null;
                case "hC": StartHome(); return null;
                case "Te": tracking = true; return null;
                case "Td": tracking = false; return null;
                case "TQ": return SetTrackingRate(0.0);
                case "TL": return SetTrackingRate(1.0 / 27.32);
                case "TS": return SetTrackingRate(1.0 / 365.25);
                case "%BD": return backlashDeclination.ToString(CultureInfo.InvariantCulture) + "#";
                case "%BR": return backlashRightAscension.ToString(CultureInfo.InvariantCulture) + "#";
            }

            string argument = body.Length > 2 ? body.Substring(2).Trim() : string.Empty;
            try
            {
                switch (body.Substring(0, Math.Min(2, body.Length)))
                {
                    case "Sr": targetRightAscension = ParseSexagesimal(argument); return "1";
                    case "Sd": targetDeclination = ParseSexagesimal(argument); return "1";
                    case "St": latitude = ParseSexagesimal(argument); return "1";
                    case "Sg": eastLongitude = -ParseSexagesimal(argument); return "1";
                    case "SG": SetLocal(MountLocal(), ParseSexagesimal(argument)); return "1";
                    case "SL": SetLocal(MountLocal().Date + TimeSpan.Parse(argument, CultureInfo.InvariantCulture), utcOffsetHours); return "1";
                    case "SC": SetLocal(DateTime.ParseExact(argument, "MM/dd/yy", CultureInfo.InvariantCulture) + MountLocal().TimeOfDay, utcOffsetHours); return "1";
                    case "$B":
                        int value = int.Parse(argument.Substring(1), CultureInfo.InvariantCulture);
                        if (argument[0] == 'D') backlashDeclination = value; else if (argument[0] == 'R') backlashRightAscension = value; else return "0";
                        return "1";
                }
            }
            catch (FormatException)
            {
                return "0";
            }
            catch (ArgumentOutOfRangeException)
            {
                return "0";
            }

            // Unknown commands are ignored, as a mount does.
            return null;
        }

        private string SetTrackingRate(double driftHoursPerHour)
        {
            trackingDriftHoursPerHour = driftHoursPerHour;
            tracking = true;
            return null;
        }

        /// <summary>
        /// 'N' while still, 'h' while homing, 'T' or 'n' for tracking on or off.
        /// </summary>
        private string Status()
        {
            bool moving = slewing || movingNorth || movingSouth || movingEast || movingWest;
            return (moving ? string.Empty : "N") + (homing ? "h" : string.Empty) + (tracking ? "T" : "n");
        }

        /// <summary>
        /// Refuses a target below the horizon with "1"; otherwise answers "0" and starts moving.
        /// </summary>
        private string StartGoto()
        {
            if (Altitude(targetRightAscension, targetDeclination) < 0.0)
            {
                return "1";
            }
            BeginSlew(targetRightAscension, targetDeclination);
            return "0";
        }

        /// <summary>
        /// Home is the pole, on the meridian as the slew starts.
        /// </summary>
        private void StartHome()
        {
            double pole = latitude >= 0.0 ? 90.0 : -90.0;
            BeginSlew(LocalSiderealTime(MountUtc()), pole);
            homing = true;
        }

        private void BeginSlew(double ra, double dec)
        {
            slewing = true;
            homing = false;
            slewStartUtc = DateTime.UtcNow;
            slewStartRa = rightAscension;
            slewStartDec = declination;
            slewEndRa = ra;
            slewEndDec = dec;
            double raDegrees = Math.Abs(RaDelta(rightAscension, ra)) * 15.0;
            slewSeconds = SlewBaseSeconds + Math.Max(raDegrees, Math.Abs(dec - declination)) / SlewDegreesPerSecond;
        }

        /// <summary>
        /// The shorter way round, in hours from -12 to 12.
        /// </summary>
        private static double RaDelta(double from, double to)
        {
            return ((to - from) % 24.0 + 36.0) % 24.0 - 12.0;
        }

        private void Advance()
        {
            DateTime now = DateTime.UtcNow;
            double seconds = (now - lastUpdateUtc).TotalSeconds;
            lastUpdateUtc = now;
            if (slewing)
            {
                double fraction = Math.Min(1.0, (now - slewStartUtc).TotalSeconds / slewSeconds);
                rightAscension = NormalizeHours(slewStartRa + RaDelta(slewStartRa, slewEndRa) * fraction);
                declination = slewStartDec + (slewEndDec - slewStartDec) * fraction;
                if (fraction >= 1.0)
                {
                    slewing = homing = false;
                }
                return;
            }

            double step = moveRateDegreesPerSecond * seconds;
            declination = Math.Max(-90.0, Math.Min(90.0, declination + (movingNorth ? step : 0.0) - (movingSouth ? step : 0.0)));
            rightAscension += ((movingEast ? step : 0.0) - (movingWest ? step : 0.0)) / 15.0;
            // An untracked mount keeps its hour angle, so its right ascension follows the sky; a
            // tracked one follows the stars, or the moon or the sun among them.
            rightAscension += seconds / 3600.0 * (tracking ? trackingDriftHoursPerHour : SiderealHoursPerHour);
            rightAscension = NormalizeHours(rightAscension);
        }

        private DateTime MountUtc()
        {
            return DateTime.UtcNow + clockCorrection;
        }

        private DateTime MountLocal()
        {
            return MountUtc().AddHours(-utcOffsetHours);
        }

        private void SetLocal(DateTime local, double offsetHours)
        {
            utcOffsetHours = offsetHours;
            clockCorrection = local.AddHours(offsetHours) - DateTime.UtcNow;
        }

        private double LocalSiderealTime(DateTime utc)
        {
            double days = (utc - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays;
            return NormalizeHours(18.697374558 + 24.06570982441908 * days + eastLongitude / 15.0);
        }

        /// <summary>
        /// In -12..12 hours; positive west of the meridian.
        /// </summary>
        private double HourAngle(double ra)
        {
            return NormalizeHours(LocalSiderealTime(MountUtc()) - ra + 12.0) - 12.0;
        }

        private double Altitude(double ra, double dec)
        {
            double h = HourAngle(ra) * 15.0 * Math.PI / 180.0, d = Radians(dec), phi = Radians(latitude);
            return Math.Asin(Math.Sin(d) * Math.Sin(phi) + Math.Cos(d) * Math.Cos(phi) * Math.Cos(h)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Degrees from north through east.
        /// </summary>
        private double Azimuth()
        {
            double h = HourAngle(rightAscension) * 15.0 * Math.PI / 180.0, d = Radians(declination), phi = Radians(latitude);
            double az = Math.Atan2(-Math.Cos(d) * Math.Sin(h), Math.Sin(d) * Math.Cos(phi) - Math.Cos(d) * Math.Sin(phi) * Math.Cos(h));
            return (az * 180.0 / Math.PI + 360.0) % 360.0;
        }

        private static double Radians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        private static double NormalizeHours(double hours)
        {
            return (hours % 24.0 + 24.0) % 24.0;
        }

        /// <summary>
        /// Reads "HH:MM:SS", "sDD*MM:SS", "sDD*MM" or "+05" as a signed number.
        /// </summary>
        private static double ParseSexagesimal(string text)
        {
            string[] parts = text.Replace('*', ':').Replace('\u00df', ':').Split(':');
            double sign = parts[0].Trim().StartsWith("-", StringComparison.Ordinal) ? -1.0 : 1.0;
            double value = 0.0, scale = 1.0;
            foreach (string part in parts)
            {
                value += Math.Abs(double.Parse(part, CultureInfo.InvariantCulture)) / scale;
                scale *= 60.0;
            }
            return sign * value;
        }

        private static string FormatHours(double hours)
        {
            int seconds = (int)Math.Round(hours * 3600.0) % 86400;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
        }

        /// <summary>
        /// "sDDßMM:SS", for declination and altitude.
        /// </summary>
        private static string FormatSigned(double degrees)
        {
            return (degrees < 0.0 ? "-" : "+") + FormatDegrees(Math.Abs(degrees)).Substring(1);
        }

        /// <summary>
        /// "DDDßMM:SS", with the LX200 degree sign (byte 0xDF on the wire) after the degrees.
        /// </summary>
        private static string FormatDegrees(double degrees)
        {
            int seconds = (int)Math.Round(degrees * 3600.0);
            return string.Format(CultureInfo.InvariantCulture, "{0:000}\u00df{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
        }
    }
}
