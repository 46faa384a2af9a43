/*
 * Fixed identity strings used as the profile key, registered description, display name, version
 * and device type.
 */
namespace ASCOM.GarvoTia.Telescope
{
    internal static class DriverConstants
    {
        public const string DriverId = "ASCOM.GarvoTia.Telescope";
        public const string DriverDescription = "ObvaNex ASCOM Telescope";
        public const string DriverName = "ObvaNex ASCOM";
        public const string DriverVersion = "12.1.4";
        public const string DeviceType = "Telescope";
    }
}
