/*
 * Checks the driver's saved settings in the ASCOM profile. A save followed by a load must return
 * every value, with the connection type "ip" coming back as "IP". A blank or unparsable entry must
 * change only its own key, while the other keys keep their saved values. COM registration must add
 * the driver's id to the Telescope list and then remove it. The profile is edited directly through
 * ASCOM.Utilities.Profile under DriverConstants.DriverId, so the loader can be handed entries that
 * a save would never write.
 */
using ASCOM.GarvoTia.Telescope;
using ASCOM.Utilities;
using Xunit;

namespace ObvaNex.Tests
{
    [Collection("Machine")]
    public sealed class ProfileTests
    {
        [Fact]
        public void SaveThenLoadReturnsEveryValue()
        {
            // The type is saved in lower case; the load must give it back as "IP".
            new ProfileSettings
            {
                ConnectionType = "ip", ComPort = "/dev/ttyS7", IpAddress = "127.0.0.1", ReadTimeout = 1500,
                WriteTimeout = 2500, SiteLatitude = -33.25, SiteLongitude = 151.5, SiteElevation = 42.5
            }.Save();

            ProfileSettings loaded = ProfileSettings.Load();

            Assert.Equal("IP", loaded.ConnectionType);
            Assert.Equal("/dev/ttyS7", loaded.ComPort);
            Assert.Equal("127.0.0.1", loaded.IpAddress);
            Assert.Equal(1500, loaded.ReadTimeout);
            Assert.Equal(2500, loaded.WriteTimeout);
            Assert.Equal(-33.25, loaded.SiteLatitude);
            Assert.Equal(151.5, loaded.SiteLongitude);
            Assert.Equal(42.5, loaded.SiteElevation);
        }

        [Fact]
        public void BlankAndUnparsableValuesFallBackEachToItsOwnDefault()
        {
            // Known values are saved first so that each fallback below can be told apart from a
            // saved value.
            new ProfileSettings { ConnectionType = "IP", ComPort = "COM4", IpAddress = "127.0.0.1", ReadTimeout = 900, WriteTimeout = 800, SiteLatitude = 10, SiteLongitude = 20 }.Save();
            using (Profile profile = new Profile { DeviceType = "Telescope" })
            {
                // A whitespace-only ReadTimeout must load as 2000, not the saved 900.
                profile.WriteValue(DriverConstants.DriverId, "ReadTimeout", "  ");
                // A comma decimal must load as 35.0, which is neither 35.5 nor the saved 10, while
                // WriteTimeout, SiteLongitude and ComPort keep 800, 20 and COM4.
                profile.WriteValue(DriverConstants.DriverId, "SiteLatitude", "35,5");
            }

            ProfileSettings loaded = ProfileSettings.Load();

            Assert.Equal(2000, loaded.ReadTimeout);
            Assert.Equal(35.0, loaded.SiteLatitude);
            Assert.Equal(800, loaded.WriteTimeout);
            Assert.Equal(20, loaded.SiteLongitude);
            Assert.Equal("COM4", loaded.ComPort);
        }

        [Fact]
        public void ComRegistrationRegistersAndUnregistersTheDriverId()
        {
            Driver.RegisterASCOM(typeof(Driver));
            using (Profile profile = new Profile { DeviceType = "Telescope" })
            {
                Assert.True(profile.IsRegistered("ASCOM.GarvoTia.Telescope"));
                Driver.UnregisterASCOM(typeof(Driver));
                Assert.False(profile.IsRegistered("ASCOM.GarvoTia.Telescope"));
                // A second unregister of an id that is no longer registered must not throw, since
                // any exception fails the test.
                Driver.UnregisterASCOM(typeof(Driver));
            }
        }
    }
}
