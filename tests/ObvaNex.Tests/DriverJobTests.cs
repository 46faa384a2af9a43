/*
 * One test a driver job, through Driver as a client creates it, with the real server the driver
 * starts and the mount stand-in; then the rules those jobs rest on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.GarvoTia.Telescope;
using Xunit;

namespace ObvaNex.Tests
{
    [Collection("Machine")]
    public sealed class DriverJobTests
    {
        [Fact]
        public void ConnectOpensTheLinkAndDisconnectClosesIt()
        {
            using (Driver driver = new Driver())
            {
                // The third argument is the address the driver dials; the failure test below shows
                // a bad one rejected at connect.
                TestMachine.UseProfile("IP", "COM1", "127.0.0.1");
                int mark = TestMachine.Mark();
                driver.Action("Connect", string.Empty);
                Assert.True(driver.Connected);
                TestMachine.WaitFor(() => TestMachine.Commands(mark).Contains(":Sg -135*00#"), "startup sync of site");
                Assert.Contains(":St +35*00#", TestMachine.Commands(mark));
                Assert.Contains(TestMachine.Commands(mark), c => c.StartsWith(":SL", StringComparison.Ordinal));
                // A target declination can already be read right after connect, and it falls
                // inside the valid -90..90 range.
                Assert.InRange(driver.TargetDeclination, -90, 90);

                driver.Disconnect();
                Assert.False(driver.Connected);
                driver.Connect();
                Assert.True(driver.Connected);
                // Class_Terminate drops the link just as Disconnect does, so the position read
                // after it fails with NotConnectedException.
                driver.Action("Class_Terminate", string.Empty);
                Assert.False(driver.Connected);
                Assert.Throws<NotConnectedException>(() => driver.RightAscension);
            }
        }

        [Fact]
        public void ConnectOverComRunsThroughTheSerialLink()
        {
            // Each run gets a new six-hex-digit name in the test folder for the serial device
            // link.
            string port = Path.Combine(TestMachine.Folder, "com-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            var socat = TestMachine.Start("socat", "pty,link=" + port + ",raw,echo=0 tcp:127.0.0.1:9999", null);
            try
            {
                // The profile can only name the port once socat has created the link.
                TestMachine.WaitFor(() => File.Exists(port), "socat pty");
                TestMachine.UseProfile("COM", port, string.Empty);
                using (Driver driver = new Driver())
                {
                    driver.Connected = true;
                    driver.SyncToCoordinates(TestMachine.Visible(driver, 1.0), 12.5);
                    TestMachine.Settle();
                    // The mount stand-in separates degrees with the LX200 degree sign, byte 0xDF.
                    Assert.Equal(12.5, driver.Declination, 3);
                    Assert.InRange(driver.Altitude, -90.0, 90.0);
                    Assert.InRange(driver.Azimuth, 0.0, 360.0);
                    driver.Connected = false;
                }
            }
            finally
            {
                // Killing socat in the finally block removes the pty link even when an assertion
                // above fails.
                socat.Kill();
            }
        }

        [Fact]
        public void ConnectFailuresEndInDriverExceptions()
        {
            using (Driver driver = new Driver())
            {
                TestMachine.UseProfile("IP", "COM1", "not-an-address");
                // The address is rejected before any connection is tried, and the driver stays
                // disconnected.
                DriverException bad = Assert.Throws<DriverException>(() => driver.Connected = true);
                Assert.Contains("Invalid ObvaNex IP address", bad.Message);
                Assert.False(driver.Connected);

                // Nothing listens on this loopback address, so the mount never answers.
                TestMachine.UseProfile("IP", "COM1", "127.0.0.2");
                // Here the address is valid but the mount never answers. The message names the
                // default port 9999, which the address profile does not set.
                DriverException silent = Assert.Throws<DriverException>(() => driver.Connected = true);
                Assert.Contains("Cannot open ObvaNex IP connection 127.0.0.2:9999", silent.Message);
                Assert.False(driver.Connected);
            }
        }

        [Fact]
        public void PositionComesFromTheMount()
        {
            using (Driver driver = TestMachine.Connect())
            {
                double lst = driver.SiderealTime;
                // LST + 23 hours mod 24 is one hour before the LST, so the hour angle is +1 hour,
                // or 15 degrees, and the object sits west of the meridian.
                driver.SyncToCoordinates((lst + 23.0) % 24.0, 35.0);
                TestMachine.Settle();
                Assert.Equal((lst + 23.0) % 24.0, driver.RightAscension, 0.01);
                Assert.Equal(35.0, driver.Declination, 3);
                // One hour west of the meridian at the site's own latitude.
                double expectedAltitude = Math.Asin(Math.Sin(35 * Math.PI / 180) * Math.Sin(35 * Math.PI / 180) + Math.Cos(35 * Math.PI / 180) * Math.Cos(35 * Math.PI / 180) * Math.Cos(15 * Math.PI / 180)) * 180 / Math.PI;
                Assert.Equal(expectedAltitude, driver.Altitude, 0.5);
                // West of the meridian, azimuth measured from north through east lies between 180
                // and 360.
                Assert.InRange(driver.Azimuth, 180.0, 360.0);
            }
        }

        [Fact]
        public void SideOfPierFollowsTheHourAngle()
        {
            using (Driver driver = TestMachine.Connect())
            {
                driver.SyncToCoordinates(TestMachine.Visible(driver, -2.0), 10);
                TestMachine.Settle();
                Assert.Equal(PierSide.pierEast, driver.SideOfPier);
                driver.SyncToCoordinates(TestMachine.Visible(driver, 2.0), 10);
                TestMachine.Settle();
                Assert.Equal(PierSide.pierWest, driver.SideOfPier);
                Assert.Equal(PierSide.pierEast, driver.DestinationSideOfPier(TestMachine.Visible(driver, -3.0), 10));
                Assert.Equal(PierSide.pierWest, driver.DestinationSideOfPier(TestMachine.Visible(driver, 3.0), 10));
            }
        }

        [Fact]
        public void SlewGoesToTheTargetAndAbortStopsIt()
        {
            using (Driver driver = TestMachine.Connect())
            {
                double ra = TestMachine.Visible(driver, 0.5);
                driver.SlewToCoordinates(ra, 20.0);
                Assert.False(driver.Slewing);
                TestMachine.Settle();
                Assert.Equal(ra, driver.RightAscension, 0.01);
                Assert.Equal(20.0, driver.Declination, 2);

                driver.TargetRightAscension = TestMachine.Visible(driver, -1.0);
                driver.TargetDeclination = 60.0;
                int mark = TestMachine.Mark();
                driver.SlewToTargetAsync();
                Assert.True(driver.Slewing);
                driver.AbortSlew();
                Thread.Sleep(1100);
                Assert.False(driver.Slewing);
                TestMachine.ExpectCommands(mark, c => c == ":MS#" || c == ":Q#", ":MS#", ":Q#");
                TestMachine.Settle();
                // The slew interpolates linearly from 20 toward 60, so stopping early leaves the
                // declination between the two, well short of 59.
                Assert.InRange(driver.Declination, 20.0, 59.0);
            }
        }

        [Fact]
        public void SlewRefusesTargetsOutOfRangeOrBelowTheHorizon()
        {
            using (Driver driver = TestMachine.Connect())
            {
                Assert.Throws<InvalidValueException>(() => driver.TargetRightAscension = 24.5);
                Assert.Throws<InvalidValueException>(() => driver.TargetDeclination = -90.5);
                Assert.Throws<InvalidValueException>(() => driver.SlewToCoordinatesAsync(double.NaN, 0));
                int mark = TestMachine.Mark();
                DriverException below = Assert.Throws<DriverException>(() => driver.SlewToCoordinates(TestMachine.Visible(driver, 12.0), -80.0));
                Assert.Equal("ObvaNex slew command failed with response: 1", below.Message);
                TestMachine.ExpectCommand(mark, c => c == ":MS#", "the refused slew at the mount");
                Assert.False(driver.Slewing);
            }
        }

        [Fact]
        public void SyncSetsThePositionToTheTarget()
        {
            using (Driver driver = TestMachine.Connect())
            {
                driver.TargetRightAscension = TestMachine.Visible(driver, 0.25);
                driver.TargetDeclination = -10.25;
                driver.SyncToTarget();
                TestMachine.Settle();
                Assert.Equal(driver.TargetRightAscension, driver.RightAscension, 0.01);
                Assert.Equal(-10.25, driver.Declination, 3);
            }
        }

        [Fact]
        public void MoveAxisMovesUntilStoppedWithTheSignPickingTheDirection()
        {
            using (Driver driver = TestMachine.Connect())
            {
                Assert.True(driver.CanMoveAxis(TelescopeAxes.axisSecondary));
                Assert.False(driver.CanMoveAxis(TelescopeAxes.axisTertiary));
                IAxisRates rates = driver.AxisRates(TelescopeAxes.axisPrimary);
                // ASCOM axis-rate collections are indexed from 1, so this is the first range,
                // which tops out at 8 degrees per second.
                Assert.Equal(8.0, rates[1].Maximum);
                int synced = TestMachine.Mark();
                driver.SyncToCoordinates(TestMachine.Visible(driver, 0), 0.0);
                TestMachine.ExpectCommand(synced, c => c == ":CM#", "sync");
                int mark = TestMachine.Mark();
                driver.Action("MoveAxis", "dec,3");
                Assert.True(driver.Slewing);
                Thread.Sleep(1000);
                driver.MoveAxis(TelescopeAxes.axisSecondary, 0);
                driver.MoveAxis(TelescopeAxes.axisPrimary, 0.3);
                driver.MoveAxis(TelescopeAxes.axisPrimary, -0.3);
                // 0.3 maps to the centring rate :RC#; on the primary axis positive moves west and
                // negative moves east. A reversal stops the old direction before starting the new
                // one.
                driver.MoveAxis(TelescopeAxes.axisPrimary, 0);
                driver.MoveAxis(TelescopeAxes.axisSecondary, -0.05);
                driver.MoveAxis(TelescopeAxes.axisSecondary, 0);
                // Position polls (:G…) are filtered out so that only the motion commands are
                // compared, in order.
                TestMachine.ExpectCommands(mark, c => !c.StartsWith(":G", StringComparison.Ordinal),
                    ":RS#", ":Mn#", ":Qn#", ":RC#", ":Mw#", ":RC#", ":Qw#", ":Me#", ":Qe#", ":RG#", ":Ms#", ":Qs#");
                TestMachine.Settle();
                // About one second north at 2 degrees per second from 0 gives roughly 2 degrees.
                // The brief south move at guide rate, about 0.002 degrees per second, barely
                // registers.
                Assert.InRange(driver.Declination, 1.5, 2.5);
                Assert.Throws<InvalidValueException>(() => driver.MoveAxis(TelescopeAxes.axisPrimary, 8.5));
                Assert.Throws<InvalidValueException>(() => driver.Action("MoveAxis", "az,1"));
            }
        }

        [Fact]
        public void PulseGuideMovesForItsDurationAndRefusesASecondPulse()
        {
            using (Driver driver = TestMachine.Connect())
            {
                // 0.004 degrees per second is close to the sidereal rate of 15.041 arc-seconds per
                // second, about 0.0042.
                driver.GuideRateDeclination = 0.004;
                Assert.Equal(0.004, driver.GuideRateDeclination);
                Assert.Throws<InvalidValueException>(() => driver.GuideRateRightAscension = 9);
                int mark = TestMachine.Mark();
                driver.PulseGuide(GuideDirections.guideWest, 700);
                Assert.True(driver.IsPulseGuiding);
                // A second pulse during the 700 ms west pulse is refused rather than queued.
                Assert.Throws<InvalidOperationException>(() => driver.PulseGuide(GuideDirections.guideNorth, 100));
                TestMachine.WaitFor(() => !driver.IsPulseGuiding, "pulse end", 3000);
                // A guide pulse sets the guide rate, starts the move and stops it once its
                // duration has passed.
                TestMachine.ExpectCommands(mark, c => !c.StartsWith(":G", StringComparison.Ordinal), ":RG#", ":Mw#", ":Qw#");
            }
        }

        [Fact]
        public void TrackingAndItsRateReachTheMount()
        {
            using (Driver driver = TestMachine.Connect())
            {
                // ASCOM numbers the drive rates sidereal 0, lunar 1, solar 2. The tracking-rates
                // collection is indexed from 1, so index 2 is its second entry, lunar.
                Assert.Equal(new[] { 0, 1, 2 }, driver.TrackingRates.Cast<DriveRates>().Select(rate => (int)rate));
                Assert.Equal(DriveRates.driveLunar, driver.TrackingRates[2]);
                int mark = TestMachine.Mark();
                driver.Tracking = false;
                Assert.False(driver.Tracking);
                driver.TrackingRate = DriveRates.driveSolar;
                driver.Tracking = true;
                Assert.True(driver.Tracking);
                // The panel copies the server's tracking flag into the driver every second; one
                // copied just before tracking came on could still land after it.
                Thread.Sleep(1500);
                driver.TrackingRate = DriveRates.driveLunar;
                driver.TrackingRate = DriveRates.driveSidereal;
                TestMachine.ExpectCommands(mark, c => c.StartsWith(":T", StringComparison.Ordinal), ":Td#", ":Te#", ":TS#", ":TL#", ":TQ#");
            }
        }

        [Fact]
        public void FindHomeSlewsToTheHomePosition()
        {
            using (Driver driver = TestMachine.Connect())
            {
                driver.SyncToCoordinates(TestMachine.Visible(driver, 1.0), 10);
                driver.FindHome();
                // AtHome already reads true while the home slew is still running.
                Assert.True(driver.AtHome);
                Assert.True(driver.Slewing);
                TestMachine.WaitFor(() => !driver.Slewing, "home slew end");
                TestMachine.Settle();
                Assert.Equal(90.0, driver.Declination, 3);
                driver.MoveAxis(TelescopeAxes.axisPrimary, 0);
                driver.SyncToCoordinates(TestMachine.Visible(driver, 1.0), 10);
                // A sync away from home clears AtHome.
                Assert.False(driver.AtHome);
            }
        }

        [Fact]
        public void SiteAndTimeAreSentToTheMount()
        {
            using (Driver driver = TestMachine.Connect())
            {
                int mark = TestMachine.Mark();
                // -33.5 degrees is sent as -33*30.
                driver.SiteLatitude = -33.5;
                // A longitude of -70.25 (east-positive) is 70.25 west, and the protocol's
                // west-positive form gives +070*15.
                driver.SiteLongitude = -70.25;
                driver.SiteElevation = 520;
                Assert.Equal(520, driver.SiteElevation);
                Assert.Throws<InvalidValueException>(() => driver.SiteLatitude = 91);
                DateTime utc = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
                driver.UTCDate = utc;
                DateTime local = utc.ToLocalTime();
                TimeZoneInfo zone = TimeZoneInfo.Local;
                // Date and time reach the mount in local standard time. With a one-hour daylight
                // shift, 07:06:07 local daylight time is expected as 06:06:07.
                DateTime standard = zone.IsDaylightSavingTime(local) ? local - (zone.GetUtcOffset(local) - zone.BaseUtcOffset) : local;
                TestMachine.ExpectCommand(mark, c => c == ":SC" + standard.ToString("MM/dd/yy") + "#", "the date at the mount");
                Assert.Contains(":St -33*30#", TestMachine.Commands(mark));
                Assert.Contains(":Sg +070*15#", TestMachine.Commands(mark));
                Assert.Contains(":SL" + standard.ToString("HH:mm:ss") + "#", TestMachine.Commands(mark));
                Assert.Contains(TestMachine.Commands(mark), c => c.StartsWith(":SG", StringComparison.Ordinal));
                // These values put back the site of latitude 35 and longitude 135 that the connect
                // test expects, plus the current time.
                driver.SiteLatitude = 35;
                driver.SiteLongitude = 135;
                driver.UTCDate = DateTime.UtcNow;

                // Set while disconnected, the site waits for the next connect's startup sync.
                driver.Connected = false;
                driver.SiteLatitude = -12.5;
                driver.SiteLongitude = 20;
                mark = TestMachine.Mark();
                driver.Connected = true;
                // Latitude -12.5 goes out as -12*30, and 20 degrees east goes out as -020*00 in
                // the protocol's west-positive form.
                TestMachine.ExpectCommand(mark, c => c == ":Sg -020*00#", "the pending longitude at connect");
                Assert.Contains(":St -12*30#", TestMachine.Commands(mark));
                Assert.Equal(-12.5, driver.SiteLatitude);
            }
        }

        [Fact]
        public void RawCommandsReachTheMountWithTheBacklashReplacement()
        {
            using (Driver driver = TestMachine.Connect())
            {
                // With raw true the command goes out as written; with raw false the driver adds
                // the missing trailing '#'.
                Assert.True(driver.CommandBool(":$BD7#", true));
                Assert.Equal("7", driver.CommandString(":$BD", false));
                Assert.True(driver.CommandBool(":$BR3", false));
                Assert.Equal("3", driver.CommandString(":$BR#", true));
                Assert.Matches(@"^\d\d:\d\d:\d\d$", driver.CommandString(":GS#", true));
                int mark = TestMachine.Mark();
                driver.CommandBlind(":Td", false);
                // The tracking flag follows a raw tracking command at once.
                Assert.False(driver.Tracking);
                driver.CommandBlind(":Te#", true);
                Assert.True(driver.Tracking);
                TestMachine.ExpectCommands(mark, c => c.StartsWith(":T", StringComparison.Ordinal), ":Td#", ":Te#");
            }
        }

        [Fact]
        public void IdentityAndCapabilitiesAnswerWithoutAConnection()
        {
            using (Driver driver = new Driver())
            {
                Assert.Equal("ObvaNex ASCOM Telescope", driver.Description);
                Assert.Equal("ObvaNex ASCOM", driver.Name);
                Assert.Equal("12.1.4", driver.DriverVersion);
                Assert.Contains("ObvaNex", driver.DriverInfo);
                Assert.Equal(3, driver.InterfaceVersion);
                // Only Connect and Disconnect are listed, though Action also handles
                // Class_Terminate and MoveAxis.
                Assert.Equal(new object[] { "Connect", "Disconnect" }, driver.SupportedActions.ToArray());
                Assert.True(driver.CanSlewAsync && driver.CanSync && driver.CanPulseGuide && driver.CanFindHome && driver.CanSetTracking);
                Assert.False(driver.CanPark || driver.CanSlewAltAz || driver.CanSetPierSide || driver.CanUnpark);
                Assert.Equal(AlignmentModes.algGermanPolar, driver.AlignmentMode);
                Assert.Equal(EquatorialCoordinateType.equTopocentric, driver.EquatorialSystem);
                // Properties and methods the driver lacks throw the specific not-implemented
                // exceptions, all of which derive from DriverException.
                Assert.Throws<PropertyNotImplementedException>(() => driver.FocalLength);
                Assert.Throws<PropertyNotImplementedException>(() => driver.SideOfPier = PierSide.pierEast);
                Assert.Throws<MethodNotImplementedException>(() => driver.Park());
                Assert.Throws<MethodNotImplementedException>(() => driver.SlewToAltAz(10, 10));
                Assert.Throws<ActionNotImplementedException>(() => driver.Action("Dance", string.Empty));
            }
        }

        [Fact]
        public void TenIdleSecondsDisconnectAndClosePanel()
        {
            using (Driver driver = TestMachine.Connect())
            {
                TestMachine.WaitFor(() => Application.OpenForms.OfType<Form>().Any(f => f.Text == "ObvaNex ASCOM Control Panel"), "panel");
                // Still connected after nine idle seconds, the driver must then drop the link
                // within four more. This puts the idle timeout between 9 and 13 seconds.
                Thread.Sleep(9000);
                Assert.True(driver.Connected);
                TestMachine.WaitFor(() => !driver.Connected, "idle disconnect", 4000);
                TestMachine.WaitFor(() => !Application.OpenForms.OfType<Form>().Any(f => f.Text == "ObvaNex ASCOM Control Panel"), "panel closed");
            }
        }
    }
}
