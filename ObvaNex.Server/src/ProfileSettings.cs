/*
 * Loads and saves the driver's connection, timeout and site settings as strings in the platform
 * profile store, under the driver's id for the Telescope device type. Load falls back to a
 * built-in default for each key that is missing, blank or unparsable, and to the whole default set
 * if the profile cannot be read. The baud rate and TCP port are fixed constants and are never read
 * from storage. Lx200Connection uses the timeouts, IsIpConnection and ConnectionDisplayName from
 * an instance of this class.
 */
using System;
using System.Globalization;

namespace ASCOM.GarvoTia.Telescope
{
    internal sealed class ProfileSettings
    {
        /// <summary>
        /// Used directly by the connection code. Save writes FixedBaudRate regardless of the
        /// BaudRate property.
        /// </summary>
        public const int FixedBaudRate = 9600;
        public const int FixedIpPort = 9999;
        public const string ConnectionTypeCom = "COM";
        public const string ConnectionTypeIp = "IP";
        private const string ConnectionTypeKey = "ConnectionType";
        private const string ComPortKey = "ComPort";
        private const string BaudRateKey = "BaudRate";
        private const string IpAddressKey = "IpAddress";
        private const string ReadTimeoutKey = "ReadTimeout";
        private const string WriteTimeoutKey = "WriteTimeout";
        private const string SiteLatitudeKey = "SiteLatitude";
        private const string SiteLongitudeKey = "SiteLongitude";
        private const string SiteElevationKey = "SiteElevation";
        public string ConnectionType { get; set; }
        public string ComPort { get; set; }
        public int BaudRate { get; set; }
        public string IpAddress { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public double SiteLatitude { get; set; }
        public double SiteLongitude { get; set; }
        public double SiteElevation { get; set; }

        /// <summary>
        /// Each key falls back on its own, so one bad value does not discard the others.
        /// </summary>
        public static ProfileSettings Load()
        {
            try
            {
                using (ASCOM.Utilities.Profile profile = NewProfile())
                {
                    return new ProfileSettings
                    {
                        ConnectionType = NormalizeConnectionType(Read(profile, ConnectionTypeKey, ConnectionTypeCom)),
                        ComPort = Read(profile, ComPortKey, "COM1"),
                        BaudRate = FixedBaudRate,
                        IpAddress = Read(profile, IpAddressKey, string.Empty),
                        ReadTimeout = ReadInt(profile, ReadTimeoutKey, 2000),
                        WriteTimeout = ReadInt(profile, WriteTimeoutKey, 2000),
                        SiteLatitude = ReadDouble(profile, SiteLatitudeKey, 35.0),
                        SiteLongitude = ReadDouble(profile, SiteLongitudeKey, 135.0),
                        SiteElevation = ReadDouble(profile, SiteElevationKey, 0.0)
                    };
                }
            }
            catch
            {
                // Any failure opening or reading the profile yields defaults that match the
                // per-key defaults above.
                return Defaults();
            }
        }

        /// <summary>
        /// Doubles are written with the invariant culture so that Load's invariant parse reads them
        /// back. The connection type is normalized to "COM" or "IP" before writing.
        /// </summary>
        public void Save()
        {
            using (ASCOM.Utilities.Profile profile = NewProfile())
            {
                profile.WriteValue(DriverConstants.DriverId, ConnectionTypeKey, NormalizeConnectionType(ConnectionType));
                profile.WriteValue(DriverConstants.DriverId, ComPortKey, ComPort ?? "COM1");
                profile.WriteValue(DriverConstants.DriverId, BaudRateKey, FixedBaudRate.ToString());
                profile.WriteValue(DriverConstants.DriverId, IpAddressKey, IpAddress ?? string.Empty);
                profile.WriteValue(DriverConstants.DriverId, ReadTimeoutKey, ReadTimeout.ToString());
                profile.WriteValue(DriverConstants.DriverId, WriteTimeoutKey, WriteTimeout.ToString());
                profile.WriteValue(DriverConstants.DriverId, SiteLatitudeKey, SiteLatitude.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(DriverConstants.DriverId, SiteLongitudeKey, SiteLongitude.ToString(CultureInfo.InvariantCulture));
                profile.WriteValue(DriverConstants.DriverId, SiteElevationKey, SiteElevation.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static void Register()
        {
            using (ASCOM.Utilities.Profile profile = NewProfile())
            {
                profile.Register(DriverConstants.DriverId, DriverConstants.DriverDescription);
            }
        }

        public static void Unregister()
        {
            using (ASCOM.Utilities.Profile profile = NewProfile())
            {
                // Unregisters only when the id is registered, so repeated calls do nothing.
                if (profile.IsRegistered(DriverConstants.DriverId))
                {
                    profile.Unregister(DriverConstants.DriverId);
                }
            }
        }

        private static ASCOM.Utilities.Profile NewProfile()
        {
            // Setting DeviceType makes every read and write go to the Telescope section of the
            // profile.
            return new ASCOM.Utilities.Profile { DeviceType = DriverConstants.DeviceType };
        }

        private static ProfileSettings Defaults()
        {
            return new ProfileSettings
            {
                ConnectionType = ConnectionTypeCom,
                ComPort = "COM1",
                BaudRate = FixedBaudRate,
                IpAddress = string.Empty,
                ReadTimeout = 2000,
                WriteTimeout = 2000,
                SiteLatitude = 35.0,
                SiteLongitude = 135.0,
                SiteElevation = 0.0
            };
        }

        private static string Read(ASCOM.Utilities.Profile profile, string key, string defaultValue)
        {
            string value = profile.GetValue(DriverConstants.DriverId, key);
            // A blank or whitespace-only stored value counts as missing.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        private static int ReadInt(ASCOM.Utilities.Profile profile, string key, int defaultValue)
        {
            // The default is turned into text first, so a missing key parses back to the default;
            // unparsable text also gives the default.
            return ParseInt(Read(profile, key, defaultValue.ToString()), defaultValue);
        }

        private static double ReadDouble(ASCOM.Utilities.Profile profile, string key, double defaultValue)
        {
            // Same pattern as ReadInt, with the default written in the invariant culture so that
            // it round-trips through ParseDouble.
            return ParseDouble(Read(profile, key, defaultValue.ToString(CultureInfo.InvariantCulture)), defaultValue);
        }

        private static int ParseInt(string value, int defaultValue)
        {
            int parsed;
            return int.TryParse(value, out parsed) ? parsed : defaultValue;
        }

        private static string NormalizeConnectionType(string value)
        {
            // Only "IP", in any letter case, stays IP; null, blank or any other text becomes
            // "COM".
            return string.Equals(value, ConnectionTypeIp, StringComparison.OrdinalIgnoreCase)
                ? ConnectionTypeIp
                : ConnectionTypeCom;
        }

        public bool IsIpConnection
        {
            get { return string.Equals(ConnectionType, ConnectionTypeIp, StringComparison.OrdinalIgnoreCase); }
        }

        public string ConnectionDisplayName
        {
            get
            {
                if (IsIpConnection)
                {
                    // IP links show the address with the fixed port appended; a serial link with a
                    // blank port name shows "COM1".
                    return "IP " + (IpAddress ?? string.Empty) + ":" + FixedIpPort.ToString(CultureInfo.InvariantCulture);
                }

                return string.IsNullOrWhiteSpace(ComPort) ? "COM1" : ComPort;
            }
        }

        private static double ParseDouble(string value, double defaultValue)
        {
            double parsed;
            // Parses in the invariant culture, so "35.5" reads as 35.5, while "35,5" fails and
            // returns the default.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : defaultValue;
        }
    }
}
