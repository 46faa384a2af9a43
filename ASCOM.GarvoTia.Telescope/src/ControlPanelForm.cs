/*
 * Builds one dark-themed window that shows a mount's coordinates and status and sends direction,
 * speed, tracking-rate, home, stop, tracking and sound commands to a driver it holds only through
 * a weak reference. A one-second timer pulls a snapshot from the driver and rewrites every label.
 * Every command button goes through ExecuteCommand, which checks that the driver is present and
 * connected, runs the call and then refreshes at once. Static lists, a reservation counter and a
 * named mutex, all guarded by one lock, keep a single panel per process. Closing runs two cleanup
 * stages that each run only once, and a reconnecting driver can be attached to a panel that is
 * still open instead of building a new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ASCOM.GarvoTia.Telescope
{
    /// <summary>
    /// Instances register themselves in the static lists from the constructor and remove themselves
    /// in the closed-stage cleanup, so the lists and the mutex follow the lifetime of the windows.
    /// </summary>
    internal sealed class ControlPanelForm : Form
    {
        /// <summary>
        /// Guards openPanels, knownPanels, openingPanelCount and the two mutex fields; every static
        /// member that reads or changes them runs inside this lock.
        /// </summary>
        private static readonly object openPanelsLock = new object();

        /// <summary>
        /// Panels that can still be used; pruning drops any panel that is disposed or has started
        /// either cleanup stage. While this list is non-empty, TryReserveOpenPanel refuses and the
        /// mutex stays held.
        /// </summary>
        private static readonly List<ControlPanelForm> openPanels = new List<ControlPanelForm>();

        /// <summary>
        /// Every registered panel until its closed-stage cleanup or disposal;
        /// ResetPanelReservationForReconnect does not clear it, so CloseOpenPanelsForProcess can
        /// still reach panels dropped from openPanels.
        /// </summary>
        private static readonly List<ControlPanelForm> knownPanels = new List<ControlPanelForm>();

        /// <summary>
        /// Named mutex held while any panel is open or reserved; it lives in the session-local
        /// namespace, so a second process in the same session cannot claim a panel at the same
        /// time.
        /// </summary>
        private static Mutex processPanelMutex;

        /// <summary>
        /// Tracks ownership separately from the handle, so claiming again in this process returns
        /// true at once and releasing twice does nothing.
        /// </summary>
        private static bool processPanelMutexOwned;

        /// <summary>
        /// Reservations handed out by TryReserveOpenPanel and not yet returned; for mutex release a
        /// reservation counts the same as an open panel.
        /// </summary>
        private static int openingPanelCount;

        /// <summary>
        /// Eight frames drawn once and shared by all instances; trackAnimationTimer cycles through
        /// them while tracking is shown as on.
        /// </summary>
        private static readonly Image[] TrackRunningIcons = CreateTrackAnimationFrames();

        /// <summary>
        /// The off icon is the same drawing fixed at 90 degrees, with the dot removed and a red
        /// slash added.
        /// </summary>
        private static readonly Image TrackOffIcon = CreateTrackIcon(true, 90);

        /// <summary>
        /// Sound icons are drawn once per process and only swapped onto the button, never disposed.
        /// </summary>
        private static readonly Image SoundOnIcon = CreateSoundIcon(false);

        private static readonly Image SoundOffIcon = CreateSoundIcon(true);
        /// <summary>
        /// Weak, so the panel does not keep the driver alive; Target turns null once the driver is
        /// collected, and AttachDriver points it at a new driver after a reconnect.
        /// </summary>
        private readonly WeakReference driverReference;

        /// <summary>
        /// A new 32-hex-digit id for each instance ("N" format has no dashes), used as the key for
        /// the driver's register, unregister and panel-number calls.
        /// </summary>
        private readonly string panelId;

        /// <summary>
        /// One-second poll; it drives UpdateReadouts, which is the only place the display is synced
        /// to the driver.
        /// </summary>
        private readonly Timer refreshTimer;

        /// <summary>
        /// 120 ms per frame, so eight frames make one full turn in about 0.96 seconds.
        /// </summary>
        private readonly Timer trackAnimationTimer;

        private readonly Label raValue;

        private readonly Label decValue;

        private readonly Label azValue;

        private readonly Label altValue;

        private readonly Label speedStatus;

        private readonly Label mountStatus;

        private readonly Label trackingStatus;

        private readonly ToolTip toolTip;

        private readonly Button soundToggleButton;

        private readonly Button trackToggleButton;

        private readonly Label panelNumberLabel;

        /// <summary>
        /// The tracking state as last shown; the toggle click inverts this value instead of asking
        /// the driver, and every refresh overwrites it from the snapshot.
        /// </summary>
        private bool displayedTrackingEnabled;

        /// <summary>
        /// Index into TrackRunningIcons; it is reset to 0 when tracking is shown as off, so the
        /// animation restarts from the first frame.
        /// </summary>
        private int trackAnimationFrame;

        private bool displayedSoundEnabled;

        /// <summary>
        /// Whether the driver last reported that this panel owns the sound output;
        /// UpdateSoundToolTip reads it.
        /// </summary>
        private bool displayedSoundOutputAvailable;

        /// <summary>
        /// Set when the closing stage starts; pruning and CanAttachDriver treat the panel as gone
        /// from that moment.
        /// </summary>
        private bool closingCleanupDone;

        /// <summary>
        /// Set when the closed stage starts; PruneKnownPanels drops a panel only after this is set
        /// or the form is disposed.
        /// </summary>
        private bool closedCleanupDone;

        public ControlPanelForm(Driver driver)
        {
            panelId = Guid.NewGuid().ToString("N");
            // Defaults until the first snapshot arrives: the track button starts on a running
            // frame, and CreateSoundToggleButton replaces the sound default with
            // SoundNotifier.Enabled.
            displayedTrackingEnabled = true;
            displayedSoundEnabled = true;
            displayedSoundOutputAvailable = true;

            // Every construction step is logged to a file, and logging errors are swallowed, so a
            // failed write never stops construction.
            Log("ControlPanelForm constructor started.");
            driverReference = new WeakReference(driver);

            Log("Creating tooltip.");
            toolTip = new ToolTip();

            Log("Configuring form.");
            Text = "ObvaNex ASCOM Control Panel";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            // Hides the title-bar control box, so the window normally closes through
            // CloseFromDriver or disposal, not a close button.
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = false;
            BackColor = Color.FromArgb(31, 34, 38);
            ForeColor = Color.WhiteSmoke;
            ClientSize = new Size(390, 680);

            Log("Creating root layout.");
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(8);
            // Fixed heights for six rows, with the tracking row taking the rest: 680 client height
            // minus 16 padding leaves 664, and the fixed rows use 152+134+66+88+68+28 = 536, so
            // the tracking row gets 128 pixels.
            root.RowCount = 7;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 152));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 134));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(root);

            Log("Creating coordinate panel.");
            // A 2x2 grid filled as (column, row): RA and DEC on the top row, AZ and ALT below;
            // each AddReadout returns the value label kept in a field for updates.
            TableLayoutPanel coordinatePanel = CreatePanelGrid(2, 2);
            raValue = AddReadout(coordinatePanel, "RA", 0, 0);
            decValue = AddReadout(coordinatePanel, "DEC", 1, 0);
            azValue = AddReadout(coordinatePanel, "AZ", 0, 1);
            altValue = AddReadout(coordinatePanel, "ALT", 1, 1);
            root.Controls.Add(coordinatePanel, 0, 0);

            Log("Creating direction panel.");
            // A compass layout in a 3x3 grid: N above the centre title, W and E beside it, S
            // below, the track toggle bottom-left and the sound toggle bottom-right; the two top
            // corners stay empty.
            TableLayoutPanel directionPanel = CreatePanelGrid(3, 3);
            directionPanel.Controls.Add(CreateDirectionButton("N", Lx200Connection.TelescopeDirection.North), 1, 0);
            directionPanel.Controls.Add(CreateDirectionButton("W", Lx200Connection.TelescopeDirection.West), 0, 1);
            directionPanel.Controls.Add(CreatePanelTitle("DIRECTION"), 1, 1);
            directionPanel.Controls.Add(CreateDirectionButton("E", Lx200Connection.TelescopeDirection.East), 2, 1);
            directionPanel.Controls.Add(CreateDirectionButton("S", Lx200Connection.TelescopeDirection.South), 1, 2);
            trackToggleButton = CreateTrackToggleButton();
            directionPanel.Controls.Add(trackToggleButton, 0, 2);
            soundToggleButton = CreateSoundToggleButton();
            directionPanel.Controls.Add(soundToggleButton, 2, 2);
            root.Controls.Add(directionPanel, 0, 1);

            Log("Creating speed panel.");
            // Five equal columns: the title, then the four speeds from slowest to fastest.
            TableLayoutPanel speedPanel = CreatePanelGrid(5, 1);
            speedPanel.Controls.Add(CreatePanelTitle("SPEED"), 0, 0);
            speedPanel.Controls.Add(CreateSpeedButton("Guide", Lx200Connection.Lx200Speed.Guide), 1, 0);
            speedPanel.Controls.Add(CreateSpeedButton("4x", Lx200Connection.Lx200Speed.FourX), 2, 0);
            speedPanel.Controls.Add(CreateSpeedButton("24x", Lx200Connection.Lx200Speed.TwentyFourX), 3, 0);
            speedPanel.Controls.Add(CreateSpeedButton("Slew", Lx200Connection.Lx200Speed.Slew), 4, 0);
            root.Controls.Add(speedPanel, 0, 2);

            Log("Creating status panel.");
            // Three status boxes side by side; mountStatus also receives command and error
            // messages through SetStatus.
            TableLayoutPanel statusPanel = CreatePanelGrid(3, 1);
            speedStatus = AddStatusBox(statusPanel, "SPEED STATUS", 0);
            mountStatus = AddStatusBox(statusPanel, "MOUNT STATUS", 1);
            trackingStatus = AddStatusBox(statusPanel, "TRACK STATUS", 2);
            root.Controls.Add(statusPanel, 0, 3);

            Log("Creating command panel.");
            TableLayoutPanel commandPanel = CreatePanelGrid(2, 1);
            commandPanel.Controls.Add(CreateCommandButton("HOME", HomeButton_Click, Color.FromArgb(70, 98, 130)), 0, 0);
            commandPanel.Controls.Add(CreateCommandButton("STOP", StopButton_Click, Color.FromArgb(150, 54, 45)), 1, 0);
            root.Controls.Add(commandPanel, 0, 4);

            Log("Creating tracking panel.");
            TableLayoutPanel trackingPanel = CreatePanelGrid(4, 1);
            // Replaces the four equal 25% columns from CreatePanelGrid with 28/20/32/20, which
            // still sum to 100 and give the Sidereal button the widest column.
            trackingPanel.ColumnStyles.Clear();
            trackingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            trackingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            trackingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            trackingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            trackingPanel.Controls.Add(CreatePanelTitle("TRACK RATE"), 0, 0);
            trackingPanel.Controls.Add(CreateTrackingButton("Moon", ASCOM.DeviceInterface.DriveRates.driveLunar), 1, 0);
            trackingPanel.Controls.Add(CreateTrackingButton("Sidereal", ASCOM.DeviceInterface.DriveRates.driveSidereal), 2, 0);
            trackingPanel.Controls.Add(CreateTrackingButton("Sun", ASCOM.DeviceInterface.DriveRates.driveSolar), 3, 0);
            root.Controls.Add(trackingPanel, 0, 5);

            Log("Creating footer panel.");
            TableLayoutPanel footerPanel = CreateFooterPanel();
            panelNumberLabel = CreatePanelNumberCaption();
            footerPanel.Controls.Add(panelNumberLabel, 0, 0);
            footerPanel.Controls.Add(CreateCreditCaption(), 1, 0);
            root.Controls.Add(footerPanel, 0, 6);

            // Windows Forms timers raise Tick on the UI thread, so the handlers can touch controls
            // without marshalling.
            refreshTimer = new Timer();
            refreshTimer.Interval = 1000;
            refreshTimer.Tick += RefreshTimer_Tick;
            trackAnimationTimer = new Timer();
            trackAnimationTimer.Interval = 120;
            trackAnimationTimer.Tick += TrackAnimationTimer_Tick;

            Log("Registering open panel.");
            SetStatus("Ready");
            // Adds this form to the static lists before the driver learns of it; construction does
            // not use up a reservation, which stays counted until ReleaseOpenPanelReservation or a
            // reconnect reset.
            RegisterOpenPanel(this);
            // Asks the driver for this panel's number and shows it in the footer; a result of 0 or
            // less leaves the footer empty.
            RegisterSharedPanel(driver);

            Log("Starting refresh timer.");
            // Started last, after every label and list entry exists, so the first tick, one second
            // later, finds a complete form.
            refreshTimer.Start();
            Log("ControlPanelForm constructor finished.");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Runs before the base class raises FormClosing; it stops the timers and hands back
            // sound output.
            CleanupClosingResources();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The closed stage unregisters the panel from the driver and the static lists, which
            // may release the process mutex.
            CleanupClosedResources();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Both stages also run from Dispose, for a form that is disposed without being closed;
            // their flags make them no-ops if the close events already ran them.
            if (disposing)
            {
                CleanupClosingResources();
                CleanupClosedResources();
            }

            base.Dispose(disposing);
        }

        private void CleanupClosingResources()
        {
            if (closingCleanupDone)
            {
                return;
            }

            // The flag is set before any work, so a second call from OnFormClosing, Dispose or
            // CloseFromDriver returns at once.
            closingCleanupDone = true;
            // Each timer is stopped before it is disposed, so no tick runs against controls that
            // are being torn down.
            refreshTimer.Stop();
            refreshTimer.Dispose();
            trackAnimationTimer.Stop();
            trackAnimationTimer.Dispose();
            toolTip.Dispose();

            // If the driver is already collected, there is nothing to release and only local
            // resources are freed.
            Driver driver = GetDriverOrNull();
            if (driver != null)
            {
                driver.ControlPanelReleaseSoundOutput();
            }
        }

        private void CleanupClosedResources()
        {
            if (closedCleanupDone)
            {
                return;
            }

            closedCleanupDone = true;
            // With a collected driver the unregister call is skipped, but the static lists are
            // still updated below.
            Driver driver = GetDriverOrNull();
            if (driver != null)
            {
                driver.ControlPanelUnregisterPanel(panelId);
            }

            UnregisterOpenPanel(this);
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateReadouts();
        }

        private void TrackAnimationTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops itself once tracking is shown as off or the button is gone, so one
            // start does not leave it running.
            if (!displayedTrackingEnabled || trackToggleButton.IsDisposed)
            {
                trackAnimationTimer.Stop();
                return;
            }

            // Wraps with the modulo: frame 7 becomes 0; each frame is turned a further 45 degrees,
            // so the line appears to spin.
            trackAnimationFrame = (trackAnimationFrame + 1) % TrackRunningIcons.Length;
            trackToggleButton.Image = TrackRunningIcons[trackAnimationFrame];
        }

        private void UpdateReadouts()
        {
            try
            {
                Driver driver;
                // A collected driver and a disconnected one look the same: placeholders in every
                // field.
                if (!TryGetDriver(out driver))
                {
                    ShowDisconnectedState();
                    return;
                }

                if (!driver.Connected)
                {
                    ShowDisconnectedState();
                    return;
                }

                // All labels come from one snapshot per tick, so the fields on screen always
                // belong to the same moment.
                ControlPanelSnapshot snapshot = driver.GetControlPanelSnapshot();
                raValue.Text = FormatHours(snapshot.RightAscension);
                decValue.Text = FormatDegrees(snapshot.Declination);
                azValue.Text = FormatDegrees(snapshot.Azimuth);
                altValue.Text = FormatDegrees(snapshot.Altitude);
                // Shows SLEW only when the mount is slewing and its status is GOTO, HOME or starts
                // with SLEW; for example, slewing with status "GOTO" shows SLEW, while any other
                // text goes through NormalizeStatusText.
                mountStatus.Text = ShouldShowSlewStatus(snapshot) ? "SLEW" : NormalizeStatusText(snapshot.StatusText);
                trackingStatus.Text = snapshot.TrackingEnabled ? "ON" : "OFF";
                speedStatus.Text = snapshot.SpeedText;
                // The driver's value replaces any state set by a toggle click, so the icon matches
                // the mount within one second.
                displayedTrackingEnabled = snapshot.TrackingEnabled;
                ApplyTrackIcon();
                UpdateTrackToolTip(trackToggleButton);

                // Only a panel that owns the sound output pushes the snapshot's sound setting into
                // SoundNotifier.Enabled; the icon follows the snapshot either way.
                bool soundOutputAvailable = driver.ControlPanelOwnsSoundOutput;
                if (soundOutputAvailable)
                {
                    SoundNotifier.Enabled = snapshot.SoundEnabled;
                }

                displayedSoundOutputAvailable = soundOutputAvailable;
                displayedSoundEnabled = snapshot.SoundEnabled;
                ApplySoundIcon();
                UpdateSoundToolTip(soundToggleButton);
                // The panel number is read again on every tick, so changes in the driver's
                // numbering show up within a second.
                UpdateSharedPanelNumber(driver);
            }
            catch (Exception exception)
            {
                // An exception while the driver is gone or disconnected is shown as the
                // disconnected state rather than as an error.
                Driver driver = GetDriverOrNull();
                if (driver == null || !driver.Connected)
                {
                    ShowDisconnectedState();
                    return;
                }

                // For a connected driver, the exception message ends up in the mount status box,
                // because SetStatus writes the same label.
                mountStatus.Text = "ERROR";
                SetStatus(exception.Message);
            }
        }

        private Control CreateDirectionButton(string text, Lx200Connection.TelescopeDirection direction)
        {
            // Press and hold: MouseDown starts moving in that direction, and MouseUp sends the
            // stop for that same direction.
            CenteredButton button = CreateCenteredButton(text, Color.FromArgb(63, 68, 76), 18);
            button.MouseDown += delegate
            {
                ExecuteCommand(delegate (Driver driver) { driver.ControlPanelMove(direction); }, "Moving " + text);
            };
            button.MouseUp += delegate
            {
                ExecuteCommand(delegate (Driver driver) { driver.ControlPanelStop(direction); }, "Stopped " + text);
            };
            // While the button holds mouse capture, leaving it also sends a stop, so dragging off
            // the button ends the move.
            button.MouseLeave += delegate
            {
                if (button.Capture)
                {
                    ExecuteCommand(delegate (Driver driver) { driver.ControlPanelStop(direction); }, "Stopped " + text);
                }
            };
            return button;
        }

        private Button CreateSpeedButton(string text, Lx200Connection.Lx200Speed speed)
        {
            // One click sets the speed; the button text is reused in the status message, for
            // example "Speed 4x".
            Button button = CreateButton(text, Color.FromArgb(50, 94, 86), 9.2f);
            button.Click += delegate
            {
                ExecuteCommand(delegate (Driver driver) { driver.ControlPanelSetSpeed(speed); }, "Speed " + text);
            };
            return button;
        }

        private Button CreateTrackingButton(string text, ASCOM.DeviceInterface.DriveRates rate)
        {
            // The rate is passed to the driver as an ASCOM DriveRates value; the status message
            // reuses the label, for example "Track Moon".
            Button button = CreateButton(text, Color.FromArgb(83, 76, 50), 8.6f);
            button.Click += delegate
            {
                ExecuteCommand(delegate (Driver driver) { driver.ControlPanelSetTrackingRate(rate); }, "Track " + text);
            };
            return button;
        }

        private Button CreateCommandButton(string text, EventHandler handler, Color backColor)
        {
            Button button = CreateButton(text, backColor, 14);
            // The caller's handler is wired directly, so HOME and STOP keep their own checks.
            button.Click += handler;
            return button;
        }

        private Button CreateTrackToggleButton()
        {
            Button button = CreateIconButton();
            // Starts on running frame 0 because displayedTrackingEnabled is set to true before
            // this call; the first refresh corrects it.
            button.Image = TrackRunningIcons[0];
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.Click += TrackToggleButton_Click;
            UpdateTrackToolTip(button);
            return button;
        }

        private void TrackToggleButton_Click(object sender, EventArgs e)
        {
            // The target is the inverse of the displayed state, not a fresh read from the driver.
            bool enableTracking = !displayedTrackingEnabled;
            ExecuteCommand(delegate (Driver driver) { driver.ControlPanelSetTrackingEnabled(enableTracking); },
                enableTracking ? "TRACK ON" : "TRACK OFF");
            // The local state and icon change at once, whatever the command's outcome; the next
            // refresh overwrites them from the snapshot.
            displayedTrackingEnabled = enableTracking;
            ApplyTrackIcon();
        }

        private void UpdateTrackToolTip(Control control)
        {
            toolTip.SetToolTip(control, displayedTrackingEnabled ? "Track on" : "Track off");
        }

        private Button CreateSoundToggleButton()
        {
            // The initial icon follows the current SoundNotifier setting rather than the
            // constructor default.
            displayedSoundEnabled = SoundNotifier.Enabled;
            Button button = CreateIconButton();
            button.Image = displayedSoundEnabled ? SoundOnIcon : SoundOffIcon;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.Click += SoundToggleButton_Click;
            UpdateSoundToolTip(button);
            return button;
        }

        private void SoundToggleButton_Click(object sender, EventArgs e)
        {
            Driver driver;
            // With no driver the click is ignored without any message.
            if (!TryGetDriver(out driver))
            {
                return;
            }

            bool enabled = !displayedSoundEnabled;
            driver.ControlPanelSetSoundEnabled(enabled);
            // Setting the sound may change which panel owns the output, so ownership is read again
            // after the call.
            displayedSoundOutputAvailable = driver.ControlPanelOwnsSoundOutput;
            displayedSoundEnabled = enabled;
            ApplySoundIcon();
            UpdateSoundToolTip(soundToggleButton);
            SetStatus(enabled ? "SOUND ON" : "SOUND OFF");
        }

        private void UpdateSoundToolTip(Control control)
        {
            if (!displayedSoundOutputAvailable)
            {
                toolTip.SetToolTip(control, displayedSoundEnabled ? "MP3 sound on" : "MP3 sound off");
                return;
            }

            toolTip.SetToolTip(control, displayedSoundEnabled ? "MP3 sound on" : "MP3 sound off");
        }

        private void ApplyTrackIcon()
        {
            // Called on every refresh, so the timer is started only when it is not already
            // running, and the current frame is kept.
            if (displayedTrackingEnabled)
            {
                trackToggleButton.Image = TrackRunningIcons[trackAnimationFrame];
                if (!trackAnimationTimer.Enabled)
                {
                    trackAnimationTimer.Start();
                }
            }
            else
            {
                // Off stops the timer and resets the frame, so turning tracking back on restarts
                // the spin from frame 0.
                trackAnimationTimer.Stop();
                trackAnimationFrame = 0;
                trackToggleButton.Image = TrackOffIcon;
            }
        }

        private void ApplySoundIcon()
        {
            soundToggleButton.Image = displayedSoundEnabled ? SoundOnIcon : SoundOffIcon;
        }

        private void HomeButton_Click(object sender, EventArgs e)
        {
            // Asks for confirmation with No as the default button (Button2), so pressing Enter
            // cancels the home move.
            if (MessageBox.Show(
                    this,
                    "Move telescope to HOME position?",
                    "ObvaNex ASCOM",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                SetStatus("HOME canceled");
                return;
            }

            ExecuteCommand(delegate (Driver driver) { driver.ControlPanelFindHome(); }, "HOME command sent");
        }

        private void StopButton_Click(object sender, EventArgs e)
        {
            // STOP asks for no confirmation, so it acts with one click.
            ExecuteCommand(delegate (Driver driver) { driver.ControlPanelStopAll(); }, "STOP command sent");
        }

        private static bool ShouldShowSlewStatus(ControlPanelSnapshot snapshot)
        {
            if (!snapshot.IsSlewing)
            {
                return false;
            }

            // A null status is treated as empty, which matches none of the three patterns, so a
            // slewing mount with no status text does not show SLEW.
            string status = snapshot.StatusText ?? string.Empty;
            return status.Equals("GOTO", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("HOME", StringComparison.OrdinalIgnoreCase) ||
                status.StartsWith("SLEW", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared path for every driver command: if the driver is missing or disconnected, the
        /// panel shows the disconnected state; otherwise it runs the action, writes the status and
        /// refreshes at once. Any exception, from the action or the refresh, becomes a status
        /// message.
        /// </summary>
        private void ExecuteCommand(Action<Driver> action, string status)
        {
            try
            {
                Driver driver;
                if (!TryGetDriver(out driver) || !driver.Connected)
                {
                    ShowDisconnectedState();
                    return;
                }

                action(driver);
                SetStatus(status);
                UpdateReadouts();
            }
            catch (Exception exception)
            {
                SetStatus(exception.Message);
            }
        }

        private void SetStatus(string text)
        {
            mountStatus.Text = NormalizeStatusText(text);
        }

        private static string NormalizeStatusText(string text)
        {
            // Null or blank text is returned unchanged, so a null status leaves the label empty.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Replaces the forms "Seadal" and "Sideral" with "Sidereal" anywhere in the text, for
            // example "Track Sideral" becomes "Track Sidereal".
            return text
                .Replace("Seadal", "Sidereal")
                .Replace("Sideral", "Sidereal");
        }

        private void RegisterSharedPanel(Driver driver)
        {
            int panelNumber = driver.ControlPanelRegisterPanel(panelId);
            // Only positive numbers are shown; the footer label starts empty and keeps its last
            // value otherwise.
            if (panelNumber > 0)
            {
                SetPanelNumber(panelNumber);
            }
        }

        private void UpdateSharedPanelNumber(Driver driver)
        {
            int panelNumber = driver.ControlPanelGetPanelNumber(panelId);
            if (panelNumber > 0)
            {
                SetPanelNumber(panelNumber);
            }
        }

        private Driver GetDriverOrNull()
        {
            // Null once the driver has been collected.
            return driverReference.Target as Driver;
        }

        private bool TryGetDriver(out Driver driver)
        {
            driver = GetDriverOrNull();
            return driver != null;
        }

        private void ShowDisconnectedState()
        {
            // RA gets a three-field placeholder to match the hh:mm:ss width of FormatHours; the
            // angles get two fields.
            raValue.Text = "--:--:--";
            decValue.Text = "--:--";
            azValue.Text = "--:--";
            altValue.Text = "--:--";
            speedStatus.Text = "Disconnected";
            mountStatus.Text = "Disconnected";
            trackingStatus.Text = "OFF";
            SetStatus("Disconnected");
        }

        internal static void CloseOpenPanelsForDriver(Driver driver)
        {
            ControlPanelForm[] panels;
            // The list is copied under the lock and the panels are closed outside it, since
            // closing runs UnregisterOpenPanel, which takes the same lock, on the UI thread.
            lock (openPanelsLock)
            {
                panels = openPanels.ToArray();
            }

            for (int i = 0; i < panels.Length; i++)
            {
                ControlPanelForm panel = panels[i];
                // Matches by reference, so only panels currently pointing at this exact driver
                // instance are closed.
                if (ReferenceEquals(panel.GetDriverOrNull(), driver))
                {
                    panel.CloseFromDriver();
                }
            }
        }

        internal static void CloseOpenPanelsForProcess()
        {
            ControlPanelForm[] panels;
            lock (openPanelsLock)
            {
                // Reads knownPanels rather than openPanels, so it also reaches panels that were
                // dropped from openPanels by a reconnect reset or by pruning while closing, until
                // their closed stage finishes.
                PruneKnownPanels();
                panels = knownPanels.ToArray();
            }

            for (int i = 0; i < panels.Length; i++)
            {
                panels[i].CloseFromDriver();
            }
        }

        internal static bool TryAttachOpenPanelToDriver(Driver driver, out ControlPanelForm panel)
        {
            panel = null;

            lock (openPanelsLock)
            {
                // Takes the first panel that can still accept a driver, then releases the lock
                // before AttachDriver, which may wait on the UI thread.
                PruneClosedOpenPanels();
                for (int i = 0; i < openPanels.Count; i++)
                {
                    if (openPanels[i].CanAttachDriver)
                    {
                        panel = openPanels[i];
                        break;
                    }
                }
            }

            if (panel == null)
            {
                return false;
            }

            return panel.AttachDriver(driver);
        }

        internal static bool TryReserveOpenPanel()
        {
            lock (openPanelsLock)
            {
                PruneClosedOpenPanels();
                // Refuses while any panel is open or reserved; for example, after one successful
                // call openingPanelCount is 1, so a second call returns false.
                if (openPanels.Count != 0 || openingPanelCount != 0)
                {
                    return false;
                }

                // The mutex is claimed before the counter goes up, so a failed claim leaves no
                // reservation behind.
                if (!TryClaimProcessPanelMutex())
                {
                    return false;
                }

                openingPanelCount++;
                return true;
            }
        }

        internal static void ResetPanelReservationForReconnect()
        {
            ControlPanelForm[] panels;
            lock (openPanelsLock)
            {
                // The list and counter are cleared and the mutex released before any panel is
                // closed, so a new reservation can succeed at once.
                panels = openPanels.ToArray();
                openPanels.Clear();
                openingPanelCount = 0;
                ReleaseProcessPanelMutex();
            }

            for (int i = 0; i < panels.Length; i++)
            {
                // Each close is tried separately, and its errors are swallowed, so one failing
                // panel does not stop the others.
                try
                {
                    if (!panels[i].IsDisposed)
                    {
                        panels[i].CloseFromDriver();
                    }
                }
                catch
                {
                }
            }
        }

        internal static void ReleaseOpenPanelReservation()
        {
            lock (openPanelsLock)
            {
                // The counter never goes below zero, so an extra release has no effect.
                if (openingPanelCount > 0)
                {
                    openingPanelCount--;
                }

                // For example, with the count at 1 and no panel registered, the count drops to 0
                // and the mutex is released; with a panel registered, the mutex is kept.
                if (openingPanelCount == 0 && openPanels.Count == 0)
                {
                    ReleaseProcessPanelMutex();
                }
            }
        }

        private bool AttachDriver(Driver driver)
        {
            try
            {
                // An early check off the UI thread; the delegate checks again because the form can
                // start closing before it runs.
                if (!CanAttachDriver)
                {
                    return false;
                }

                bool attached = false;
                Action attach = delegate ()
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    if (closingCleanupDone || closedCleanupDone)
                    {
                        return;
                    }

                    // Points the weak reference at the new driver, then registers again to get a
                    // number from it and tries to claim the sound output.
                    driverReference.Target = driver;
                    RegisterSharedPanel(driver);
                    driver.ControlPanelTryClaimSoundOutput();
                    attached = true;

                    if (!refreshTimer.Enabled)
                    {
                        refreshTimer.Start();
                    }

                    if (!Visible)
                    {
                        Show();
                    }

                    BringToFront();
                    SetStatus(driver.Connected ? "Ready" : "Disconnected");
                    UpdateReadouts();
                };

                // Invoke is synchronous, so attached holds the delegate's result when it is
                // returned below.
                if (InvokeRequired && IsHandleCreated)
                {
                    Invoke(attach);
                }
                else
                {
                    attach();
                }

                return attached;
            }
            catch
            {
                return false;
            }
        }

        private bool CanAttachDriver
        {
            // The handle must exist, so a form whose window was never created cannot take a
            // driver, and AttachDriver can always marshal to its thread.
            get { return !IsDisposed && IsHandleCreated && !closingCleanupDone && !closedCleanupDone; }
        }

        private static bool TryClaimProcessPanelMutex()
        {
            if (processPanelMutexOwned)
            {
                return true;
            }

            Mutex mutex = null;
            try
            {
                mutex = new Mutex(false, "Local\\GarvoTia.ControlPanel");
                try
                {
                    // A zero timeout makes this a non-blocking test; if another holder has the
                    // mutex, the handle is disposed and the claim fails.
                    if (!mutex.WaitOne(0, false))
                    {
                        mutex.Dispose();
                        return false;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // Ownership is obtained on the returned mutex instance.
                }

                // Reached on a normal acquire or an abandoned one; in both cases this thread now
                // owns the mutex.
                processPanelMutex = mutex;
                processPanelMutexOwned = true;
                return true;
            }
            catch
            {
                if (mutex != null)
                {
                    mutex.Dispose();
                }

                return false;
            }
        }

        private static void ReleaseProcessPanelMutex()
        {
            if (!processPanelMutexOwned || processPanelMutex == null)
            {
                return;
            }

            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that case is ignored here.
                processPanelMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            finally
            {
                // Runs whether or not the release succeeded, so the static state always returns to
                // "not owned".
                processPanelMutex.Dispose();
                processPanelMutex = null;
                processPanelMutexOwned = false;
            }
        }

        internal void CloseFromDriver()
        {
            // Created only when the close is posted to another thread, and disposed in the finally
            // block unless the wait timed out: then the late close still sets it.
            ManualResetEvent completed = null;
            try
            {
                if (IsDisposed)
                {
                    return;
                }

                Action closeAction = delegate ()
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    // The closing stage runs before Hide and Close, so the timers are stopped
                    // before the window goes away; Close then raises OnFormClosing, where the
                    // stage is already a no-op, and OnFormClosed.
                    CleanupClosingResources();
                    Hide();
                    Close();
                };

                if (InvokeRequired && IsHandleCreated)
                {
                    completed = new ManualResetEvent(false);
                    ManualResetEvent signal = completed;
                    // Posts the close to the UI thread, then waits at most one second for it to
                    // signal, so a busy UI thread cannot hold the caller for longer.
                    BeginInvoke((Action)delegate ()
                    {
                        try
                        {
                            closeAction();
                        }
                        finally
                        {
                            signal.Set();
                        }
                    });
                    if (!completed.WaitOne(1000))
                    {
                        completed = null;
                    }
                }
                else
                {
                    closeAction();
                }
            }
            catch
            {
            }
            finally
            {
                if (completed != null)
                {
                    completed.Dispose();
                }
            }
        }

        /// <summary>
        /// Splits space evenly: 3 columns get 33.33% each, 5 get 20%.
        /// </summary>
        private static TableLayoutPanel CreatePanelGrid(int columns, int rows)
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = columns;
            table.RowCount = rows;
            table.BackColor = Color.FromArgb(42, 46, 52);
            table.Padding = new Padding(5);
            table.Margin = new Padding(0, 0, 0, 6);

            for (int i = 0; i < columns; i++)
            {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            }

            for (int i = 0; i < rows; i++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            }

            return table;
        }

        private static Label AddReadout(TableLayoutPanel panel, string caption, int column, int row)
        {
            Panel container = CreateBox();
            TableLayoutPanel inner = new TableLayoutPanel();
            inner.Dock = DockStyle.Fill;
            inner.Margin = new Padding(0);
            inner.Padding = new Padding(0, 2, 0, 4);
            inner.BackColor = container.BackColor;
            inner.ColumnCount = 1;
            inner.RowCount = 2;
            // The caption row is fixed at 27 pixels and the value takes the rest, with a 34-pixel
            // minimum so the value text keeps its height.
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label captionLabel = CreateCaption(caption, 27, 10.8f);
            captionLabel.Dock = DockStyle.Fill;
            Label valueLabel = CreateValueLabel("--:--", 14.5f);
            valueLabel.Dock = DockStyle.Fill;
            valueLabel.MinimumSize = new Size(0, 34);
            inner.Controls.Add(captionLabel, 0, 0);
            inner.Controls.Add(valueLabel, 0, 1);
            container.Controls.Add(inner);
            panel.Controls.Add(container, column, row);
            // Only the value label is returned; the caption never changes after construction.
            return valueLabel;
        }

        private static Label AddStatusBox(TableLayoutPanel panel, string caption, int column)
        {
            Panel container = CreateBox();
            Label captionLabel = CreateCaption(caption, 24, 8.2f);
            Label valueLabel = CreateValueLabel("----", 11.5f);
            container.Controls.Add(captionLabel);
            container.Controls.Add(valueLabel);
            panel.Controls.Add(container, column, 0);
            return valueLabel;
        }

        private static Panel CreateBox()
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(2),
                BackColor = Color.FromArgb(18, 22, 24)
            };
        }

        private static Label CreateCaption(string text, int height, float size)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Top,
                Height = height,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(168, 178, 188),
                Font = new Font("Segoe UI", size, FontStyle.Bold),
                UseCompatibleTextRendering = true
            };
        }

        private static Label CreateValueLabel(string text, float size)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(82, 230, 154),
                Font = new Font("Consolas", size, FontStyle.Bold)
            };
        }

        private static Label CreatePanelTitle(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(210, 218, 225),
                BackColor = Color.FromArgb(34, 38, 43),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Margin = new Padding(2),
                UseCompatibleTextRendering = true
            };
        }

        /// <summary>
        /// Two equal columns: the panel number on the left, the credit caption on the right.
        /// </summary>
        private static TableLayoutPanel CreateFooterPanel()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 50),
                    new ColumnStyle(SizeType.Percent, 50)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.Percent, 100)
                }
            };
        }

        private static Label CreatePanelNumberCaption()
        {
            return new Label
            {
                Text = string.Empty,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(130, 140, 150),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Margin = new Padding(2, 0, 0, 0)
            };
        }

        private static Label CreateCreditCaption()
        {
            return new Label
            {
                Text = "Example Works",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(130, 140, 150),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Margin = new Padding(0, 0, 2, 0)
            };
        }

        private static void RegisterOpenPanel(ControlPanelForm form)
        {
            lock (openPanelsLock)
            {
                // Prunes first, so stale entries do not stay in the list; knownPanels checks for
                // duplicates before adding.
                PruneClosedOpenPanels();
                openPanels.Add(form);
                if (!knownPanels.Contains(form))
                {
                    knownPanels.Add(form);
                }
            }
        }

        private static void UnregisterOpenPanel(ControlPanelForm form)
        {
            lock (openPanelsLock)
            {
                openPanels.Remove(form);
                knownPanels.Remove(form);
                // Removing the last panel releases the mutex only if no reservation is
                // outstanding.
                if (openPanels.Count == 0 && openingPanelCount == 0)
                {
                    ReleaseProcessPanelMutex();
                }
            }
        }

        private static void PruneClosedOpenPanels()
        {
            // Runs backwards so RemoveAt does not shift entries that are still to be checked; the
            // caller already holds openPanelsLock.
            for (int i = openPanels.Count - 1; i >= 0; i--)
            {
                ControlPanelForm panel = openPanels[i];
                // A panel counts as closed as soon as its closing stage starts, not only after
                // disposal.
                if (panel.IsDisposed || panel.closingCleanupDone || panel.closedCleanupDone)
                {
                    openPanels.RemoveAt(i);
                }
            }

            if (openPanels.Count == 0 && openingPanelCount == 0)
            {
                ReleaseProcessPanelMutex();
            }
        }

        private static void PruneKnownPanels()
        {
            for (int i = knownPanels.Count - 1; i >= 0; i--)
            {
                // Unlike openPanels, a panel stays here through the closing stage and leaves only
                // after the closed stage or disposal.
                if (knownPanels[i].IsDisposed || knownPanels[i].closedCleanupDone)
                {
                    knownPanels.RemoveAt(i);
                }
            }
        }

        private void SetPanelNumber(int number)
        {
            if (IsDisposed || panelNumberLabel.IsDisposed)
            {
                return;
            }

            // Calls from other threads are re-posted to the UI thread with BeginInvoke, which
            // returns at once; an InvalidOperationException, raised if the handle is destroyed in
            // between, is ignored.
            if (InvokeRequired && IsHandleCreated)
            {
                try
                {
                    BeginInvoke((Action<int>)SetPanelNumber, number);
                }
                catch (InvalidOperationException)
                {
                }

                return;
            }

            panelNumberLabel.Text = number.ToString();
        }

        private static Button CreateButton(string text, Color backColor, float fontSize)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(3),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderColor = Color.FromArgb(120, 130, 140),
                    BorderSize = 1
                },
                BackColor = backColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", fontSize, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = false,
                UseCompatibleTextRendering = false,
                Padding = new Padding(0),
                UseVisualStyleBackColor = false
            };
        }

        private static Button CreateIconButton()
        {
            return new Button
            {
                Text = string.Empty,
                Dock = DockStyle.Fill,
                Margin = new Padding(3),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderSize = 0,
                    MouseOverBackColor = Color.FromArgb(48, 52, 58),
                    MouseDownBackColor = Color.FromArgb(58, 64, 72)
                },
                BackColor = Color.FromArgb(42, 46, 52),
                ForeColor = Color.White,
                Padding = new Padding(0),
                UseVisualStyleBackColor = false
            };
        }

        private static Image[] CreateTrackAnimationFrames()
        {
            // Eight frames at 0, 45, ... 315 degrees; the dot marks one end of the line, so the
            // frames make a full 360-degree turn, not a 180-degree one.
            Image[] frames = new Image[8];
            for (int i = 0; i < frames.Length; i++)
            {
                frames[i] = CreateTrackIcon(false, i * 45.0);
            }

            return frames;
        }

        private static Image CreateTrackIcon(bool off, double angleDegrees)
        {
            Bitmap image = new Bitmap(44, 44);
            using (Graphics g = Graphics.FromImage(image))
            using (Pen ring = new Pen(Color.White, 4))
            using (Pen slash = new Pen(Color.FromArgb(230, 85, 75), 4))
            using (SolidBrush fill = new SolidBrush(Color.White))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                ring.StartCap = LineCap.Round;
                ring.EndCap = LineCap.Round;
                slash.StartCap = LineCap.Round;
                slash.EndCap = LineCap.Round;
                g.Clear(Color.Transparent);
                g.DrawEllipse(ring, 12, 12, 20, 20);
                double radians = angleDegrees * Math.PI / 180.0;
                float hx = (float)(Math.Cos(radians) * 9);
                float hy = (float)(Math.Sin(radians) * 9);
                g.DrawLine(ring, 22 - hx, 22 - hy, 22 + hx, 22 + hy);
                if (!off)
                {
                    g.FillEllipse(fill, 19 + hx, 19 + hy, 6, 6);
                }

                if (off)
                {
                    // The slash runs from the top-left to the bottom-right corner across the ring;
                    // the bitmap is handed to the caller and never disposed here.
                    g.DrawLine(slash, 9, 8, 35, 36);
                }
            }

            return image;
        }

        private static Image CreateSoundIcon(bool off)
        {
            Bitmap image = new Bitmap(44, 44);
            using (Graphics g = Graphics.FromImage(image))
            using (SolidBrush lineBrush = new SolidBrush(Color.White))
            using (Pen wave = new Pen(Color.White, 3))
            using (Pen slash = new Pen(Color.FromArgb(230, 85, 75), 4))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                wave.StartCap = LineCap.Round;
                wave.EndCap = LineCap.Round;
                slash.StartCap = LineCap.Round;
                slash.EndCap = LineCap.Round;
                g.Clear(Color.Transparent);
                // The speaker body is a rectangle from x 9 to 17 and y 18 to 28, with a cone
                // widening from x 17 to 29.
                g.FillRectangle(lineBrush, 9, 18, 8, 10);
                Point[] speaker = new Point[]
                {
                        new Point(17, 17),
                        new Point(29, 10),
                        new Point(29, 34),
                        new Point(17, 27)
                };
                g.FillPolygon(lineBrush, speaker);

                if (!off)
                {
                    // Two arcs of 90 degrees, centred on the right, form the sound waves; the off
                    // icon draws a red slash in their place.
                    g.DrawArc(wave, 29, 15, 9, 14, -45, 90);
                    g.DrawArc(wave, 33, 11, 9, 22, -45, 90);
                }
                else
                {
                    g.DrawLine(slash, 29, 11, 39, 33);
                }
            }

            return image;
        }

        private static CenteredButton CreateCenteredButton(string text, Color backColor, float fontSize)
        {
            return new CenteredButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(3),
                BackColor = backColor,
                ForeColor = Color.White,
                BorderColor = Color.FromArgb(120, 130, 140),
                Font = new Font("Segoe UI", fontSize, FontStyle.Bold)
            };
        }

        private static string FormatHours(double hours)
        {
            if (double.IsNaN(hours))
            {
                return "--:--";
            }

            // Rounds to the nearest second and wraps at 24 hours: 5.5 h gives 19800 s, shown as
            // 05:30:00; 23.99999 h rounds to 86400 s, which wraps to 00:00:00.
            int totalSeconds = (int)Math.Round(hours * 3600.0) % (24 * 3600);
            int hh = totalSeconds / 3600;
            int mm = (totalSeconds % 3600) / 60;
            int ss = totalSeconds % 60;
            return string.Format("{0:00}:{1:00}:{2:00}", hh, mm, ss);
        }

        private static string FormatDegrees(double degrees)
        {
            if (double.IsNaN(degrees))
            {
                return "--:--";
            }

            // The sign comes from the value and the magnitude is rounded to the nearest arcsecond,
            // then seconds are dropped: -12.5 gives 45000 arcsec, shown as -12:30; 45.9999 rounds
            // to 165600, shown as +46:00.
            char sign = degrees < 0 ? '-' : '+';
            int totalArcSeconds = (int)Math.Round(Math.Abs(degrees) * 3600.0);
            int dd = totalArcSeconds / 3600;
            int mm = (totalArcSeconds % 3600) / 60;
            return string.Format("{0}{1:00}:{2:00}", sign, dd, mm);
        }

        private static void Log(string message)
        {
            try
            {
                // The folder under local application data is created on every call, which does
                // nothing when it already exists.
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GarvoTia");
                Directory.CreateDirectory(directory);
                // Appends one line with a millisecond timestamp; the catch below swallows every
                // error, so logging never stops the caller.
                File.AppendAllText(Path.Combine(directory, "panel.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
