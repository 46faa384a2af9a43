/*
 * Implements an ASCOM telescope as a COM object that forwards client calls over one connection to
 * the mount, while keeping local copies of targets, site, guide rates, tracking state and MoveAxis
 * directions. Setting Connected true reloads the profile, opens the link and registers the
 * instance in a process-wide weak list. It then starts a panel thread, a status-polling thread
 * that turns slew edges into sounds, an idle watchdog and a one-shot startup sync. Calls that pass
 * EnsureConnected stamp activity, and ten idle seconds make the watchdog disconnect. Every
 * teardown path ends in DisconnectClient, which stops the threads, hands over or closes the panel
 * and closes the link.
 */
using ASCOM.DeviceInterface;
using ASCOM.Exceptions;
using ASCOM.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ASCOM.GarvoTia.Telescope
{
    /// <summary>
    /// The Guid and ProgId identify this class to COM clients. RegisterASCOM and UnregisterASCOM
    /// run during COM registration and pass through to ProfileSettings.Register and
    /// ProfileSettings.Unregister.
    /// </summary>
    [Guid("4FFD7BA1-DF5B-4107-B1FF-FB7A5EA8453A")]
    [ProgId("ASCOM.GarvoTia.Telescope")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public sealed class Driver : ITelescopeV3
    {
        /// <summary>
        /// Seconds without a client call passing EnsureConnected before the watchdog tears the
        /// connection down. The check runs once per second, so the real delay falls between 10 and
        /// about 11 seconds.
        /// </summary>
        private const double ClientActivityTimeoutSeconds = 10.0;
        /// <summary>
        /// Starting value of both guide-rate properties, in degrees per second; clients can
        /// overwrite it through the GuideRate setters.
        /// </summary>
        private const double DefaultGuideRateDegreesPerSecond = 0.002089;
        /// <summary>
        /// Upper bound for MoveAxis rates and also for both guide-rate setters, in degrees per
        /// second.
        /// </summary>
        internal const double MaximumMoveAxisRateDegreesPerSecond = 8d;
        /// <summary>
        /// When true, every MarkClientActivity call writes its source to the log; otherwise
        /// activity is recorded without logging.
        /// </summary>
        private static readonly bool VerboseClientActivityLogging = false;
        private static readonly object ProcessClientActivityLock = new object();
        /// <summary>
        /// Latest activity time of any driver instance in this process. The watchdog consults it
        /// only in a PHD2-named process, where calls made through one instance keep another
        /// instance's watchdog from firing.
        /// </summary>
        private static DateTime lastProcessClientActivityUtc = DateTime.MinValue;
        private static readonly object ActiveDriversLock = new object();
        /// <summary>
        /// Weak references to instances whose connection is registered, guarded by
        /// ActiveDriversLock. A released driver can be collected without unregistering first, and
        /// dead or unregistered entries are pruned whenever the list is walked.
        /// </summary>
        private static readonly List<WeakReference> ActiveDrivers = new List<WeakReference>();
        private static int activeConnectedDriverCount;
        /// <summary>
        /// Per-thread flag that makes EnsureConnected skip the activity stamp.
        /// GetControlPanelSnapshot sets it, so the panel's own refresh reads do not count as client
        /// activity.
        /// </summary>
        [ThreadStatic]
        private static bool suppressClientActivity;

        /// <summary>
        /// Link to the mount, assigned once in the constructor and reused across every connect and
        /// disconnect cycle.
        /// </summary>
        private readonly ILx200Connection connection;

        private ProfileSettings settings;
        /// <summary>
        /// Local tracking flag. It is refreshed from the shared server snapshot when one is
        /// available, and otherwise updated by the Tracking setter, CommandBlind and
        /// ApplyTrackingRate.
        /// </summary>
        private bool tracking = true;
        private double targetRightAscension;
        private double targetDeclination;
        private double siteLatitude;
        private double siteLongitude;
        private double siteElevation;
        private double guideRateRightAscension = DefaultGuideRateDegreesPerSecond;
        private double guideRateDeclination = DefaultGuideRateDegreesPerSecond;
        private short slewSettleTime;
        private bool atHome;
        private DriveRates trackingRate;
        private bool isPulseGuiding;
        private Thread pulseGuideThread;
        private readonly object pulseGuideLock = new object();
        private readonly object controlPanelLock = new object();
        /// <summary>
        /// Short status text shown by the panel. PollOnStepStatusOnce also reads it: "GOTO" or
        /// "HOME" seen while a slew runs is what permits slew sounds.
        /// </summary>
        private string controlPanelStatus = "Ready";
        /// <summary>
        /// Direction started by MoveAxis on each axis, or null while that axis is idle. Slewing
        /// reports true while either is set, and StopAxis uses them to know which direction to
        /// stop.
        /// </summary>
        private Lx200Connection.TelescopeDirection? primaryDirection;
        private Lx200Connection.TelescopeDirection? secondaryDirection;
        private readonly object onStepStatusLock = new object();
        private readonly object clientActivityLock = new object();
        private DateTime lastClientActivityUtc = DateTime.MinValue;
        private ControlPanelForm controlPanel;
        private Thread controlPanelThread;
        private bool controlPanelCloseRequested;
        /// <summary>
        /// True while this instance holds the process's sound output; PlaySound plays nothing
        /// without it.
        /// </summary>
        private bool ownsSoundOutput;
        private Lx200Connection.Lx200Speed currentSpeed;
        /// <summary>
        /// Volatile because the polling thread reads it without taking onStepStatusLock. Clearing
        /// it makes the loop exit within about 100 ms.
        /// </summary>
        private volatile bool onStepStatusPolling;
        private Thread onStepStatusThread;
        /// <summary>
        /// Slew-edge state for PollOnStepStatusOnce, all guarded by onStepStatusLock. It records
        /// whether a first sample exists, the previous slewing value, whether the current slew may
        /// sound, whether that slew is a home slew, and whether a stop command awaits its sound.
        /// </summary>
        private bool hasOnStepSlewState;
        private bool lastOnStepSlewing;
        private bool lastOnStepSlewAudioEligible;
        private bool lastOnStepSlewAudioIsHome;
        private bool pendingStopSound;
        /// <summary>
        /// Baseline for tracking sounds. It is reset on connect, on a failed connect and on
        /// disconnect, so the first NotifyTrackingState afterwards only records the state and stays
        /// silent.
        /// </summary>
        private bool hasTrackingSoundState;
        private bool lastTrackingSoundState;
        /// <summary>
        /// Set after the pier-side query throws once. From then on SideOfPier uses the hour-angle
        /// estimate, until the next successful connect clears the flag.
        /// </summary>
        private bool pierSideCommandUnavailable;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked.Exchange, so Dispose and the finalizer
        /// together run cleanup at most once.
        /// </summary>
        private int cleanupStarted;
        /// <summary>
        /// Whether this instance counts in ActiveDrivers and activeConnectedDriverCount. It is
        /// guarded by clientActivityLock, so registering and unregistering each take effect once
        /// per connection.
        /// </summary>
        private bool activeConnectionRegistered;
        /// <summary>
        /// The watchdog loop keeps running while this is true; clearing it ends the loop at its
        /// next one-second wake-up.
        /// </summary>
        private bool clientActivityWatchdogRunning;
        /// <summary>
        /// Re-entry guard for DisconnectFromClientActivityWatchdog.
        /// </summary>
        private bool clientActivityDisconnecting;

        /// <summary>
        /// Subscribes to ConnectionLost, whose handler disconnects without handing the panel to
        /// another instance. Loading the profile here lets the site properties report stored values
        /// before the first connect.
        /// </summary>
        public Driver()
        {
            ServerConnectionClient serverConnection = new ServerConnectionClient();
            serverConnection.ConnectionLost += ServerConnection_ConnectionLost;
            connection = serverConnection;
            settings = ProfileSettings.Load();
            ApplySettingsToState(settings);
        }

        public bool Connected
        {
            get
            {
                // There is no separate connected flag: whatever the link's IsOpen reports is the
                // connected state, including after the link drops on its own.
                return connection.IsOpen;
            }
            set
            {
                if (value)
                {
                    Log("Connected set true.");
                    // An already-open link still counts as client activity and re-runs the panel,
                    // polling and watchdog starters. Each starter returns early or reattaches when
                    // already running, so repeated calls do not start duplicate threads.
                    if (Connected)
                    {
                        Log("Connected set true ignored because already connected.");
                        MarkClientActivity("Connected=true already connected");
                        ShowControlPanelForClient();
                        StartOnStepStatusPolling();
                        StartClientActivityWatchdog();
                        return;
                    }

                    // The profile is reloaded on every connect, so site values saved since this
                    // instance was created are the ones used; a site value the client has set
                    // since the last load, such as one set while disconnected, is kept for the
                    // startup sync.
                    ProfileSettings previousSettings = settings;
                    settings = ProfileSettings.Load();
                    siteLatitude = SiteValueForConnect(siteLatitude, previousSettings.SiteLatitude, settings.SiteLatitude);
                    siteLongitude = SiteValueForConnect(siteLongitude, previousSettings.SiteLongitude, settings.SiteLongitude);
                    siteElevation = SiteValueForConnect(siteElevation, previousSettings.SiteElevation, settings.SiteElevation);

                    try
                    {
                        // Registration, the activity stamp and the state resets run only after
                        // Open returns; if Open throws, none of them happen.
                        connection.Open(settings);
                        Log("Connection open completed.");
                        RegisterActiveConnection();
                        MarkClientActivity("Connected=true");
                        hasTrackingSoundState = false;
                        pierSideCommandUnavailable = false;
                        atHome = false;
                    }
                    catch (Exception)
                    {
                        Log("Connection open failed.");
                        connection.Close();
                        hasTrackingSoundState = false;
                        PlaySound(delegate { SoundNotifier.PlayConnectionFailed(); });
                        throw;
                    }
                    // Startup sync comes last and runs on its own thread, so Connected=true
                    // returns without waiting for the position read and the date, time and site
                    // upload.
                    ShowControlPanelForClient();
                    StartOnStepStatusPolling();
                    StartClientActivityWatchdog();
                    BeginStartupSync();
                }
                else
                {
                    Log("Connected set false.");
                    DisconnectClient("Connected=false");
                }
            }
        }

        public void Connect()
        {
            Connected = true;
        }

        public void Disconnect()
        {
            // Unlike setting Connected to false, Disconnect also clears AtHome.
            atHome = false;
            DisconnectClient("Disconnect()");
        }

        /// <summary>
        /// Disconnects without handing the panel over, then closes every panel in the process.
        /// </summary>
        public void Class_Terminate()
        {
            TerminateClient("Class_Terminate");
        }

        public bool Connecting
        {
            // The link opens synchronously inside the Connected setter, so this property is always
            // false.
            get
            {
                return false;
            }
        }

        public string Description
        {
            get
            {
                return DriverConstants.DriverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                return "ASCOM ObvaNex telescope driver for GarvoTia. Uses the configured serial or IP connection.";
            }
        }

        public string DriverVersion
        {
            get
            {
                return DriverConstants.DriverVersion;
            }
        }

        public short InterfaceVersion
        {
            get
            {
                return 3;
            }
        }

        public string Name
        {
            get
            {
                return DriverConstants.DriverName;
            }
        }

        public ArrayList SupportedActions
        {
            get
            {
                return new ArrayList { "Connect", "Disconnect" };
            }
        }

        public AlignmentModes AlignmentMode
        {
            get
            {
                return AlignmentModes.algGermanPolar;
            }
        }

        /// <summary>
        /// Position getters ask the mount on every read and count as client activity. They throw
        /// NotConnectedException while disconnected.
        /// </summary>
        public double Altitude
        {
            get
            {
                EnsureConnected();
                return connection.GetAltitude();
            }
        }

        public double ApertureArea
        {
            // Optical properties are not implemented and always throw.
            get
            {
                throw new PropertyNotImplementedException("ApertureArea", false);
            }
        }

        public double ApertureDiameter
        {
            get
            {
                throw new PropertyNotImplementedException("ApertureDiameter", false);
            }
        }

        public bool AtHome
        {
            // Set true only after FindHome or ControlPanelFindHome returns. Slews, syncs,
            // MoveAxis, pulse guides, AbortSlew and Disconnect all clear it.
            get
            {
                return atHome;
            }
        }

        public bool AtPark
        {
            // Parking is not supported, so this is always false and the park methods throw.
            get
            {
                return false;
            }
        }

        public double Azimuth
        {
            get
            {
                EnsureConnected();
                return connection.GetAzimuth();
            }
        }

        public bool CanFindHome
        {
            get
            {
                return true;
            }
        }

        public bool CanPark
        {
            get
            {
                return false;
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                return true;
            }
        }

        public bool CanSetDeclinationRate
        {
            get
            {
                return false;
            }
        }

        public bool CanSetGuideRates
        {
            get
            {
                return true;
            }
        }

        public bool CanSetPark
        {
            get
            {
                return false;
            }
        }

        public bool CanSetPierSide
        {
            get
            {
                return false;
            }
        }

        public bool CanSetRightAscensionRate
        {
            get
            {
                return false;
            }
        }

        public bool CanSetTracking
        {
            get
            {
                return true;
            }
        }

        public bool CanSlew
        {
            get
            {
                return true;
            }
        }

        public bool CanSlewAltAz
        {
            get
            {
                return false;
            }
        }

        public bool CanSlewAltAzAsync
        {
            get
            {
                return false;
            }
        }

        public bool CanSlewAsync
        {
            get
            {
                return true;
            }
        }

        public bool CanSync
        {
            get
            {
                return true;
            }
        }

        public bool CanSyncAltAz
        {
            get
            {
                return false;
            }
        }

        public bool CanUnpark
        {
            get
            {
                return false;
            }
        }

        public double Declination
        {
            get
            {
                EnsureConnected();
                return connection.GetDeclination();
            }
        }

        public double DeclinationRate
        {
            // Only a zero rate offset is supported: the getters return 0 and the setters throw.
            get
            {
                return 0.0;
            }
            set
            {
                throw new PropertyNotImplementedException("DeclinationRate", true);
            }
        }

        public bool DoesRefraction
        {
            get
            {
                return false;
            }
            set
            {
                throw new PropertyNotImplementedException("DoesRefraction", true);
            }
        }

        public EquatorialCoordinateType EquatorialSystem
        {
            get
            {
                return EquatorialCoordinateType.equTopocentric;
            }
        }

        public double FocalLength
        {
            get
            {
                throw new PropertyNotImplementedException("FocalLength", false);
            }
        }

        /// <summary>
        /// Guide rates are stored only locally. The setters reject NaN or infinity, then anything
        /// outside 0 to 8 deg/s. ValidateMoveAxisRate compares MoveAxis rates against these values
        /// for logging.
        /// </summary>
        public double GuideRateDeclination
        {
            get
            {
                return guideRateDeclination;
            }
            set
            {
                ValidateGuideRate("GuideRateDeclination", value);
                guideRateDeclination = value;
            }
        }

        public double GuideRateRightAscension
        {
            get
            {
                return guideRateRightAscension;
            }
            set
            {
                ValidateGuideRate("GuideRateRightAscension", value);
                guideRateRightAscension = value;
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                // Read under pulseGuideLock because the pulse-guide thread clears the flag from
                // its finally block.
                lock (pulseGuideLock)
                {
                    return isPulseGuiding;
                }
            }
        }

        public double RightAscension
        {
            get
            {
                EnsureConnected();
                return connection.GetRightAscension();
            }
        }

        public double RightAscensionRate
        {
            get
            {
                return 0.0;
            }
            set
            {
                throw new PropertyNotImplementedException("RightAscensionRate", true);
            }
        }

        public PierSide SideOfPier
        {
            // Asks the mount first. A blank or unrecognised reply falls back to the hour-angle
            // estimate. An exception disables the query for the rest of this connection and then
            // falls back. If even the estimate fails, pierUnknown is returned instead of an
            // exception.
            get
            {
                EnsureConnected();
                try
                {
                    if (!pierSideCommandUnavailable)
                    {
                        PierSide queriedPierSide = ParsePierSide(connection.GetPierSide());
                        if (queriedPierSide != PierSide.pierUnknown)
                        {
                            return queriedPierSide;
                        }
                        Log("SideOfPier query returned unknown; falling back to hour angle estimate.");
                    }
                    return EstimateSideOfPier(connection.GetRightAscension());
                }
                catch (Exception ex)
                {
                    pierSideCommandUnavailable = true;
                    Log("SideOfPier query failed; falling back to hour angle estimate: " + ex.Message);
                    try
                    {
                        return EstimateSideOfPier(connection.GetRightAscension());
                    }
                    catch (Exception fallbackEx)
                    {
                        Log("SideOfPier estimate failed: " + fallbackEx.Message);
                        return PierSide.pierUnknown;
                    }
                }
            }
            set
            {
                throw new PropertyNotImplementedException("SideOfPier", true);
            }
        }

        public double SiderealTime
        {
            get
            {
                EnsureConnected();
                return connection.GetSiderealTime();
            }
        }

        public double SiteElevation
        {
            // Stored only; unlike latitude and longitude it is never sent to the mount.
            get
            {
                return siteElevation;
            }
            set
            {
                siteElevation = value;
            }
        }

        public double SiteLatitude
        {
            get
            {
                return siteLatitude;
            }
            // Validated to -90..90 before storing, then pushed to the mount together with
            // longitude when connected. A send failure only sets the status to "SITE ERR" and is
            // not thrown.
            set
            {
                ValidateRange("SiteLatitude", value, -90.0, 90.0);
                siteLatitude = value;
                SendSiteIfConnected();
            }
        }

        public double SiteLongitude
        {
            get
            {
                return siteLongitude;
            }
            set
            {
                ValidateRange("SiteLongitude", value, -180.0, 180.0);
                siteLongitude = value;
                SendSiteIfConnected();
            }
        }

        public bool Slewing
        {
            // Active MoveAxis motion counts as slewing without asking the mount; otherwise the
            // mount's slewing state decides. WaitForSlew and the panel snapshot both read this
            // property.
            get
            {
                EnsureConnected();
                if (HasActiveMoveAxisMotion())
                {
                    return true;
                }
                return connection.IsOnStepSlewing();
            }
        }

        public short SlewSettleTime
        {
            // Whole seconds that WaitForSlew sleeps after the mount stops slewing; 0 means no
            // wait.
            get
            {
                return slewSettleTime;
            }
            set
            {
                if (value < 0)
                {
                    throw new InvalidValueException("SlewSettleTime", value.ToString(), "0 or greater");
                }

                slewSettleTime = value;
            }
        }

        public double TargetDeclination
        {
            get
            {
                // Targets are stored locally without contacting the mount, in hours 0..24 and
                // degrees -90..90 with NaN rejected. They reach the mount only when a slew or sync
                // starts. Startup sync seeds them with the mount's current position.
                return targetDeclination;
            }
            set
            {
                ValidateRange("TargetDeclination", value, -90.0, 90.0);
                targetDeclination = value;
            }
        }

        public double TargetRightAscension
        {
            get
            {
                return targetRightAscension;
            }
            set
            {
                ValidateRange("TargetRightAscension", value, 0.0, 24.0);
                targetRightAscension = value;
            }
        }

        public bool Tracking
        {
            // A snapshot from the shared server wins and overwrites the local flag. Without one, a
            // connected driver re-announces its local flag through NotifyTrackingState, which
            // sounds only if the flag differs from the last one announced.
            get
            {
                ControlPanelSnapshot snapshot;
                if (TryGetSharedControlPanelSnapshot(out snapshot))
                {
                    tracking = snapshot.TrackingEnabled;
                }
                else if (Connected)
                {
                    NotifyTrackingState(tracking);
                }
                return tracking;
            }
            set
            {
                // Enabling sets the local flag first and then resends the rate command through
                // ApplyTrackingRate. Disabling changes the local flag only after the mount command
                // returns. NotifyTrackingState runs last, so repeated sets with the same value
                // stay silent.
                EnsureConnected();
                if (value)
                {
                    tracking = true;
                    connection.SetTrackingEnabled(true);
                    ApplyTrackingRate();
                }
                else
                {
                    connection.SetTrackingEnabled(false);
                    tracking = false;
                }
                NotifyTrackingState(tracking);
            }
        }

        public DriveRates TrackingRate
        {
            get
            {
                return trackingRate;
            }
            // The rate is always stored. It reaches the mount only when connected with tracking
            // on; otherwise it is applied on the next Tracking=true.
            set
            {
                trackingRate = value;
                if (Connected && tracking)
                {
                    ApplyTrackingRate();
                }
            }
        }

        public ITrackingRates TrackingRates
        {
            get
            {
                return new TrackingRates();
            }
        }

        public DateTime UTCDate
        {
            // Reports the PC clock, not the mount's.
            get
            {
                return DateTime.UtcNow;
            }
            set
            {
                // A Local value is converted to UTC, and an Unspecified value is taken as already
                // UTC. The result is converted back to PC local time for SetLocalDateTime.
                // Example: an Unspecified 20:00 on a PC at UTC+2 is sent as 22:00 local.
                EnsureConnected();
                DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
                connection.SetLocalDateTime(utc.ToLocalTime(), true);
                controlPanelStatus = "TIME OK";
            }
        }

        [ComRegisterFunction]
        public static void RegisterASCOM(Type type)
        {
            ProfileSettings.Register();
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type type)
        {
            ProfileSettings.Unregister();
        }

        /// <summary>
        /// Refuses while connected. The form starts from a freshly loaded profile, and its Settings
        /// are copied into this instance after ShowDialog whatever the dialog result.
        /// </summary>
        public void SetupDialog()
        {
            if (Connected)
            {
                MessageBox.Show("Disconnect the telescope before changing setup.", "ObvaNex ASCOM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SetupDialogForm form = new SetupDialogForm(ProfileSettings.Load()))
            {
                form.ShowDialog();
                settings = form.Settings;
                ApplySettingsToState(settings);
            }
        }

        public string Action(string actionName, string actionParameters)
        {
            // Action names are trimmed and compared case-insensitively, so " moveaxis " and
            // "MOVEAXIS" both reach ExecuteMoveAxisAction. A null name becomes empty and ends in
            // ActionNotImplementedException.
            string normalizedAction = (actionName ?? string.Empty).Trim().ToUpperInvariant();
            switch (normalizedAction)
            {
                case "CONNECT":
                    Connected = true;
                    return string.Empty;
                case "DISCONNECT":
                    DisconnectClient("Action(Disconnect)");
                    return string.Empty;
                case "CLASS_TERMINATE":
                case "CLASSTERMINATE":
                    TerminateClient("Action(Class_Terminate)");
                    return string.Empty;
                case "SCOPEMOVEAXIS":
                case "MOVEAXIS":
                    ExecuteMoveAxisAction(actionParameters);
                    return string.Empty;
                default:
                    throw new ActionNotImplementedException(actionName);
            }
        }

        public void CommandBlind(string command, bool raw)
        {
            // Appends "#" unless raw, sends the command, then matches it against known strings to
            // keep local state in step. ":Q#" runs MarkStopCommandSent, ":Te#" and ":Td#" set
            // tracking on and off through NotifyTrackingState, and ":MS#" sets the status to
            // "GOTO".
            EnsureConnected();
            connection.SendCommand(raw ? command : command + "#");
            if (IsCommand(command, raw, ":Q#"))
            {
                MarkStopCommandSent();
                return;
            }

            if (IsCommand(command, raw, ":Te#"))
            {
                tracking = true;
                NotifyTrackingState(true);
                return;
            }

            if (IsCommand(command, raw, ":Td#"))
            {
                tracking = false;
                NotifyTrackingState(false);
                return;
            }

            if (IsCommand(command, raw, ":MS#"))
            {
                controlPanelStatus = "GOTO";
                return;
            }
        }

        public bool CommandBool(string command, bool raw)
        {
            EnsureConnected();
            // Returns true only when the single reply character is '1'; any other character gives
            // false.
            return connection.QueryChar(raw ? command : command + "#") == '1';
        }

        public string CommandString(string command, bool raw)
        {
            EnsureConnected();
            string commandToSend = raw ? command : command + "#";
            // Two commands are swapped for replacements before sending. The match is
            // case-insensitive on the full "#"-terminated text.
            if (commandToSend.Equals(":$BD#", StringComparison.OrdinalIgnoreCase))
            {
                commandToSend = ":%BD#";
            }
            else if (commandToSend.Equals(":$BR#", StringComparison.OrdinalIgnoreCase))
            {
                commandToSend = ":%BR#";
            }

            string reply = connection.Query(commandToSend);
            // As in SlewToCoordinatesAsync, a reply to this command that starts with "0" sets the
            // status to "GOTO", so PollOnStepStatusOnce treats the coming slew as eligible for
            // sounds.
            if (IsCommand(command, raw, ":MS#"))
            {
                if (reply.StartsWith("0", StringComparison.Ordinal))
                {
                    controlPanelStatus = "GOTO";
                }
            }
            return reply;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Driver()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs once for both Dispose and the finalizer. From Dispose the panel is handed over or
        /// this driver's panels are closed. From the finalizer the panel is left alone, and only
        /// the threads, link and registration are stopped. Exceptions are logged and never
        /// rethrown.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref cleanupStarted, 1) != 0)
            {
                return;
            }

            Log(disposing ? "Driver dispose started." : "Driver finalizer started.");

            try
            {
                DisconnectClient(disposing ? "Dispose" : "Finalizer", disposing, true, false);
            }
            catch (Exception ex)
            {
                Log("Driver cleanup failed: " + ex);
            }
            finally
            {
                Log(disposing ? "Driver dispose finished." : "Driver finalizer finished.");
            }
        }

        /// <summary>
        /// Default client disconnect: hand the panel to another connected instance when possible,
        /// otherwise close every panel in the process.
        /// </summary>
        private void DisconnectClient(string source)
        {
            DisconnectClient(source, true, true);
        }

        /// <summary>
        /// A lost IP link never hands the panel over; all panels in the process are closed.
        /// </summary>
        private void ServerConnection_ConnectionLost(object sender, EventArgs e)
        {
            DisconnectClient("IP connection lost", true, false, true);
        }

        private void DisconnectClient(string source, bool closeControlPanel)
        {
            DisconnectClient(source, closeControlPanel, true);
        }

        private void DisconnectClient(string source, bool closeControlPanel, bool allowControlPanelMove)
        {
            DisconnectClient(source, closeControlPanel, allowControlPanelMove, true);
        }

        /// <summary>
        /// The watchdog flag and polling thread stop first, so neither reacts to the link going
        /// down, and pulse-guide state is cleared. wasConnected is read before anything closes, so
        /// the disconnect sound plays only when a link was open. The link is closed and the
        /// instance unregistered last. When already disconnected, no sound plays and unregistering
        /// returns early.
        /// </summary>
        private void DisconnectClient(string source, bool closeControlPanel, bool allowControlPanelMove, bool closeAllProcessPanels)
        {
            bool wasConnected = Connected;
            Log("Disconnect client requested by " + source + ". Connected=" + wasConnected + ".");
            StopClientActivityWatchdog();
            StopOnStepStatusPolling();
            ClearPulseGuideState();
            if (wasConnected)
            {
                PlaySound(delegate { SoundNotifier.PlayDisconnect(); });
            }

            // PHD2-named processes never hand their panel to another instance.
            bool canMoveControlPanel = allowControlPanelMove && !IsPHD2ClientProcess();
            if (closeControlPanel)
            {
                // Falls back to closing when handover is not allowed or no other connected
                // instance can take the panel.
                if (!canMoveControlPanel || !TryMoveControlPanelToAnotherConnectedDriver())
                {
                    CloseControlPanel(closeAllProcessPanels);
                }
            }
            connection.Close();
            UnregisterActiveConnection();
            hasTrackingSoundState = false;
            Log("Disconnect client completed by " + source + ".");
        }

        /// <summary>
        /// Disconnects without panel handover, then closes panels again for the whole process, so
        /// every panel is asked to close even after the first pass.
        /// </summary>
        private void TerminateClient(string source)
        {
            Log(source + " requested.");
            DisconnectClient(source, true, false, true);
            CloseControlPanel(true);
        }

        /// <summary>
        /// True when the current process name contains "PHD2" in any case; any failure reading the
        /// name gives false. Such processes get no panel and are never registered for handover. The
        /// watchdog only closes their panel and does not disconnect them.
        /// </summary>
        private static bool IsPHD2ClientProcess()
        {
            try
            {
                string processName = Process.GetCurrentProcess().ProcessName;
                return !string.IsNullOrEmpty(processName)
                    && processName.IndexOf("PHD2", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the busy flag so a new PulseGuide can start. A pulse thread still sleeping
        /// finishes by itself and leaves a newer thread's reference alone, because its finally
        /// compares identity.
        /// </summary>
        private void ClearPulseGuideState()
        {
            lock (pulseGuideLock)
            {
                isPulseGuiding = false;
                pulseGuideThread = null;
            }
        }

        /// <summary>
        /// A second call returns early, because of the flag checked under clientActivityLock. The
        /// counter and list are updated after that lock is released, with ActiveDriversLock held
        /// for the list, so the two locks are never held together.
        /// </summary>
        private void RegisterActiveConnection()
        {
            if (IsPHD2ClientProcess())
            {
                Log("Active connection registration skipped for PHD2 client process.");
                return;
            }

            lock (clientActivityLock)
            {
                if (activeConnectionRegistered)
                {
                    return;
                }

                activeConnectionRegistered = true;
            }
            Interlocked.Increment(ref activeConnectedDriverCount);

            lock (ActiveDriversLock)
            {
                PruneActiveDrivers();
                ActiveDrivers.Add(new WeakReference(this));
            }
        }

        /// <summary>
        /// Also drops dead and unregistered entries. The loop walks backwards so indices stay valid
        /// after RemoveAt.
        /// </summary>
        private void UnregisterActiveConnection()
        {
            lock (clientActivityLock)
            {
                if (!activeConnectionRegistered)
                {
                    return;
                }

                activeConnectionRegistered = false;
            }
            Interlocked.Decrement(ref activeConnectedDriverCount);

            lock (ActiveDriversLock)
            {
                for (int i = ActiveDrivers.Count - 1; i >= 0; i--)
                {
                    Driver driver = ActiveDrivers[i].Target as Driver;
                    if (driver == null || ReferenceEquals(driver, this) || !driver.activeConnectionRegistered)
                    {
                        ActiveDrivers.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first other registered, connected instance in ActiveDrivers, then asks
        /// ControlPanelForm to attach the open panel to it. The target's panel lock and this
        /// instance's panel lock are taken one after another, never nested. This instance drops its
        /// reference only if it still points at the moved panel.
        /// </summary>
        private bool TryMoveControlPanelToAnotherConnectedDriver()
        {
            Driver target = null;
            ControlPanelForm panel;

            lock (ActiveDriversLock)
            {
                PruneActiveDrivers();
                for (int i = 0; i < ActiveDrivers.Count; i++)
                {
                    Driver driver = ActiveDrivers[i].Target as Driver;
                    if (driver != null
                        && !ReferenceEquals(driver, this)
                        && driver.activeConnectionRegistered
                        && driver.Connected)
                    {
                        target = driver;
                        break;
                    }
                }
            }

            if (target == null)
            {
                return false;
            }

            if (!ControlPanelForm.TryAttachOpenPanelToDriver(target, out panel))
            {
                return false;
            }

            lock (target.controlPanelLock)
            {
                target.controlPanelCloseRequested = false;
                target.controlPanel = panel;
            }

            lock (controlPanelLock)
            {
                if (ReferenceEquals(controlPanel, panel))
                {
                    controlPanel = null;
                }
            }

            Log("Control panel moved to another connected driver.");
            return true;
        }

        /// <summary>
        /// The caller must hold ActiveDriversLock. Walking backwards keeps RemoveAt from skipping
        /// entries.
        /// </summary>
        private static void PruneActiveDrivers()
        {
            for (int i = ActiveDrivers.Count - 1; i >= 0; i--)
            {
                Driver driver = ActiveDrivers[i].Target as Driver;
                if (driver == null || !driver.activeConnectionRegistered)
                {
                    ActiveDrivers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Stops all motion and forgets the MoveAxis directions, so Slewing stops reporting them.
        /// It also flags a pending stop sound: the polling thread plays it when an eligible slew
        /// ends, and otherwise discards it.
        /// </summary>
        public void AbortSlew()
        {
            EnsureConnected();
            connection.StopAll();
            ClearMoveAxisMotion();
            atHome = false;
            MarkStopCommandSent();
        }

        public IAxisRates AxisRates(TelescopeAxes axis)
        {
            return new AxisRates(axis);
        }

        /// <summary>
        /// Only the two equatorial axes can move; the tertiary axis returns false here and MoveAxis
        /// rejects it.
        /// </summary>
        public bool CanMoveAxis(TelescopeAxes axis)
        {
            return axis == TelescopeAxes.axisPrimary || axis == TelescopeAxes.axisSecondary;
        }

        /// <summary>
        /// Predicts the side with the same hour-angle rule as SideOfPier, using the current
        /// sidereal time and the given right ascension. Declination is range-checked but does not
        /// change the answer.
        /// </summary>
        public PierSide DestinationSideOfPier(double rightAscension, double declination)
        {
            EnsureConnected();
            ValidateRange("rightAscension", rightAscension, 0.0, 24.0);
            ValidateRange("declination", declination, -90.0, 90.0);

            return EstimateDestinationSideOfPier(rightAscension);
        }

        public void FindHome()
        {
            // AtHome is cleared before the call and set only after FindHome returns, so a throwing
            // FindHome leaves it false. The "HOME" status makes the resulting slew eligible for
            // home sounds.
            EnsureConnected();
            atHome = false;
            connection.FindHome();
            controlPanelStatus = "HOME";
            atHome = true;
        }

        public void MoveAxis(TelescopeAxes axis, double rate)
        {
            // A rate within 0.000001 of zero stops only that axis. Otherwise the sign picks the
            // direction and the magnitude goes to SetSlewRate; any direction already running on
            // the axis is stopped first. Example: MoveAxis(axisPrimary, -2) checks 2 against the 8
            // deg/s limit, sets slew rate 2, stops a running West move, then moves East.
            EnsureConnected();
            if (!CanMoveAxis(axis))
            {
                throw new InvalidValueException("axis", axis.ToString(), "axisPrimary or axisSecondary");
            }
            if (Math.Abs(rate) < 0.000001)
            {
                StopAxis(axis);
                return;
            }

            atHome = false;
            ValidateMoveAxisRate(axis, rate);
            connection.SetSlewRate(Math.Abs(rate));
            if (axis == TelescopeAxes.axisPrimary)
            {
                StopAxis(axis);
                primaryDirection = rate > 0.0 ? Lx200Connection.TelescopeDirection.West : Lx200Connection.TelescopeDirection.East;
                connection.Move(primaryDirection.Value);
            }
            else
            {
                StopAxis(axis);
                secondaryDirection = rate > 0.0 ? Lx200Connection.TelescopeDirection.North : Lx200Connection.TelescopeDirection.South;
                connection.Move(secondaryDirection.Value);
            }
        }

        public void Park()
        {
            throw new MethodNotImplementedException("Park");
        }

        public void PulseGuide(GuideDirections direction, int duration)
        {
            // A second call while a pulse runs throws instead of queueing. Duration 0 is accepted
            // but does nothing, and only after the busy check. The flag and thread are set under
            // pulseGuideLock before the thread starts, so IsPulseGuiding is already true when this
            // method returns.
            EnsureConnected();
            if (duration < 0)
            {
                throw new InvalidValueException("duration", duration.ToString(), "0 or greater");
            }

            Lx200Connection.TelescopeDirection telescopeDirection = ToDirection(direction);
            lock (pulseGuideLock)
            {
                if (isPulseGuiding)
                {
                    throw new InvalidOperationException("PulseGuide is already in progress.");
                }

                if (duration == 0)
                {
                    return;
                }

                atHome = false;
                isPulseGuiding = true;
                pulseGuideThread = new Thread(PulseGuideThreadMain);
                pulseGuideThread.IsBackground = true;
                pulseGuideThread.Start(new PulseGuideState(this, telescopeDirection, duration));
            }
        }

        private static void PulseGuideThreadMain(object state)
        {
            // Sends ":RG#" before the move, holds the direction for Duration milliseconds, and
            // stops it only if still connected. Errors are logged, not rethrown. The finally
            // always clears the busy flag, but clears pulseGuideThread only while it still refers
            // to this thread.
            PulseGuideState pulseGuideState = (PulseGuideState)state;
            Driver driver = pulseGuideState.Driver;
            try
            {
                driver.connection.SendCommand(":RG#");
                driver.connection.Move(pulseGuideState.Direction);
                Thread.Sleep(pulseGuideState.Duration);
                if (driver.Connected)
                {
                    driver.connection.Stop(pulseGuideState.Direction);
                }
            }
            catch (Exception ex)
            {
                Log("PulseGuide failed: " + ex);
            }
            finally
            {
                lock (driver.pulseGuideLock)
                {
                    driver.isPulseGuiding = false;
                    if (ReferenceEquals(driver.pulseGuideThread, Thread.CurrentThread))
                    {
                        driver.pulseGuideThread = null;
                    }
                }
            }
        }

        public void SetPark()
        {
            throw new MethodNotImplementedException("SetPark");
        }

        public void SlewToAltAz(double azimuth, double altitude)
        {
            throw new MethodNotImplementedException("SlewToAltAz");
        }

        public void SlewToAltAzAsync(double azimuth, double altitude)
        {
            throw new MethodNotImplementedException("SlewToAltAzAsync");
        }

        public void SlewToCoordinates(double rightAscension, double declination)
        {
            // Blocks: starts the slew, then polls Slewing every 250 ms and waits SlewSettleTime
            // seconds after the slew ends.
            SlewToCoordinatesAsync(rightAscension, declination);
            WaitForSlew();
        }

        public void SlewToCoordinatesAsync(double rightAscension, double declination)
        {
            // Targets are stored locally and sent to the mount before the slew command. The slew
            // command's one-character reply must be '0'; any other reply throws DriverException
            // carrying that character. The "GOTO" status set afterwards lets PollOnStepStatusOnce
            // play slew sounds.
            EnsureConnected();
            ValidateRange("rightAscension", rightAscension, 0.0, 24.0);
            ValidateRange("declination", declination, -90.0, 90.0);

            atHome = false;
            targetRightAscension = rightAscension;
            targetDeclination = declination;
            connection.SetTargetRightAscension(rightAscension);
            connection.SetTargetDeclination(declination);
            char result = connection.QueryChar(":MS#");
            if (result != '0')
            {
                throw new DriverException("ObvaNex slew command failed with response: " + result);
            }
            controlPanelStatus = "GOTO";
        }

        public void SlewToTarget()
        {
            SlewToCoordinates(TargetRightAscension, TargetDeclination);
        }

        public void SlewToTargetAsync()
        {
            SlewToCoordinatesAsync(TargetRightAscension, TargetDeclination);
        }

        public void SyncToAltAz(double azimuth, double altitude)
        {
            throw new MethodNotImplementedException("SyncToAltAz");
        }

        public void SyncToCoordinates(double rightAscension, double declination)
        {
            // Uploads targets the same way as a slew, then sends ":CM#" and ignores its reply.
            // Sets the status to "SYNC" and plays the sync sound if this instance owns sound
            // output.
            EnsureConnected();
            ValidateRange("rightAscension", rightAscension, 0.0, 24.0);
            ValidateRange("declination", declination, -90.0, 90.0);

            atHome = false;
            targetRightAscension = rightAscension;
            targetDeclination = declination;
            connection.SetTargetRightAscension(rightAscension);
            connection.SetTargetDeclination(declination);
            connection.Query(":CM#");
            controlPanelStatus = "SYNC";
            PlaySound(delegate { SoundNotifier.PlaySync(); });
        }

        public void SyncToTarget()
        {
            SyncToCoordinates(TargetRightAscension, TargetDeclination);
        }

        public void Unpark()
        {
            throw new MethodNotImplementedException("Unpark");
        }

        private void ExecuteMoveAxisAction(string actionParameters)
        {
            // Parameters are the axis and then the rate, separated by any mix of commas,
            // semicolons, tabs or spaces; extra tokens are ignored. The rate is parsed with the
            // invariant culture first, then the current culture. Example: "dec;-0.5" gives
            // axisSecondary at -0.5, a South move at 0.5 deg/s.
            string[] parts = (actionParameters ?? string.Empty).Split(new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                throw new InvalidValueException("actionParameters", actionParameters ?? string.Empty, "axis,rate");
            }

            TelescopeAxes axis = ParseTelescopeAxis(parts[0]);
            double rate;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out rate)
                && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.CurrentCulture, out rate))
            {
                throw new InvalidValueException("rate", parts[1], "numeric degrees/sec");
            }

            MoveAxis(axis, rate);
        }

        private TelescopeAxes ParseTelescopeAxis(string value)
        {
            // Accepts "0", "primary", "axisPrimary", "ra" or "rightascension" for the primary axis
            // and the matching words for the secondary axis, case-insensitively after trimming.
            string normalized = (value ?? string.Empty).Trim();
            if (string.Equals(normalized, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "primary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "axisPrimary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "ra", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "rightascension", StringComparison.OrdinalIgnoreCase))
            {
                return TelescopeAxes.axisPrimary;
            }

            if (string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "secondary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "axisSecondary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "dec", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "declination", StringComparison.OrdinalIgnoreCase))
            {
                return TelescopeAxes.axisSecondary;
            }

            throw new InvalidValueException("axis", value ?? string.Empty, "axisPrimary, axisSecondary, 0, 1, RA or Dec");
        }

        private void ValidateGuideRate(string propertyName, double value)
        {
            // NaN and infinity are rejected with a finite-value message before the inclusive 0 to
            // 8 deg/s range check.
            ValidateFinite(propertyName, value);
            ValidateRange(propertyName, value, 0.0, MaximumMoveAxisRateDegreesPerSecond);
        }

        private void ValidateMoveAxisRate(TelescopeAxes axis, double rate)
        {
            // Rejects non-finite values and magnitudes above 8 deg/s. A magnitude below the axis
            // guide rate only writes a log line; the rate passed to the mount is not altered here.
            ValidateFinite("rate", rate);

            double magnitude = Math.Abs(rate);
            if (magnitude > MaximumMoveAxisRateDegreesPerSecond)
            {
                throw new InvalidValueException("rate", rate.ToString(CultureInfo.InvariantCulture), "between -" + MaximumMoveAxisRateDegreesPerSecond.ToString(CultureInfo.InvariantCulture) + " and +" + MaximumMoveAxisRateDegreesPerSecond.ToString(CultureInfo.InvariantCulture));
            }

            double guideRate = axis == TelescopeAxes.axisPrimary ? guideRateRightAscension : guideRateDeclination;
            if (magnitude < guideRate && guideRate > 0.0)
            {
                Log("MoveAxis rate " + magnitude.ToString(CultureInfo.InvariantCulture) + " is below guide rate " + guideRate.ToString(CultureInfo.InvariantCulture) + "; using guide speed.");
            }
        }

        private void ValidateFinite(string name, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new InvalidValueException(name, value.ToString(CultureInfo.InvariantCulture), "finite numeric value");
            }
        }

        private void StopAxis(TelescopeAxes axis)
        {
            // Stops only a direction that MoveAxis started and recorded. Motion started elsewhere,
            // such as the panel's move buttons, is not stopped here.
            if (axis == TelescopeAxes.axisPrimary && primaryDirection.HasValue)
            {
                connection.Stop(primaryDirection.Value);
                primaryDirection = null;
            }
            else if (axis == TelescopeAxes.axisSecondary && secondaryDirection.HasValue)
            {
                connection.Stop(secondaryDirection.Value);
                secondaryDirection = null;
            }
        }

        private bool HasActiveMoveAxisMotion()
        {
            return primaryDirection.HasValue || secondaryDirection.HasValue;
        }

        private void ClearMoveAxisMotion()
        {
            primaryDirection = null;
            secondaryDirection = null;
        }

        private void WaitForSlew()
        {
            // No timeout: this loops for as long as Slewing stays true. Example: a SlewSettleTime
            // of 3 adds a 3000 ms sleep after the slew ends.
            while (Slewing)
            {
                Thread.Sleep(250);
            }

            if (SlewSettleTime > 0)
            {
                Thread.Sleep(SlewSettleTime * 1000);
            }
        }

        private void MarkStopCommandSent()
        {
            // Set under onStepStatusLock because the polling thread reads and clears it under the
            // same lock.
            lock (onStepStatusLock)
            {
                pendingStopSound = true;
            }
            controlPanelStatus = "STOP";
        }

        private void StartOnStepStatusPolling()
        {
            // Starts at most one polling thread per instance. It resets the slew-edge state, so
            // the first poll serves as a baseline. The thread receives only a weak reference, so
            // it does not keep the driver alive.
            lock (onStepStatusLock)
            {
                if (onStepStatusPolling)
                {
                    return;
                }

                onStepStatusPolling = true;
                hasOnStepSlewState = false;
                lastOnStepSlewing = false;
                pendingStopSound = false;
                onStepStatusThread = new Thread(OnStepStatusPollingLoop);
                onStepStatusThread.IsBackground = true;
                onStepStatusThread.Start(new WeakReference(this));
            }
        }

        private void StopOnStepStatusPolling()
        {
            // Clears the flag, then waits up to 5 s for the thread, unless called from the polling
            // thread itself. The field is cleared only if it still names that thread and the
            // thread has ended; a thread still alive after the timeout stays recorded.
            Thread threadToJoin;
            lock (onStepStatusLock)
            {
                onStepStatusPolling = false;
                threadToJoin = onStepStatusThread;
            }

            if (threadToJoin != null && !ReferenceEquals(threadToJoin, Thread.CurrentThread) && threadToJoin.IsAlive)
            {
                threadToJoin.Join(5000);
            }

            lock (onStepStatusLock)
            {
                if (ReferenceEquals(onStepStatusThread, threadToJoin) && (threadToJoin == null || !threadToJoin.IsAlive))
                {
                    onStepStatusThread = null;
                }
            }
        }

        private static void OnStepStatusPollingLoop(object state)
        {
            // Polls once, then sleeps 30 times 100 ms, re-checking the weak reference and the flag
            // every 100 ms. Polls therefore come about every 3 s, while stopping takes at most
            // about 100 ms. The strong local reference is dropped before each sleep, so no wait
            // holds the driver.
            WeakReference driverReference = (WeakReference)state;
            try
            {
                for (;;)
                {
                    Driver driver = driverReference.Target as Driver;
                    if (driver == null || !driver.onStepStatusPolling)
                    {
                        return;
                    }

                    driver.PollOnStepStatusOnce();
                    driver = null;

                    for (int i = 0; i < 30; i++)
                    {
                        driver = driverReference.Target as Driver;
                        if (driver == null || !driver.onStepStatusPolling)
                        {
                            return;
                        }
                        driver = null;
                        Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                // Clears the thread field only if it still names this thread, so a newer polling
                // thread started after a stop is left in place.
                Driver driver = driverReference.Target as Driver;
                if (driver != null)
                {
                    lock (driver.onStepStatusLock)
                    {
                        if (ReferenceEquals(driver.onStepStatusThread, Thread.CurrentThread))
                        {
                            driver.onStepStatusThread = null;
                        }
                    }
                }
            }
        }

        private void PollOnStepStatusOnce()
        {
            // Turns slewing edges into status text and sounds. A slew may sound only if the status
            // was "GOTO" or "HOME" at some poll while it ran. That eligibility is latched, because
            // playing the slew sound changes the status to "SLEW". Example with status "GOTO":
            // poll 1 idle sets the baseline, poll 2 slewing plays the slewing sound, poll 3 still
            // slewing keeps the latch, poll 4 idle plays the end sound. Read failures skip the
            // poll.
            bool slewingNow;
            try
            {
                if (!Connected)
                {
                    return;
                }
                slewingNow = connection.IsOnStepSlewing();
            }
            catch
            {
                return;
            }

            bool playSlewingSound = false;
            bool playSlewStopSound = false;
            bool playSlewEndSound = false;
            bool playHomeSound = false;
            lock (onStepStatusLock)
            {
                bool homeAudioEligible = IsHomeSlewAudioEligible();
                bool trackedAudioEligible = homeAudioEligible || IsGotoSlewAudioEligible();
                // The first sample after polling starts plays a sound only if a qualifying slew is
                // already running.
                if (!hasOnStepSlewState)
                {
                    hasOnStepSlewState = true;
                    playSlewingSound = slewingNow && trackedAudioEligible;
                    playHomeSound = playSlewingSound && homeAudioEligible;
                }
                else if (!lastOnStepSlewing && slewingNow)
                {
                    playSlewingSound = trackedAudioEligible;
                    playHomeSound = playSlewingSound && homeAudioEligible;
                }
                else if (lastOnStepSlewing && !slewingNow)
                {
                    // A pending stop takes precedence over the normal end sound; either one needs
                    // the slew to have been eligible.
                    if (pendingStopSound)
                    {
                        playSlewStopSound = lastOnStepSlewAudioEligible;
                        pendingStopSound = false;
                    }
                    else if (lastOnStepSlewAudioEligible)
                    {
                        playSlewEndSound = true;
                        playHomeSound = lastOnStepSlewAudioIsHome;
                    }
                }
                else if (!slewingNow && pendingStopSound)
                {
                    playSlewStopSound = lastOnStepSlewAudioEligible;
                    pendingStopSound = false;
                }

                // The home-or-goto choice is fixed when the slew first becomes eligible, and
                // eligibility only accumulates during a slew. Both reset as soon as the mount is
                // idle.
                if (slewingNow)
                {
                    if (trackedAudioEligible && !lastOnStepSlewAudioEligible)
                    {
                        lastOnStepSlewAudioIsHome = homeAudioEligible;
                    }
                    lastOnStepSlewAudioEligible |= trackedAudioEligible;
                }
                else
                {
                    lastOnStepSlewAudioEligible = false;
                    lastOnStepSlewAudioIsHome = false;
                }

                lastOnStepSlewing = slewingNow;
            }

            // Status writes and sounds happen outside the lock. The captured flags decide which
            // one plays, and at most one of the three fires per poll.
            if (playSlewingSound)
            {
                controlPanelStatus = "SLEW";
                PlaySound(delegate
                {
                    if (playHomeSound)
                    {
                        SoundNotifier.PlayHome();
                    }
                    else
                    {
                        SoundNotifier.PlaySlewing();
                    }
                });
            }
            else if (playSlewStopSound)
            {
                controlPanelStatus = "SLEW STOP";
                PlaySound(delegate { SoundNotifier.PlaySlewStop(); });
            }
            else if (playSlewEndSound)
            {
                controlPanelStatus = "SLEW END";
                PlaySound(delegate
                {
                    if (playHomeSound)
                    {
                        SoundNotifier.PlayHomeEnd();
                    }
                    else
                    {
                        SoundNotifier.PlaySlewEnd();
                    }
                });
            }
        }

        private bool IsGotoSlewAudioEligible()
        {
            return string.Equals(controlPanelStatus, "GOTO", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsHomeSlewAudioEligible()
        {
            return string.Equals(controlPanelStatus, "HOME", StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyTrackingRate()
        {
            // Sends the command matching trackingRate and marks tracking on locally. Any other
            // DriveRates value throws before anything is sent.
            switch (trackingRate)
            {
                case DriveRates.driveSidereal:
                    connection.SendCommand(":TQ#");
                    break;
                case DriveRates.driveLunar:
                    connection.SendCommand(":TL#");
                    break;
                case DriveRates.driveSolar:
                    connection.SendCommand(":TS#");
                    break;
                default:
                    throw new InvalidValueException("TrackingRate", trackingRate.ToString(), "Sidereal, Lunar or Solar");
            }
            tracking = true;
            NotifyTrackingState(true);
        }

        private void NotifyTrackingState(bool isTracking)
        {
            // Example: a first call with true only records true. A later call with false sets
            // "TRACK OFF" and plays its sound, and another false stays silent.
            bool trackingOn = false;
            bool trackingOff = false;
            lock (onStepStatusLock)
            {
                if (!hasTrackingSoundState)
                {
                    hasTrackingSoundState = true;
                }
                else if (lastTrackingSoundState != isTracking)
                {
                    trackingOn = isTracking;
                    trackingOff = !isTracking;
                }
                lastTrackingSoundState = isTracking;
            }

            if (trackingOn)
            {
                controlPanelStatus = "TRACK ON";
                PlaySound(delegate { SoundNotifier.PlayTrackOn(); });
            }
            else if (trackingOff)
            {
                controlPanelStatus = "TRACK OFF";
                PlaySound(delegate { SoundNotifier.PlayTrackOff(); });
            }
        }

        internal ControlPanelSnapshot GetControlPanelSnapshot()
        {
            // Runs with activity suppression on this thread and restores the previous value, so
            // nested calls keep it. A shared server snapshot is returned as it is, after syncing
            // the local tracking flag and, for the owner, the sound switch. Otherwise each value
            // is read separately, with NaN marking a failed read, so one failed query does not
            // blank the whole snapshot.
            bool previousSuppression = suppressClientActivity;
            suppressClientActivity = true;
            try
            {
                EnsureConnected();
                ControlPanelSnapshot snapshot;
                if (TryGetSharedControlPanelSnapshot(out snapshot))
                {
                    tracking = snapshot.TrackingEnabled;
                    if (ControlPanelOwnsSoundOutput)
                    {
                        SoundNotifier.Enabled = snapshot.SoundEnabled;
                    }
                    return snapshot;
                }

                return new ControlPanelSnapshot
                {
                    RightAscension = ReadCoordinate(delegate { return connection.GetRightAscension(); }),
                    Declination = ReadCoordinate(delegate { return connection.GetDeclination(); }),
                    Azimuth = ReadCoordinate(delegate { return connection.GetAzimuth(); }),
                    Altitude = ReadCoordinate(delegate { return connection.GetAltitude(); }),
                    IsSlewing = ReadSlewing(),
                    SpeedText = SpeedText(currentSpeed),
                    TrackingRateText = TrackingRateText(trackingRate),
                    TrackingEnabled = tracking,
                    StatusText = controlPanelStatus,
                    SoundEnabled = ControlPanelOwnsSoundOutput && SoundNotifier.Enabled
                };
            }
            finally
            {
                suppressClientActivity = previousSuppression;
            }
        }

        internal void ControlPanelMove(Lx200Connection.TelescopeDirection direction)
        {
            // Applies the panel's chosen speed before each move. The direction is not stored in
            // primaryDirection or secondaryDirection, so Slewing does not report panel moves.
            EnsureConnected();
            atHome = false;
            connection.SetSpeed(currentSpeed);
            connection.Move(direction);
            controlPanelStatus = "Move " + DirectionText(direction);
        }

        internal void ControlPanelStop(Lx200Connection.TelescopeDirection direction)
        {
            EnsureConnected();
            connection.Stop(direction);
            controlPanelStatus = "Stop " + DirectionText(direction);
        }

        internal void ControlPanelStopAll()
        {
            // Goes through AbortSlew, so it needs a connection, counts as client activity and
            // flags a pending stop sound.
            AbortSlew();
            primaryDirection = null;
            secondaryDirection = null;
            controlPanelStatus = "STOP";
        }

        internal void ControlPanelSetSpeed(Lx200Connection.Lx200Speed speed)
        {
            // The chosen speed is kept for later ControlPanelMove calls and reported in snapshots.
            EnsureConnected();
            currentSpeed = speed;
            connection.SetSpeed(speed);
            controlPanelStatus = "Speed " + SpeedText(speed);
        }

        internal void ControlPanelFindHome()
        {
            // Same ordering as FindHome: AtHome becomes true only after the mount call returns.
            EnsureConnected();
            atHome = false;
            connection.FindHome();
            controlPanelStatus = "HOME";
            atHome = true;
        }

        internal void ControlPanelSetTrackingRate(DriveRates rate)
        {
            // Goes through the TrackingRate property, so the rate is sent only when connected and
            // tracking.
            TrackingRate = rate;
            controlPanelStatus = TrackingRateText(rate);
        }

        internal bool ControlPanelTrackingEnabled
        {
            get
            {
                // Shared server state wins and overwrites the local flag; otherwise the local flag
                // is returned without contacting the mount.
                ControlPanelSnapshot snapshot;
                if (TryGetSharedControlPanelSnapshot(out snapshot))
                {
                    tracking = snapshot.TrackingEnabled;
                }
                return tracking;
            }
        }

        internal bool ControlPanelSoundEnabled
        {
            get
            {
                // A shared snapshot decides, and it is copied into SoundNotifier only when this
                // instance owns output. Without a snapshot, sound reads as on only when this
                // instance owns output and it is enabled.
                ControlPanelSnapshot snapshot;
                if (TryGetSharedControlPanelSnapshot(out snapshot))
                {
                    if (ControlPanelOwnsSoundOutput)
                    {
                        SoundNotifier.Enabled = snapshot.SoundEnabled;
                    }
                    return snapshot.SoundEnabled;
                }
                return ControlPanelOwnsSoundOutput && SoundNotifier.Enabled;
            }
        }

        internal void ControlPanelSetTrackingEnabled(bool enabled)
        {
            Tracking = enabled;
            controlPanelStatus = enabled ? "TRACK ON" : "TRACK OFF";
        }

        internal void ControlPanelSetSoundEnabled(bool enabled)
        {
            // Forwarded to the server when connected. Locally the setting applies only if this
            // instance holds the sound output or can claim it now. The status text changes either
            // way.
            ServerConnectionClient serverConnection = connection as ServerConnectionClient;
            if (serverConnection != null && Connected)
            {
                serverConnection.SetSoundEnabled(enabled);
            }
            if (ControlPanelTryClaimSoundOutput())
            {
                SoundNotifier.Enabled = enabled;
            }
            controlPanelStatus = enabled ? "SOUND ON" : "SOUND OFF";
        }

        internal int ControlPanelRegisterPanel(string panelId)
        {
            // Panel-registration helpers for the shared server connection. Each returns 0, or does
            // nothing, when the link is not a connected ServerConnectionClient or when the call
            // throws.
            ServerConnectionClient serverConnection = connection as ServerConnectionClient;
            if (serverConnection == null || !Connected)
            {
                return 0;
            }

            try
            {
                return serverConnection.RegisterControlPanel(panelId);
            }
            catch
            {
                return 0;
            }
        }

        internal void ControlPanelUnregisterPanel(string panelId)
        {
            ServerConnectionClient serverConnection = connection as ServerConnectionClient;
            if (serverConnection == null || !Connected)
            {
                return;
            }

            try
            {
                serverConnection.UnregisterControlPanel(panelId);
            }
            catch
            {
            }
        }

        internal int ControlPanelGetPanelNumber(string panelId)
        {
            ServerConnectionClient serverConnection = connection as ServerConnectionClient;
            if (serverConnection == null || !Connected)
            {
                return 0;
            }

            try
            {
                return serverConnection.GetControlPanelNumber(panelId);
            }
            catch
            {
                return 0;
            }
        }

        internal bool ControlPanelOwnsSoundOutput
        {
            get
            {
                lock (controlPanelLock)
                {
                    return ownsSoundOutput;
                }
            }
        }

        internal bool ControlPanelTryClaimSoundOutput()
        {
            // Claiming is sticky: once owned, later calls return true without asking SoundNotifier
            // again.
            lock (controlPanelLock)
            {
                if (ownsSoundOutput)
                {
                    return true;
                }
                ownsSoundOutput = SoundNotifier.TryClaimOutput();
                return ownsSoundOutput;
            }
        }

        internal void ControlPanelReleaseSoundOutput()
        {
            // The flag is cleared under the lock, but SoundNotifier is released outside it and
            // only if the flag was set, so two concurrent releases never both reach ReleaseOutput.
            bool shouldRelease;
            lock (controlPanelLock)
            {
                shouldRelease = ownsSoundOutput;
                ownsSoundOutput = false;
            }
            if (shouldRelease)
            {
                SoundNotifier.ReleaseOutput();
            }
        }

        private void SendStartupDateTimeAndSite()
        {
            // Sends the PC local time, with false where the UTCDate setter passes true, and the
            // stored site. Failures go to Trace and the status text and are never thrown.
            try
            {
                connection.SetLocalDateTime(DateTime.Now, false);
                connection.SetSite(siteLatitude, siteLongitude);
                controlPanelStatus = "SYNC OK";
            }
            catch (Exception ex)
            {
                controlPanelStatus = "SYNC ERR";
                Trace.WriteLine(ex.Message);
            }
        }

        private void BeginStartupSync()
        {
            // Background thread that runs once and holds only a weak reference to the driver.
            Thread thread = new Thread(StartupSyncThreadMain);
            thread.IsBackground = true;
            thread.Start(new WeakReference(this));
        }

        private static void StartupSyncThreadMain(object state)
        {
            // Seeds the targets with the mount's current position, so SlewToTarget before any
            // target is set aims where the mount already is. It then uploads date, time and site.
            // A failed position read skips the upload and sets "SYNC ERR".
            WeakReference driverReference = (WeakReference)state;
            try
            {
                Driver driver = driverReference.Target as Driver;
                if (driver == null || !driver.Connected)
                {
                    return;
                }

                driver.targetRightAscension = driver.connection.GetRightAscension();
                driver.targetDeclination = driver.connection.GetDeclination();
                driver.SendStartupDateTimeAndSite();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Driver driver = driverReference.Target as Driver;
                if (driver != null)
                {
                    driver.controlPanelStatus = "SYNC ERR";
                }
            }
        }

        private void SendSiteIfConnected()
        {
            // Used by the site setters; while disconnected, a new value waits for the next startup
            // sync.
            if (!Connected)
            {
                return;
            }
            try
            {
                connection.SetSite(siteLatitude, siteLongitude);
                controlPanelStatus = "SITE OK";
            }
            catch (Exception ex)
            {
                controlPanelStatus = "SITE ERR";
                Trace.WriteLine(ex.Message);
            }
        }

        private void ShowControlPanel()
        {
            // Ensures this instance has a panel, first by adopting an already open one. Otherwise
            // a live previous panel thread is asked to close and given 2 s. A new STA thread
            // starts only after reserving the process's panel slot. If reserving fails, adopting
            // is tried again, then the reservation is reset and reserving retried once before
            // giving up. A failed Thread.Start releases the reservation; otherwise the panel
            // thread releases it when it ends.
            Thread panelThreadToReplace = null;
            ControlPanelForm panel;
            if (ControlPanelForm.TryAttachOpenPanelToDriver(this, out panel))
            {
                lock (controlPanelLock)
                {
                    controlPanelCloseRequested = false;
                    controlPanel = panel;
                }
                Log("Existing control panel attached to this driver.");
                return;
            }

            lock (controlPanelLock)
            {
                if (controlPanelThread != null)
                {
                    if (controlPanelThread.IsAlive)
                    {
                        panelThreadToReplace = controlPanelThread;
                        // The close request makes the old thread skip showing a form it has not
                        // shown yet.
                        controlPanelCloseRequested = true;
                    }
                    else
                    {
                        controlPanelThread = null;
                    }
                }
            }

            if (panelThreadToReplace != null)
            {
                Log("Waiting for previous control panel thread to end before showing a new panel.");
                ControlPanelForm.CloseOpenPanelsForProcess();
                WaitForControlPanelThreadToEnd(panelThreadToReplace, 2000);
                // A thread still alive after 2 s would keep holding the reservation, so the
                // reservation is reset to let the new panel start.
                if (panelThreadToReplace.IsAlive)
                {
                    Log("Previous control panel thread is still alive; clearing stale panel reservation for reconnect.");
                    ControlPanelForm.ResetPanelReservationForReconnect();
                }
            }

            lock (controlPanelLock)
            {
                if (controlPanelThread != null && controlPanelThread.IsAlive)
                {
                    Log("Previous control panel thread is still alive; a new panel thread will be started.");
                }
                controlPanelThread = null;
                if (!ControlPanelForm.TryReserveOpenPanel())
                {
                    if (ControlPanelForm.TryAttachOpenPanelToDriver(this, out panel))
                    {
                        controlPanelCloseRequested = false;
                        controlPanel = panel;
                        Log("Existing control panel attached to this driver.");
                        return;
                    }

                    Log("Control panel reservation failed; clearing stale panel reservation and retrying.");
                    ControlPanelForm.ResetPanelReservationForReconnect();
                    if (!ControlPanelForm.TryReserveOpenPanel())
                    {
                        Log("Control panel creation skipped because this process already has a panel.");
                        return;
                    }
                }
                // Reset so a close request meant for an earlier panel does not stop the new one.
                controlPanelCloseRequested = false;
                controlPanelThread = new Thread(ControlPanelThreadMain);
                controlPanelThread.IsBackground = true;
                // WinForms windows need a single-threaded apartment; as a background thread, the
                // panel does not keep the process alive.
                controlPanelThread.SetApartmentState(ApartmentState.STA);
                try
                {
                    controlPanelThread.Start(new WeakReference(this));
                }
                catch
                {
                    ControlPanelForm.ReleaseOpenPanelReservation();
                    throw;
                }
            }
        }

        private void ShowControlPanelForClient()
        {
            // PHD2-named processes never get a panel.
            if (IsPHD2ClientProcess())
            {
                Log("Control panel display skipped for PHD2 client process.");
                return;
            }

            ShowControlPanel();
        }

        private static void ControlPanelThreadMain(object state)
        {
            // Builds the panel and runs its message loop on this thread. The close request and
            // link state are checked before and after the form is created, so a disconnect during
            // construction disposes the form instead of showing it. Closing the form ends
            // Application.Run. The finally releases the reservation, disposes the form, and clears
            // the driver's fields only if they still name this form and thread.
            WeakReference driverReference = (WeakReference)state;
            ControlPanelForm form = null;
            try
            {
                // SetCompatibleTextRenderingDefault throws InvalidOperationException once a window
                // already exists in the process, so a later panel thread just skips styling.
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                }
                catch (InvalidOperationException ex)
                {
                    Trace.WriteLine("Control panel visual style initialization skipped: " + ex.Message);
                }
                Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs args)
                {
                    Log("Control panel UI exception: " + (args.Exception == null ? null : args.Exception.ToString()));
                };

                Driver driver = driverReference.Target as Driver;
                if (driver == null)
                {
                    return;
                }

                lock (driver.controlPanelLock)
                {
                    if (driver.controlPanelCloseRequested || !driver.connection.IsOpen)
                    {
                        Log("Control panel creation skipped because connection is already closed.");
                        return;
                    }
                }

                Log("Creating control panel.");
                form = new ControlPanelForm(driver);
                // Reading Handle forces the window to be created on this thread.
                if (form.Handle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Control panel handle was not created.");
                }
                bool showPanel;
                lock (driver.controlPanelLock)
                {
                    showPanel = !driver.controlPanelCloseRequested && driver.connection.IsOpen;
                    if (showPanel)
                    {
                        driver.controlPanel = form;
                    }
                }
                if (!showPanel)
                {
                    Log("Control panel disposed before showing because close was requested.");
                    form.Dispose();
                    form = null;
                    return;
                }
                // Claims sound output before playing the connect sound, since PlaySound stays
                // silent for an instance that does not own output.
                driver.ControlPanelTryClaimSoundOutput();
                driver.PlaySound(delegate { SoundNotifier.PlayConnect(); });
                form.FormClosed += delegate
                {
                    Application.ExitThread();
                };
                form.Show();
                Log("Control panel shown.");
                // The local strong reference is dropped before the loop runs; the finally reads
                // the weak reference again.
                driver = null;
                Application.Run(form);
            }
            catch (Exception ex)
            {
                Log("Control panel thread failed: " + ex);
            }
            finally
            {
                ControlPanelForm.ReleaseOpenPanelReservation();
                if (form != null && !form.IsDisposed)
                {
                    form.Dispose();
                }
                Driver driver = driverReference.Target as Driver;
                if (driver != null)
                {
                    lock (driver.controlPanelLock)
                    {
                        if (ReferenceEquals(driver.controlPanel, form))
                        {
                            driver.controlPanel = null;
                        }
                        if (ReferenceEquals(driver.controlPanelThread, Thread.CurrentThread))
                        {
                            driver.controlPanelThread = null;
                        }
                    }
                }
                Log("Control panel thread ended.");
            }
        }

        private void WaitForControlPanelThreadToEnd(Thread thread, int timeoutMilliseconds)
        {
            // Skips waiting when the thread is the calling thread or has already ended; a join
            // that times out just returns.
            if (thread == null || ReferenceEquals(thread, Thread.CurrentThread) || !thread.IsAlive)
            {
                return;
            }

            try
            {
                thread.Join(timeoutMilliseconds);
            }
            catch (ThreadStateException)
            {
            }
        }

        private void CloseControlPanel()
        {
            CloseControlPanel(true);
        }

        private void CloseControlPanel(bool closeAllProcessPanels)
        {
            // The close request is set first, so a panel thread still building its form will not
            // show it. The form is closed through CloseFromDriver, ignoring
            // InvalidOperationException. Then either every panel in the process or only this
            // driver's panels are closed. After up to 2 s of waiting, the fields are cleared only
            // if the same thread is still recorded and has ended.
            lock (controlPanelLock)
            {
                controlPanelCloseRequested = true;
            }

            ControlPanelForm form;
            Thread panelThread;
            lock (controlPanelLock)
            {
                form = controlPanel;
                panelThread = controlPanelThread;
            }

            try
            {
                if (form != null && !form.IsDisposed)
                {
                    form.CloseFromDriver();
                }
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                if (closeAllProcessPanels)
                {
                    ControlPanelForm.CloseOpenPanelsForProcess();
                }
                else
                {
                    ControlPanelForm.CloseOpenPanelsForDriver(this);
                }
                WaitForControlPanelThreadToEnd(panelThread, 2000);
                lock (controlPanelLock)
                {
                    if (ReferenceEquals(controlPanelThread, panelThread))
                    {
                        if (panelThread == null || !panelThread.IsAlive)
                        {
                            controlPanel = null;
                            controlPanelThread = null;
                        }
                    }
                }
            }
        }

        private void MarkClientActivity(string source)
        {
            // Stamps both this instance's time, read by its own watchdog, and the process-wide
            // time used in PHD2-named processes.
            DateTime now = DateTime.UtcNow;
            lock (clientActivityLock)
            {
                lastClientActivityUtc = now;
            }
            lock (ProcessClientActivityLock)
            {
                lastProcessClientActivityUtc = now;
            }

            if (VerboseClientActivityLogging)
            {
                Log("Client activity: " + source);
            }
        }

        private void StartClientActivityWatchdog()
        {
            // At most one loop runs per instance while the flag is set; the thread object itself
            // is not kept.
            lock (clientActivityLock)
            {
                if (clientActivityWatchdogRunning)
                {
                    return;
                }

                clientActivityWatchdogRunning = true;
            }

            Thread watchdogThread = new Thread(ClientActivityWatchdogLoop);
            watchdogThread.IsBackground = true;
            watchdogThread.Start();
            Log("Client activity watchdog started.");
        }

        private void StopClientActivityWatchdog()
        {
            // Only clears the flag; the loop notices at its next one-second wake-up.
            lock (clientActivityLock)
            {
                clientActivityWatchdogRunning = false;
            }
        }

        private void ClientActivityWatchdogLoop()
        {
            // Wakes every second. In a PHD2-named process, the later of this instance's and the
            // process-wide activity time counts. Idle time is measured only while connected.
            // Example: last activity at t and a wake-up at t + 10.4 s give 10.4 s, which is at
            // least 10, so the loop ends and disconnects.
            try
            {
                DateTime lastActivity;
                double idleSeconds;
                for (;;)
                {
                    Thread.Sleep(1000);
                    lock (clientActivityLock)
                    {
                        if (!clientActivityWatchdogRunning)
                        {
                            return;
                        }
                        lastActivity = lastClientActivityUtc;
                    }

                    if (IsPHD2ClientProcess())
                    {
                        lock (ProcessClientActivityLock)
                        {
                            if (lastProcessClientActivityUtc > lastActivity)
                            {
                                lastActivity = lastProcessClientActivityUtc;
                            }
                        }
                    }

                    if (Connected)
                    {
                        idleSeconds = (DateTime.UtcNow - lastActivity).TotalSeconds;
                        if (idleSeconds >= ClientActivityTimeoutSeconds)
                        {
                            break;
                        }
                    }
                }

                Log("No external ASCOM activity for " + idleSeconds.ToString("0.0") + " seconds. " + (IsPHD2ClientProcess() ? "Closing panel." : "Closing panel and server."));
                DisconnectFromClientActivityWatchdog();
            }
            catch (Exception ex)
            {
                Log("Client activity watchdog failed: " + ex);
            }
        }

        private void DisconnectFromClientActivityWatchdog()
        {
            // Guarded against re-entry. In a PHD2-named process, only polling and this driver's
            // panels are stopped and the link stays open. Elsewhere polling stops, all panels in
            // the process close, the link closes and the instance unregisters. The watchdog is not
            // restarted here; the next Connected=true starts it again.
            lock (clientActivityLock)
            {
                if (clientActivityDisconnecting)
                {
                    return;
                }
                clientActivityDisconnecting = true;
                clientActivityWatchdogRunning = false;
            }

            try
            {
                if (IsPHD2ClientProcess())
                {
                    StopOnStepStatusPolling();
                    CloseControlPanel(false);
                    hasTrackingSoundState = false;
                    Log("PHD2 idle watchdog closed control panel without closing connection.");
                    return;
                }

                StopOnStepStatusPolling();
                CloseControlPanel();
                connection.Close();
                UnregisterActiveConnection();
                hasTrackingSoundState = false;
                Log("Watchdog disconnect completed.");
            }
            finally
            {
                lock (clientActivityLock)
                {
                    clientActivityDisconnecting = false;
                }
            }
        }

        private void PlaySound(Action play)
        {
            // Plays only for the instance holding sound output, so several instances in one
            // process do not all sound at once.
            if (!ControlPanelOwnsSoundOutput)
            {
                return;
            }
            play();
        }

        private static string SpeedText(Lx200Connection.Lx200Speed speed)
        {
            // Labels for the panel status and snapshot; an unknown value gives "Unknown".
            switch (speed)
            {
                case Lx200Connection.Lx200Speed.Guide:
                    return "Guide";
                case Lx200Connection.Lx200Speed.FourX:
                    return "4x";
                case Lx200Connection.Lx200Speed.TwentyFourX:
                    return "24x";
                case Lx200Connection.Lx200Speed.Slew:
                    return "Slew";
                default:
                    return "Unknown";
            }
        }

        private static string TrackingRateText(DriveRates rate)
        {
            switch (rate)
            {
                case DriveRates.driveLunar:
                    return "Moon";
                case DriveRates.driveSolar:
                    return "Sun";
                case DriveRates.driveSidereal:
                    return "Sidereal";
                default:
                    return "Unknown";
            }
        }

        private static string DirectionText(Lx200Connection.TelescopeDirection direction)
        {
            switch (direction)
            {
                case Lx200Connection.TelescopeDirection.North:
                    return "N";
                case Lx200Connection.TelescopeDirection.South:
                    return "S";
                case Lx200Connection.TelescopeDirection.East:
                    return "E";
                case Lx200Connection.TelescopeDirection.West:
                    return "W";
                default:
                    return "?";
            }
        }

        private static double ReadCoordinate(Func<double> read)
        {
            // Maps any read failure to NaN.
            try
            {
                return read();
            }
            catch
            {
                return double.NaN;
            }
        }

        private bool TryGetSharedControlPanelSnapshot(out ControlPanelSnapshot snapshot)
        {
            // Uses the server's shared panel snapshot when the link is a connected
            // ServerConnectionClient. Any failure returns false with a null snapshot, so callers
            // fall back to local state.
            snapshot = null;
            ServerConnectionClient serverConnection = connection as ServerConnectionClient;
            if (serverConnection == null || !Connected)
            {
                return false;
            }

            try
            {
                snapshot = serverConnection.GetControlPanelSnapshot();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool ReadSlewing()
        {
            // Any failure, including being disconnected, reads as not slewing.
            try
            {
                return Slewing;
            }
            catch
            {
                return false;
            }
        }

        private PierSide EstimateSideOfPier(double rightAscension)
        {
            // Hour angle is sidereal time minus right ascension, normalised to -12..12 hours; zero
            // or positive gives pierEast and negative gives pierWest. Example: sidereal time 10 h
            // and RA 8 h give +2 h, so pierEast. RA 23 h gives -13, which becomes +11 h, also
            // pierEast.
            double hourAngle = NormalizeHourAngle(connection.GetSiderealTime() - rightAscension);
            return hourAngle >= 0.0 ? PierSide.pierEast : PierSide.pierWest;
        }

        private PierSide EstimateDestinationSideOfPier(double rightAscension)
        {
            return EstimateSideOfPier(rightAscension);
        }

        private static PierSide ParsePierSide(string value)
        {
            // Only the first non-blank character matters, case-insensitively: 'E' or 'W', and
            // anything else is unknown. Example: " w#" gives pierWest.
            if (string.IsNullOrWhiteSpace(value))
            {
                return PierSide.pierUnknown;
            }

            switch (char.ToUpperInvariant(value.Trim()[0]))
            {
                case 'E':
                    return PierSide.pierEast;
                case 'W':
                    return PierSide.pierWest;
                default:
                    return PierSide.pierUnknown;
            }
        }

        private static double NormalizeHourAngle(double hours)
        {
            // The result lies in [-12, 12). Examples: 25 becomes 1, -13 becomes 11, and 12 becomes
            // -12.
            hours %= 24.0;
            if (hours < -12.0)
            {
                hours += 24.0;
            }
            else if (hours >= 12.0)
            {
                hours -= 24.0;
            }
            return hours;
        }

        private void EnsureConnected()
        {
            // Every mount-facing call passes through here, so besides rejecting use while
            // disconnected, this is what keeps the watchdog from timing out. Members that skip it,
            // such as the target and site getters, do not count as activity.
            if (!Connected)
            {
                throw new NotConnectedException("The telescope is not connected.");
            }

            if (!suppressClientActivity)
            {
                MarkClientActivity("EnsureConnected");
            }
        }

        private void ApplySettingsToState(ProfileSettings profileSettings)
        {
            // Copies only the site values from the profile; all other state is left untouched.
            siteLatitude = profileSettings.SiteLatitude;
            siteLongitude = profileSettings.SiteLongitude;
            siteElevation = profileSettings.SiteElevation;
        }

        private static double SiteValueForConnect(double current, double lastLoaded, double loaded)
        {
            // The client's value wins only when it differs from what the last load gave.
            return current != lastLoaded ? current : loaded;
        }

        private static void ValidateRange(string name, double value, double minimum, double maximum)
        {
            // NaN is rejected explicitly because every comparison with NaN is false and would let
            // it pass. The bounds are inclusive, and infinite values fail the comparisons.
            if (double.IsNaN(value) || value < minimum || value > maximum)
            {
                throw new InvalidValueException(name, value.ToString(), minimum.ToString() + " to " + maximum.ToString());
            }
        }

        private static Lx200Connection.TelescopeDirection ToDirection(GuideDirections direction)
        {
            // Any value outside the four guide directions throws.
            switch (direction)
            {
                case GuideDirections.guideNorth:
                    return Lx200Connection.TelescopeDirection.North;
                case GuideDirections.guideSouth:
                    return Lx200Connection.TelescopeDirection.South;
                case GuideDirections.guideEast:
                    return Lx200Connection.TelescopeDirection.East;
                case GuideDirections.guideWest:
                    return Lx200Connection.TelescopeDirection.West;
                default:
                    throw new InvalidValueException("direction", direction.ToString(), "guideNorth, guideSouth, guideEast or guideWest");
            }
        }

        private static bool IsCommand(string command, bool raw, string expected)
        {
            // Normalises the command the same way it was sent, then trims it and compares
            // case-insensitively. Example: ":q" with raw false becomes ":q#" and matches ":Q#".
            string normalized = (raw ? command : command + "#").Trim();
            return string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static void Log(string message)
        {
            // Appends one timestamped line to driver.log in a GarvoTia folder under local
            // application data, creating the folder as needed. Every error is swallowed, so
            // logging never throws. The method is static, so thread entry points can call it
            // without a driver.
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvoTia");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "driver.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fixed argument for the pulse-guide thread; it holds a strong reference to the driver for
        /// the length of the pulse.
        /// </summary>
        private sealed class PulseGuideState
        {
            public readonly Driver Driver;
            public readonly Lx200Connection.TelescopeDirection Direction;
            public readonly int Duration;

            public PulseGuideState(Driver driver, Lx200Connection.TelescopeDirection direction, int duration)
            {
                Driver = driver;
                Direction = direction;
                Duration = duration;
            }
        }
    }
}
