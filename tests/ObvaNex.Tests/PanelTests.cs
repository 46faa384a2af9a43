/*
 * The control panel, the sound cues, the lost-link notice and the setup dialog around a session,
 * through the driver and the panel it opens, with the mount stand-in and the sound stand-in's record
 * as evidence. The panel's buttons are pressed on the panel's own thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.GarvoTia.Telescope;
using Xunit;

namespace ObvaNex.Tests
{
    [Collection("Machine")]
    public sealed class PanelTests
    {
        private static readonly string SoundRecord = Path.Combine(TestMachine.Folder, "mci.log");

        /// <summary>
        /// Waits for a visible panel, then returns it; Single throws if two are visible at once, so
        /// the tests rely on there being one panel shared by every driver.
        /// </summary>
        private static ControlPanelForm Panel()
        {
            TestMachine.WaitFor(() => Application.OpenForms.OfType<ControlPanelForm>().Any(f => f.Visible), "control panel");
            return Application.OpenForms.OfType<ControlPanelForm>().Single(f => f.Visible);
        }

        /// <summary>
        /// Counts hidden panels too, so a false result means every panel form has left
        /// Application.OpenForms.
        /// </summary>
        private static bool PanelOpen()
        {
            return Application.OpenForms.OfType<ControlPanelForm>().Any();
        }

        /// <summary>
        /// Reads a private instance field of the panel by reflection; a wrong name makes GetField
        /// return null and the call throw, and a wrong T makes the cast throw.
        /// </summary>
        private static T Field<T>(ControlPanelForm panel, string name)
        {
            return (T)typeof(ControlPanelForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
        }

        /// <summary>
        /// Invoke runs the read on the panel's thread and blocks until the text comes back.
        /// </summary>
        private static string Text(ControlPanelForm panel, string label)
        {
            return (string)panel.Invoke((Func<string>)(() => Field<Label>(panel, label).Text));
        }

        /// <summary>
        /// Searches by caption, checking direct children first and then recursing into each child
        /// in order; it returns null when nothing matches.
        /// </summary>
        private static Button Button(Control parent, string text)
        {
            return parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
                ?? parent.Controls.Cast<Control>().Select(c => Button(c, text)).FirstOrDefault(b => b != null);
        }

        /// <summary>
        /// Invoke returns only after the click handler has finished, so a readout can be checked
        /// straight after; a handler that opens a modal box would block here, which is why Home
        /// uses BeginInvoke.
        /// </summary>
        private static void Click(ControlPanelForm panel, Button button)
        {
            panel.Invoke((Action)button.PerformClick);
        }

        /// <summary>
        /// Holds a direction key down as a mouse would, or lets it go.
        /// </summary>
        private static void Hold(ControlPanelForm panel, string key, bool down)
        {
            Button button = Button(panel, key);
            // OnMouseDown and OnMouseUp are protected on Control, so reflection reaches them;
            // PerformClick gives only a click, but a direction key needs a press and a separate
            // release.
            MethodInfo handler = typeof(Control).GetMethod(down ? "OnMouseDown" : "OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance);
            // Left button, one click, at point (5,5) inside the button, with zero wheel delta,
            // raised on the panel's thread.
            panel.Invoke((Action)(() => handler.Invoke(button, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) })));
        }

        /// <summary>
        /// Presses HOME and answers its question.
        /// </summary>
        private static void Home(ControlPanelForm panel, DialogResult answer)
        {
            bool asked = false;
            // BeginInvoke does not wait, so the test thread is free while the modal HOME question
            // is open; it waits on the asked flag instead.
            panel.BeginInvoke((Action)(() =>
            {
                // The handler is registered before the click so it catches the question; the
                // predicate skips the panel itself, and setting DialogResult closes the modal box
                // with that answer.
                TestMachine.WhenShown<Form>(box => { asked = true; box.DialogResult = answer; }, box => !(box is ControlPanelForm));
                Button(panel, "HOME").PerformClick();
            }));
            TestMachine.WaitFor(() => asked, "HOME question");
        }

        /// <summary>
        /// A count of the record's lines, or 0 if the file is missing; Played skips this many
        /// lines, so it sees only cues played after the mark.
        /// </summary>
        private static int SoundMark()
        {
            return File.Exists(SoundRecord) ? File.ReadAllLines(SoundRecord).Length : 0;
        }

        private static string[] Played(int mark)
        {
            // For example, a line "play GarvoTiaSync" gives "GarvoTiaSync"; lines of any other
            // kind are ignored.
            return File.Exists(SoundRecord)
                ? File.ReadAllLines(SoundRecord).Skip(mark).Where(line => line.StartsWith("play ", StringComparison.Ordinal)).Select(line => line.Split(' ')[1]).ToArray()
                : new string[0];
        }

        private static void WaitForCue(int mark, string cue, int times = 1)
        {
            // The "GarvoTia" prefix is added here, and times counts plays since the mark, so a
            // second Slewing needs two plays after the same mark.
            TestMachine.WaitFor(() => Played(mark).Count(c => c == "GarvoTia" + cue) >= times, cue + " cue", 12000);
        }

        [Fact]
        public void PanelShowsTheMountAndItsButtonsReachIt()
        {
            using (Driver driver = TestMachine.Connect())
            {
                ControlPanelForm panel = Panel();
                // -12.5 degrees is 12 degrees and 30 minutes, so the panel should show "-12:30".
                driver.SyncToCoordinates(TestMachine.Visible(driver, 1.0), -12.5);
                TestMachine.WaitFor(() => Text(panel, "decValue") == "-12:30", "DEC readout", 6000);
                Assert.Equal("1", Text(panel, "panelNumberLabel"));

                // Marks the mount's command log so that ExpectCommands checks only what the
                // buttons send from here on.
                int mark = TestMachine.Mark();
                Hold(panel, "N", true);
                // The key is held for 300 ms so that the move command and the stop command are
                // sent as two separate commands.
                Thread.Sleep(300);
                Hold(panel, "N", false);
                Click(panel, Button(panel, "24x"));
                Assert.Equal("24x", Text(panel, "speedStatus"));
                Click(panel, Button(panel, "Moon"));
                Click(panel, Button(panel, "Sidereal"));
                Click(panel, Button(panel, "Sun"));
                // Answering No must send nothing to the mount, so the expected list holds a single
                // :hC#, from the Yes answer.
                Home(panel, DialogResult.No);
                TestMachine.WaitFor(() => Text(panel, "mountStatus") == "HOME canceled", "HOME canceled");
                Home(panel, DialogResult.Yes);
                TestMachine.WaitFor(() => TestMachine.Commands(mark).Contains(":hC#"), "HOME at the mount");
                Click(panel, Button(panel, "STOP"));
                Click(panel, Field<Button>(panel, "trackToggleButton"));
                Assert.Equal("OFF", Text(panel, "trackingStatus"));
                // The panel's refresh keeps sending :G queries, so these are filtered out, leaving
                // the button commands to compare in order.
                TestMachine.ExpectCommands(mark, c => !c.StartsWith(":G", StringComparison.Ordinal),
                    ":RG#", ":Mn#", ":Qn#", ":RM#", ":TL#", ":TQ#", ":TS#", ":hC#", ":Q#", ":Td#");
                Assert.False(driver.Tracking);

                // Sound off must show on the driver property and on the static SoundNotifier; the
                // second click turns it back on so later tests still hear cues.
                Click(panel, Field<Button>(panel, "soundToggleButton"));
                Assert.False(driver.ControlPanelSoundEnabled);
                Assert.False(SoundNotifier.Enabled);
                Click(panel, Field<Button>(panel, "soundToggleButton"));
                Assert.True(driver.ControlPanelSoundEnabled);

                // With no other driver connected, disconnecting closes the panel.
                driver.Connected = false;
                TestMachine.WaitFor(() => !PanelOpen(), "panel closed");
            }
        }

        [Fact]
        public void ThePanelPassesToAnotherConnectedDriverOnDisconnect()
        {
            using (Driver first = TestMachine.Connect())
            using (Driver second = TestMachine.Connect())
            {
                ControlPanelForm panel = Panel();
                // The panel survives the first disconnect, and its weak driver reference now
                // points to the second driver, which still drives the readouts.
                first.Connected = false;
                Assert.True(PanelOpen());
                Assert.Same(second, Field<WeakReference>(panel, "driverReference").Target);
                second.SyncToCoordinates(TestMachine.Visible(second, 1.0), 33.25);
                // 33.25 degrees is 33 degrees and 15 minutes, shown with an explicit plus sign.
                TestMachine.WaitFor(() => Text(panel, "decValue") == "+33:15", "DEC readout", 6000);
                second.Connected = false;
                TestMachine.WaitFor(() => !PanelOpen(), "panel closed");
            }
        }

        [Fact]
        public void SoundCuesFollowTheSessionAndStopWhenSoundIsOff()
        {
            int mark = SoundMark();
            using (Driver stranger = new Driver())
            {
                TestMachine.UseProfile("IP", "COM1", "127.0.0.2");
                Assert.Throws<DriverException>(() => stranger.Connected = true);
            }
            using (Driver driver = TestMachine.Connect())
            {
                WaitForCue(mark, "Connect");
                driver.SyncToCoordinates(TestMachine.Visible(driver, 1.0), 0);
                driver.Tracking = false;
                driver.Tracking = true;
                driver.Tracking = false;
                driver.Tracking = true;
                WaitForCue(mark, "TrackOn", 2);
                string[] played = Played(mark);
                // Only the first three cues are fixed in order; a TrackOff must appear somewhere,
                // but its place is not pinned.
                Assert.Equal(new[] { "GarvoTiaConnect", "GarvoTiaSync", "GarvoTiaTrackOn" }, played.Take(3));
                Assert.Contains("GarvoTiaTrackOff", played);

                driver.SlewToCoordinatesAsync(TestMachine.Visible(driver, -1.0), 80);
                WaitForCue(mark, "Slewing");
                WaitForCue(mark, "SlewEnd");
                // A second slew, then an abort; Slewing now needs two plays since the mark, and
                // the abort should give SlewStop.
                driver.SlewToCoordinatesAsync(TestMachine.Visible(driver, 1.0), 0);
                WaitForCue(mark, "Slewing", 2);
                driver.AbortSlew();
                WaitForCue(mark, "SlewStop");
                driver.FindHome();
                WaitForCue(mark, "Home");
                WaitForCue(mark, "HomeEnd");

                ControlPanelForm panel = Panel();
                Click(panel, Field<Button>(panel, "soundToggleButton"));
                // A fresh mark taken after the sound is turned off, so only what plays while sound
                // is off is checked.
                int quiet = SoundMark();
                driver.SyncToCoordinates(TestMachine.Visible(driver, 1.0), 0);
                Assert.Empty(Played(quiet));
                Click(panel, Field<Button>(panel, "soundToggleButton"));
            }
            // Disposing the connected driver ends the session, which must play Disconnect.
            WaitForCue(mark, "Disconnect");
            Assert.DoesNotContain("GarvoTiaConnectionFailed", Played(mark));
        }

        [Fact]
        public void AServerThatStopsAnsweringEndsTheSessionWithOneNotice()
        {
            using (Driver driver = TestMachine.Connect())
            {
                Panel();
                string server = TestMachine.ServerProcesses().Single();
                // SIGSTOP freezes the server without ending it, so requests to it go unanswered
                // instead of failing at once.
                Process.Start("kill", "-STOP " + server).WaitForExit();
                try
                {
                    // The panel's next refresh waits on the stopped server until the driver's
                    // timeout, while the client goes on polling as a planetarium does.
                    Thread.Sleep(2500);
                    Stopwatch watch = Stopwatch.StartNew();
                    // Polls Declination every 500 ms and swallows DriverException until the driver
                    // reports itself disconnected, with a 30000 limit on the wait.
                    TestMachine.WaitFor(() =>
                    {
                        try { driver.Declination.ToString(); } catch (DriverException) { }
                        Thread.Sleep(500);
                        return !driver.Connected;
                    }, "session end", 30000);
                    // Timed from after the 2500 ms sleep: the session must end between 9 and 20
                    // seconds later.
                    Assert.InRange(watch.ElapsedMilliseconds, 9000, 20000);
                    // Found by type name, since the notice's type is not referenced here.
                    Func<Form[]> notices = () => Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name == "ConnectionLostNotificationForm").ToArray();
                    // Many failed polls and the panel's refresh must together yield exactly one
                    // notice.
                    TestMachine.WaitFor(() => notices().Length == 1, "lost-link notice");
                    TestMachine.WaitFor(() => !PanelOpen(), "panel closed");
                    Assert.Throws<NotConnectedException>(() => driver.Declination);
                    TestMachine.WaitFor(() => notices().Length == 0, "notice closing itself", 8000);
                }
                finally
                {
                    // The frozen server is killed in finally, so it is gone even when an assertion
                    // above fails.
                    Process.Start("kill", "-KILL " + server).WaitForExit();
                }
            }
        }

        [Fact]
        public void SetupDialogRefusesWhileConnectedAndWorksAfterASession()
        {
            // The dialogs are modal, so they are opened on a UI thread given by TestMachine.
            TestMachine.OnUiThread(() =>
            {
                using (Driver driver = new Driver())
                {
                    // Registered before SetupDialog because the call blocks while the dialog is
                    // open; this first open happens while disconnected and is canceled.
                    TestMachine.WhenShown<SetupDialogForm>(form => form.CancelButton.PerformClick());
                    driver.SetupDialog();
                    TestMachine.UseProfile("IP", "COM1", "127.0.0.1");
                    driver.Connected = true;
                    string refusal = null;
                    // While connected, SetupDialog shows a box instead of the setup form; its
                    // caption is saved in refusal, and OK closes it.
                    TestMachine.WhenShown<Form>(box => { refusal = box.Text; box.DialogResult = DialogResult.OK; }, box => !(box is ControlPanelForm));
                    driver.SetupDialog();
                    Assert.Equal("ObvaNex ASCOM", refusal);
                    driver.Connected = false;

                    TestMachine.WhenShown<SetupDialogForm>(form =>
                    {
                        // A decimal is passed because Fill casts the value to decimal for a
                        // NumericUpDown.
                        SetupDialogTests.Fill(form, "writeTimeoutBox", 3100m);
                        form.AcceptButton.PerformClick();
                    });
                    driver.SetupDialog();
                    Assert.Equal(3100, ProfileSettings.Load().WriteTimeout);
                }
            });
        }
    }
}
