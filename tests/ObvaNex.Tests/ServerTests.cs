/*
 * The server's jobs and rules through the drivers that share it, and the mount link's reconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASCOM.GarvoTia.Telescope;
using Xunit;

namespace ObvaNex.Tests
{
    [Collection("Machine")]
    public sealed class ServerTests
    {
        /// <summary>
        /// Counts the lines in the mount's log since the mark that exactly equal the given text.
        /// </summary>
        private static int Count(int mark, string line)
        {
            return TestMachine.MountLog(mark).Count(l => l == line);
        }

        [Fact]
        public void ClientsShareOneLinkThatCloseOfTheSecondLeavesOpenAndTheLastEnds()
        {
            int mark = TestMachine.Mark();
            using (Driver first = TestMachine.Connect())
            using (Driver second = TestMachine.Connect())
            {
                // Modulo 24 keeps the RA within 0 to 24 hours; for example, a sidereal time of
                // 23.5 gives 0.5.
                second.SyncToCoordinates((second.SiderealTime + 1) % 24, 5.5);
                int afterSecond = TestMachine.Mark();
                second.Connected = false;
                TestMachine.Settle();
                // The first driver reading the second driver's sync, to 3 decimals, shows that
                // both use one mount link.
                Assert.Equal(5.5, first.Declination, 3);
                Assert.True(first.Connected);
                Assert.Equal(0, Count(afterSecond, "Client disconnected."));
                // One connect since the mark, though two drivers connected, means the mount saw a
                // single link.
                Assert.Equal(1, Count(mark, "Client connected."));

                first.Connected = false;
                // Closing the last driver closes the link, and the server then exits within 5000.
                TestMachine.WaitFor(() => Count(afterSecond, "Client disconnected.") == 1, "link close");
                TestMachine.WaitFor(() => !TestMachine.ServerRunning(), "server exit", 5000);
            }
        }

        [Fact]
        public void DriversInSeveralProcessesShareTheServerAndTheLink()
        {
            int mark = TestMachine.Mark();
            using (Driver driver = TestMachine.Connect())
            {
                var output = new List<string>();
                var client = TestMachine.Start(Path.Combine(TestMachine.OutputFolder, "ObvaNex.ExampleClient.exe"), string.Empty, (sender, e) =>
                {
                    // e.Data is null at end of stream, so an empty line is stored instead.
                    lock (output) { output.Add(e.Data ?? string.Empty); }
                });
                client.StandardInput.WriteLine("Connected=true");
                // The invariant culture writes the RA with a "." decimal point whatever the
                // machine's locale.
                client.StandardInput.WriteLine("SyncToCoordinates " + ((driver.SiderealTime + 2) % 24).ToString(System.Globalization.CultureInfo.InvariantCulture) + " -7.25");
                client.StandardInput.WriteLine("Connected");
                TestMachine.WaitFor(() => { lock (output) { return output.Contains("Connected -> True"); } }, "example client session");
                TestMachine.Settle();
                // The sync sent from the other process shows up in this process's driver, so both
                // share the one mount.
                Assert.Equal(-7.25, driver.Declination, 3);
                // Closing standard input should make the client exit, as WaitForExit(15000)
                // checks.
                client.StandardInput.Close();
                Assert.True(client.WaitForExit(15000));
                Assert.Equal(1, Count(mark, "Client connected."));
                // With one driver still connected, the link stays open after the other process
                // leaves.
                Assert.Equal(0, Count(mark, "Client disconnected."));
                Assert.True(driver.Connected);
            }
        }

        [Fact]
        public void TheMountLinkReconnectsAfterTheMountDropsIt()
        {
            TestMachine.UseProfile("IP", "COM1", "127.0.0.1");
            // The connection is opened directly from the profile, with no server in between.
            using (Lx200Connection link = new Lx200Connection())
            {
                link.Open(ProfileSettings.Load());
                Assert.Matches(@"^\d\d:\d\d:\d\d$", link.Query(":GR#"));
                TestMachine.StopMount();
                TestMachine.StartMount();
                Assert.Equal("+90\u00df00:00", link.Query(":GD#"));
                link.SetTargetDeclination(-45.5);
                link.Query(":CM#");
                // -45.5 degrees reads back as 45 degrees and 30 minutes after the :CM# sync.
                Assert.Equal("-45\u00df30:00", link.Query(":GD#"));
            }
        }
    }
}
