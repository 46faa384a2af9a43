/*
 * Runs a long-lived server that takes one tab-separated request line per named-pipe connection,
 * runs it against a single shared LX200 connection and replies with "OK" or "ERR" plus a Base64
 * payload. The listener loop hands each accepted pipe to the thread pool, and Execute serializes
 * all mount access and shared state under connectionLock. Clients register with OPEN, renew a
 * 60-second lease with CLIENTALIVE and leave with CLOSE or CLIENTCLOSED, while a background
 * watchdog expires silent ones. Position and slewing readings are cached for one to three seconds
 * and dropped after any command that may move the mount. When the last client leaves, the mount
 * link is closed and the process exits after a short grace period.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ASCOM.GarvoTia.Telescope
{
    /// <summary>
    /// Holds all server state in static fields. Every field below is read and written while
    /// connectionLock is held, except openCount and shutdownScheduled, which the delayed shutdown
    /// callback also reads.
    /// </summary>
    internal static class Program
    {
        private const string PipeName = "GarvoTia.Server";
        /// <summary>
        /// A client whose last OPEN or CLIENTALIVE is this many seconds old is dropped by the
        /// watchdog. With the 2-second check interval, removal happens between 60 and about 62
        /// seconds after the last contact.
        /// </summary>
        private const double ClientLeaseTimeoutSeconds = 60.0;
        private const int ClientLeaseWatchdogIntervalMilliseconds = 2000;
        /// <summary>
        /// Cache lifetimes for RA/Dec, Alt/Az and the slewing flag. Within these windows, repeated
        /// reads are answered without talking to the mount.
        /// </summary>
        private const int EquatorialTelemetryCacheMilliseconds = 2000;
        private const int HorizontalTelemetryCacheMilliseconds = 3000;
        private const int SlewingTelemetryCacheMilliseconds = 1000;
        /// <summary>
        /// Upper bound on live pipe instances. Creating one more while this many still exist
        /// throws, which the listener loop logs before retrying after a second.
        /// </summary>
        private const int MaxPipeServerInstances = 32;
        /// <summary>
        /// When false, LogRequest discards the per-request trace lines, and only direct Log calls
        /// reach the file.
        /// </summary>
        private static readonly bool VerboseRequestLogging = false;

        /// <summary>
        /// Serializes every use of connection and of the client, panel, status and cache fields.
        /// Requests run on thread-pool threads and the watchdog runs on its own thread.
        /// </summary>
        private static readonly object connectionLock = new object();
        private static readonly Lx200Connection connection = new Lx200Connection();
        private static readonly Encoding PipeEncoding = new UTF8Encoding(false);
        /// <summary>
        /// Maps each open client id to the UTC time it was last heard from, and its count decides
        /// whether the mount link stays open. Clients that give no id are stored as "legacy".
        /// </summary>
        private static readonly Dictionary<string, DateTime> openClients = new Dictionary<string, DateTime>();
        /// <summary>
        /// Last speed chosen through SETSPEED or SETSLEWRATE. It is never read back from the mount.
        /// </summary>
        private static Lx200Connection.Lx200Speed currentSpeed = Lx200Connection.Lx200Speed.Guide;
        private static string trackingRateText = "Sidereal";
        private static bool trackingEnabled = true;
        private static bool soundEnabled = true;
        private static string statusText = "Ready";
        /// <summary>
        /// Mirror of openClients.Count, written with Interlocked so the delayed shutdown callback
        /// can read it without the lock.
        /// </summary>
        private static int openCount;
        /// <summary>
        /// True while an exit is pending. OPEN clears it, which makes a pending shutdown callback
        /// return without exiting.
        /// </summary>
        private static bool shutdownScheduled;
        /// <summary>
        /// Registered panel ids. A panel's number is its position in this list plus one.
        /// </summary>
        private static readonly List<string> controlPanelIds = new List<string>();
        /// <summary>
        /// Maps a panel id to its owning client id, so a client's panels can be dropped when it
        /// closes or expires.
        /// </summary>
        private static readonly Dictionary<string, string> controlPanelOwners = new Dictionary<string, string>();
        /// <summary>
        /// NaN until the first successful read from the mount.
        /// </summary>
        private static double cachedRightAscension = double.NaN;
        private static double cachedDeclination = double.NaN;
        private static double cachedAzimuth = double.NaN;
        private static double cachedAltitude = double.NaN;
        private static bool cachedIsSlewing;
        /// <summary>
        /// Set by MOVE or raw move commands and cleared by the matching stop. Any true flag makes
        /// ISSLEWING report motion whatever the mount's own slewing reply says.
        /// </summary>
        private static bool movingNorth;
        private static bool movingSouth;
        private static bool movingEast;
        private static bool movingWest;
        /// <summary>
        /// DateTime.MinValue marks a cache as stale, because the time elapsed since it always
        /// exceeds the cache lifetime.
        /// </summary>
        private static DateTime cachedEquatorialUtc = DateTime.MinValue;
        private static DateTime cachedHorizontalUtc = DateTime.MinValue;
        private static DateTime cachedSlewingUtc = DateTime.MinValue;
        /// <summary>
        /// True once the matching cache holds a value from the mount. While false, a failed refresh
        /// rethrows instead of serving old values.
        /// </summary>
        private static bool hasEquatorialTelemetry;
        private static bool hasHorizontalTelemetry;
        private static bool hasSlewingTelemetry;
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// Held for the life of the process outside Windows; see Main.
        /// </summary>
        private static NamedPipeServerStream unixPipeKeeper;

        private static void Main()
        {
            // Unhandled exceptions on any thread are only logged here; the runtime still
            // terminates the process afterwards.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                Log("Unhandled exception: " + args.ExceptionObject);
            };

            Log("ObvaNex.Server started.");
            // The watchdog starts before the first pipe exists, so leases are checked even while
            // the listener is blocked waiting.
            StartClientLeaseWatchdog();
            // On Unix the pipe's socket is deleted whenever its last server instance is disposed,
            // so one instance that is never waited on keeps the name alive between requests. On
            // Windows an idle instance would take a client and never answer it.
            if (!IsWindows)
            {
                unixPipeKeeper = CreatePipe();
            }
            // Each pass creates a fresh pipe instance and blocks until a client connects. The
            // connected pipe goes to the thread pool, so the loop can open the next instance at
            // once.
            while (true)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreatePipe();
                    LogRequest("Pipe listener ready.");
                    pipe.WaitForConnection();
                    ThreadPool.QueueUserWorkItem(HandleClient, pipe);
                }
                catch (Exception ex)
                {
                    Log("Listener error: " + ex);
                    // A pipe that failed while waiting is released, so failures do not use up
                    // the pipe instances.
                    if (pipe != null)
                    {
                        pipe.Dispose();
                    }
                    // The pause keeps a persistent failure, such as all pipe instances being busy,
                    // from spinning the loop.
                    Thread.Sleep(1000);
                }
            }
        }

        private static NamedPipeServerStream CreatePipe()
        {
            // Outside Windows the runtime has no Windows identities or pipe security, so the same
            // pipe is created without the access rule.
            if (!IsWindows)
            {
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut, MaxPipeServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096);
            }

            // The access rule grants the account running the server full control of the pipe. No
            // other rule is added to this security object.
            var security = new PipeSecurity();
            var currentUser = WindowsIdentity.GetCurrent().User;
            security.AddAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.FullControl, AccessControlType.Allow));

            // Byte mode with 4096-byte buffers. Each call adds another instance under the same
            // pipe name.
            return new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                MaxPipeServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.None,
                4096,
                4096,
                security);
        }

        /// <summary>
        /// Serves exactly one request per connection: read one line, execute it, write one reply
        /// line, then dispose the pipe. Any exception from parsing or executing becomes an "ERR"
        /// reply carrying the Base64 exception message, so the client gets a line back unless the
        /// pipe itself fails.
        /// </summary>
        private static void HandleClient(object state)
        {
            NamedPipeServerStream pipe = (NamedPipeServerStream)state;
            StreamReader reader = null;
            StreamWriter writer = null;
            try
            {
                // detectEncodingFromByteOrderMarks is false, so a leading byte order mark stays in
                // the first line and is removed later by StripByteOrderMark. leaveOpen is true so
                // the pipe can be disposed last, in finally.
                reader = new StreamReader(pipe, PipeEncoding, false, 1024, true);
                // AutoFlush pushes each reply onto the pipe as soon as it is written, before the
                // finally block disposes anything.
                writer = new StreamWriter(pipe, PipeEncoding, 1024, true) { AutoFlush = true };
                string request = reader.ReadLine();
                LogRequest("Request: " + RequestName(request));
                string response = Execute(request);
                LogRequest("Response OK: " + RequestName(request));
                // The payload is Base64, so tabs or line breaks inside a response cannot break the
                // one-line, tab-separated reply format.
                writer.WriteLine("OK\t" + Encode(response));
            }
            catch (Exception ex)
            {
                Log("Response ERR: " + ex);
                try
                {
                    // writer is null when creating the reader or writer failed, and then no reply
                    // can be sent.
                    if (writer != null)
                    {
                        writer.WriteLine("ERR\t" + Encode(ex.Message));
                    }
                }
                catch (Exception writeEx)
                {
                    Log("Failed to write error response: " + writeEx);
                }
            }
            finally
            {
                // Writer and reader are disposed before the pipe because they were opened with
                // leaveOpen and do not close it themselves.
                DisposeQuietly(writer);
                DisposeQuietly(reader);
                DisposeQuietly(pipe);
            }
        }

        /// <summary>
        /// Splits a request into tab-separated fields: a case-insensitive action name, then its
        /// arguments. String arguments arrive Base64-encoded and numbers in invariant culture.
        /// Missing fields, bad Base64 or unparsable numbers throw, and HandleClient turns that into
        /// an ERR reply. Returns the unencoded response text, where an empty string means success
        /// with no data.
        /// </summary>
        private static string Execute(string request)
        {
            if (string.IsNullOrWhiteSpace(request))
            {
                throw new InvalidOperationException("Empty request.");
            }

            string[] parts = request.Split('\t');
            string action = StripByteOrderMark(parts[0]).ToUpperInvariant();
            // PING touches no shared state and is answered without the lock, so it still replies
            // while another request is holding the mount.
            if (action == "PING")
            {
                return "PONG";
            }
            // Lease messages are handled before the main switch. CLIENTCLOSED has the same effect
            // as CLOSE.
            if (action == "CLIENTCLOSED")
            {
                lock (connectionLock)
                {
                    MarkClientClosed(parts.Length > 1 ? parts[1] : string.Empty);
                    CloseConnectionIfNoClients();
                }
                return string.Empty;
            }
            if (action == "CLIENTALIVE")
            {
                lock (connectionLock)
                {
                    MarkClientAlive(parts.Length > 1 ? parts[1] : string.Empty);
                }
                return string.Empty;
            }

            // Everything below runs under connectionLock, so mount commands from different clients
            // never interleave on the link.
            lock (connectionLock)
            {
                switch (action)
                {
                    case "OPEN":
                        // OPEN fields are port, baud rate, read and write timeouts, site latitude,
                        // longitude and elevation. An optional client id follows in field 8, and
                        // an optional connection type and address in fields 9 and 10; without them
                        // the type defaults to "COM".
                        ProfileSettings settings = new ProfileSettings
                        {
                            ComPort = Decode(parts[1]),
                            BaudRate = ParseInt(parts[2]),
                            ReadTimeout = ParseInt(parts[3]),
                            WriteTimeout = ParseInt(parts[4]),
                            SiteLatitude = ParseDouble(parts[5]),
                            SiteLongitude = ParseDouble(parts[6]),
                            SiteElevation = ParseDouble(parts[7]),
                            ConnectionType = parts.Length > 9 ? Decode(parts[9]) : ProfileSettings.ConnectionTypeCom,
                            IpAddress = parts.Length > 10 ? Decode(parts[10]) : string.Empty
                        };
                        // Only the first OPEN applies its settings to the link. Later clients join
                        // the already open connection, and their parsed settings go unused.
                        if (!connection.IsOpen)
                        {
                            Log("Opening LX200 connection " + settings.ConnectionDisplayName + ".");
                            connection.Open(settings);
                            Log("LX200 connection open.");
                        }
                        // Opening or joining clears cached readings, so the new client's first
                        // reads come from the mount.
                        InvalidateTelemetryCache();
                        // Clearing the flag cancels an exit scheduled when the previous last
                        // client left.
                        shutdownScheduled = false;
                        // Clients sending fewer than nine fields are all counted under the single
                        // id "legacy".
                        MarkClientOpen(parts.Length > 8 ? parts[8] : "legacy");
                        return string.Empty;
                    case "CLOSE":
                        MarkClientClosed(parts.Length > 1 ? parts[1] : string.Empty);
                        // CLOSE leaves the mount link open while any other lease remains.
                        CloseConnectionIfNoClients();
                        return string.Empty;
                    // SEND writes a raw command that expects no reply. The command text is also
                    // fed to UpdateStateFromCommand, so motion flags, tracking and status follow
                    // raw commands too.
                    case "SEND":
                        string command = Decode(parts[1]);
                        connection.SendCommand(command);
                        UpdateStateFromCommand(command);
                        InvalidateTelemetryCache();
                        return string.Empty;
                    case "QUERY":
                        string query = Decode(parts[1]);
                        string normalizedQuery = NormalizeCommand(query);
                        // Right ascension and declination queries are answered from the cache,
                        // formatted like the mount's own replies, so frequent polling does not
                        // reach the link. For example, 5.5 hours is returned as "05:30:00".
                        if (normalizedQuery == ":GR#")
                        {
                            return FormatRawRightAscension(GetCachedRightAscension());
                        }
                        if (normalizedQuery == ":GD#")
                        {
                            return FormatRawDeclination(GetCachedDeclination());
                        }
                        // Any other query goes to the mount. Only ":MS#", in any letter case, also
                        // empties the cache.
                        string response = connection.Query(query);
                        UpdateStateFromQuery(query, response);
                        if (IsStateChangingQuery(query))
                        {
                            InvalidateTelemetryCache();
                        }
                        return response;
                    case "QUERYCHAR":
                        string charQuery = Decode(parts[1]);
                        char ch = connection.QueryChar(charQuery);
                        UpdateStateFromQuery(charQuery, ch.ToString());
                        if (IsStateChangingQuery(charQuery))
                        {
                            InvalidateTelemetryCache();
                        }
                        return ch.ToString();
                    case "SETDATETIME":
                        // Field 1 is a DateTime tick count in invariant culture. Field 2 is a flag
                        // that is true only for "1".
                        connection.SetLocalDateTime(new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture)), parts[2] == "1");
                        InvalidateTelemetryCache();
                        statusText = "TIME OK";
                        return string.Empty;
                    case "SETSITE":
                        connection.SetSite(ParseDouble(parts[1]), ParseDouble(parts[2]));
                        InvalidateTelemetryCache();
                        statusText = "SITE OK";
                        return string.Empty;
                    case "SETTRACKING":
                        // Any value other than "1" disables tracking.
                        trackingEnabled = parts[1] == "1";
                        connection.SetTrackingEnabled(trackingEnabled);
                        InvalidateTelemetryCache();
                        statusText = trackingEnabled ? "TRACK ON" : "TRACK OFF";
                        return string.Empty;
                    // Target coordinates are passed straight through and change neither the cache
                    // nor the status text.
                    case "SETTARGETRA":
                        connection.SetTargetRightAscension(ParseDouble(parts[1]));
                        return string.Empty;
                    case "SETTARGETDEC":
                        connection.SetTargetDeclination(ParseDouble(parts[1]));
                        return string.Empty;
                    case "GETRA":
                        // GET coordinate replies are plain invariant-culture numbers, unlike the
                        // LX200-formatted QUERY replies.
                        return Format(GetCachedRightAscension());
                    case "GETDEC":
                        return Format(GetCachedDeclination());
                    case "GETALT":
                        return Format(GetCachedAltitude());
                    case "GETAZ":
                        return Format(GetCachedAzimuth());
                    case "GETSIDEREAL":
                        // Sidereal time, pier side and OnStep status are read from the mount on
                        // every call, without caching.
                        return Format(connection.GetSiderealTime());
                    case "GETPIERSIDE":
                        return connection.GetPierSide();
                    case "GETONSTEP":
                        return connection.GetOnStepStatus();
                    case "ISSLEWING":
                        // An axis moved by MOVE counts as slewing even when the cached mount reply
                        // says it is not.
                        return (IsMovingByAxisCommand() || GetCachedIsSlewing()) ? "1" : "0";
                    case "MOVE":
                        // Enum.Parse requires an exact, case-sensitive TelescopeDirection member
                        // name or its numeric value.
                        var direction = ParseDirection(parts[1]);
                        connection.Move(direction);
                        SetAxisMoving(direction, true);
                        InvalidateTelemetryCache();
                        statusText = "Move " + DirectionText(direction);
                        return string.Empty;
                    case "STOP":
                        var stopDirection = ParseDirection(parts[1]);
                        connection.Stop(stopDirection);
                        SetAxisMoving(stopDirection, false);
                        InvalidateTelemetryCache();
                        statusText = "Stop " + DirectionText(stopDirection);
                        return string.Empty;
                    case "STOPALL":
                        // STOPALL clears every axis flag, so ISSLEWING then depends only on the
                        // mount's reply.
                        connection.StopAll();
                        ClearAxisMoving();
                        InvalidateTelemetryCache();
                        statusText = "STOP";
                        return string.Empty;
                    case "SETSLEWRATE":
                        double rate = ParseDouble(parts[1]);
                        // The rate is mapped to a named speed band for the status text and
                        // snapshot; SpeedFromRate holds the thresholds.
                        currentSpeed = SpeedFromRate(rate);
                        connection.SetSlewRate(rate);
                        InvalidateTelemetryCache();
                        statusText = "Speed " + SpeedText(currentSpeed);
                        return string.Empty;
                    case "SETSPEED":
                        // SETSPEED takes an Lx200Speed member name or number rather than a rate.
                        currentSpeed = (Lx200Connection.Lx200Speed)Enum.Parse(typeof(Lx200Connection.Lx200Speed), parts[1]);
                        connection.SetSpeed(currentSpeed);
                        InvalidateTelemetryCache();
                        statusText = "Speed " + SpeedText(currentSpeed);
                        return string.Empty;
                    case "FINDHOME":
                        connection.FindHome();
                        InvalidateTelemetryCache();
                        statusText = "HOME";
                        return string.Empty;
                    // The snapshot and the tracking, speed, status and sound getters read
                    // server-held values. Only stale position or slewing caches cause mount
                    // traffic.
                    case "GETPANELSNAPSHOT":
                        return CreateControlPanelSnapshot();
                    case "GETTRACKING":
                        return trackingEnabled ? "1" : "0";
                    case "GETTRACKINGRATE":
                        return trackingRateText;
                    case "GETSPEED":
                        return currentSpeed.ToString();
                    case "GETSTATUS":
                        return statusText;
                    case "SETSTATUS":
                        statusText = Decode(parts[1]);
                        return string.Empty;
                    case "GETSOUND":
                        return soundEnabled ? "1" : "0";
                    case "SETSOUND":
                        // The sound flag is only stored and reported; nothing here sends it to the
                        // mount.
                        soundEnabled = parts[1] == "1";
                        statusText = soundEnabled ? "SOUND ON" : "SOUND OFF";
                        return string.Empty;
                    case "REGISTERPANEL":
                        // Field 1 is the panel id and optional field 2 the owning client id. The
                        // reply is the panel's 1-based number.
                        return RegisterControlPanel(parts[1], parts.Length > 2 ? parts[2] : string.Empty).ToString(CultureInfo.InvariantCulture);
                    case "UNREGISTERPANEL":
                        UnregisterControlPanel(parts[1]);
                        return string.Empty;
                    case "GETPANELNUMBER":
                        return GetControlPanelNumber(parts[1], parts.Length > 2 ? parts[2] : string.Empty).ToString(CultureInfo.InvariantCulture);
                    default:
                        // Unknown actions become an ERR reply naming the action.
                        throw new InvalidOperationException("Unknown server command: " + action);
                }
            }
        }

        /// <summary>
        /// Removes a client from the lease table and returns how many remain. An empty id first
        /// targets the "legacy" entry. Failing that, it clears the table only when at most one
        /// client is open and otherwise does nothing. Named ids also drop that client's panels.
        /// Callers hold connectionLock.
        /// </summary>
        private static int MarkClientClosed(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                if (!openClients.Remove("legacy"))
                {
                    if (openClients.Count <= 1)
                    {
                        openClients.Clear();
                    }
                    else
                    {
                        Log("Ignoring close without client id while " + openClients.Count + " clients are open.");
                    }
                }
            }
            else
            {
                openClients.Remove(clientId);
                RemoveControlPanelsForClient(clientId);
            }
            // Once nobody is left, panel numbering starts over and a delayed exit is scheduled.
            if (openClients.Count == 0)
            {
                controlPanelIds.Clear();
                controlPanelOwners.Clear();
                ScheduleShutdownIfIdle();
            }
            // openCount is republished after every change so the shutdown callback sees the
            // current count.
            Interlocked.Exchange(ref openCount, openClients.Count);
            Log("Open count=" + openClients.Count + ".");
            return openClients.Count;
        }

        /// <summary>
        /// Renews a lease. Only ids already added by OPEN are renewed, so an alive message cannot
        /// bring back a client that was closed or expired.
        /// </summary>
        private static void MarkClientAlive(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = "legacy";
            }
            if (!openClients.ContainsKey(clientId))
            {
                Log("Ignoring alive from unknown client: " + clientId);
                return;
            }
            openClients[clientId] = DateTime.UtcNow;
            Interlocked.Exchange(ref openCount, openClients.Count);
            Log("Open count=" + openClients.Count + ".");
        }

        /// <summary>
        /// Adds the client, or renews its lease if it is already present. Repeated OPENs from one
        /// id count once.
        /// </summary>
        private static void MarkClientOpen(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = "legacy";
            }
            openClients[clientId] = DateTime.UtcNow;
            Interlocked.Exchange(ref openCount, openClients.Count);
            Log("Open count=" + openClients.Count + ".");
        }

        /// <summary>
        /// Closes the mount link only when the lease table is empty. It is called after closes and
        /// after expiries, under connectionLock.
        /// </summary>
        private static void CloseConnectionIfNoClients()
        {
            if (openClients.Count != 0)
            {
                Log("LX200 connection remains open because " + openClients.Count + " clients are still connected.");
                return;
            }
            if (connection.IsOpen)
            {
                Log("Closing LX200 connection.");
                connection.Close();
            }
        }

        private static void StartClientLeaseWatchdog()
        {
            // As a background thread it does not keep the process alive.
            Thread thread = new Thread(ClientLeaseWatchdogLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Checks leases every two seconds forever. Exceptions are logged and the loop continues,
        /// so one failure does not stop expiry.
        /// </summary>
        private static void ClientLeaseWatchdogLoop()
        {
            while (true)
            {
                Thread.Sleep(ClientLeaseWatchdogIntervalMilliseconds);
                try
                {
                    lock (connectionLock)
                    {
                        if (ExpireStaleClients())
                        {
                            CloseConnectionIfNoClients();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Client lease watchdog failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when at least one client was removed, so the link is reconsidered only
        /// after a change. For example, a client last heard 59.9 seconds ago is kept, while one
        /// heard 60 or more seconds ago is removed with its panels.
        /// </summary>
        private static bool ExpireStaleClients()
        {
            if (openClients.Count == 0)
            {
                return false;
            }
            DateTime now = DateTime.UtcNow;
            List<string> expired = null;
            foreach (KeyValuePair<string, DateTime> pair in openClients)
            {
                if ((now - pair.Value).TotalSeconds >= ClientLeaseTimeoutSeconds)
                {
                    if (expired == null)
                    {
                        expired = new List<string>();
                    }
                    expired.Add(pair.Key);
                }
            }
            if (expired == null)
            {
                return false;
            }
            // Removal happens after the scan because a Dictionary cannot be changed while it is
            // being enumerated.
            for (int i = 0; i < expired.Count; i++)
            {
                openClients.Remove(expired[i]);
                RemoveControlPanelsForClient(expired[i]);
                Log("Expired silent client: " + expired[i]);
            }
            if (openClients.Count == 0)
            {
                controlPanelIds.Clear();
                controlPanelOwners.Clear();
                ScheduleShutdownIfIdle();
            }
            Interlocked.Exchange(ref openCount, openClients.Count);
            Log("Open count=" + openClients.Count + ".");
            return true;
        }

        /// <summary>
        /// Returns the panel's 1-based position, adding it at the end if it is new. Numbers are not
        /// fixed: with panels A, B and C numbered 1, 2 and 3, unregistering A makes B number 1 and
        /// C number 2. An empty client id leaves any earlier owner in place. A panel with no owner
        /// stays until the lease table empties.
        /// </summary>
        private static int RegisterControlPanel(string panelId, string clientId)
        {
            int index = controlPanelIds.IndexOf(panelId);
            if (index < 0)
            {
                controlPanelIds.Add(panelId);
                index = controlPanelIds.Count - 1;
            }
            if (!string.IsNullOrEmpty(clientId))
            {
                controlPanelOwners[panelId] = clientId;
            }
            return index + 1;
        }

        private static void UnregisterControlPanel(string panelId)
        {
            controlPanelIds.Remove(panelId);
            controlPanelOwners.Remove(panelId);
        }

        /// <summary>
        /// Asking for a number registers an unknown panel, so the caller always gets a number back.
        /// </summary>
        private static int GetControlPanelNumber(string panelId, string clientId)
        {
            return RegisterControlPanel(panelId, clientId);
        }

        private static void RemoveControlPanelsForClient(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                return;
            }
            // Walking backwards keeps RemoveAt from shifting entries that have not been checked
            // yet.
            for (int i = controlPanelIds.Count - 1; i >= 0; i--)
            {
                string panelId = controlPanelIds[i];
                string owner;
                if (controlPanelOwners.TryGetValue(panelId, out owner) && string.Equals(owner, clientId, StringComparison.Ordinal))
                {
                    controlPanelIds.RemoveAt(i);
                    controlPanelOwners.Remove(panelId);
                }
            }
        }

        /// <summary>
        /// The flag keeps repeated idle events from queuing more than one exit callback.
        /// </summary>
        private static void ScheduleShutdownIfIdle()
        {
            if (shutdownScheduled)
            {
                return;
            }
            shutdownScheduled = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The half-second wait lets a client that reconnects at once send OPEN. That
                // raises openCount or clears the flag, and the callback then returns without
                // exiting.
                Thread.Sleep(500);
                if (Volatile.Read(ref openCount) != 0 || !Volatile.Read(ref shutdownScheduled))
                {
                    return;
                }
                Log("No connected clients remain. ObvaNex.Server is exiting.");
                Environment.Exit(0);
            });
        }

        /// <summary>
        /// Builds one tab-separated line of ten fields in this order: RA hours, Dec degrees,
        /// azimuth, altitude, slewing flag, Base64 speed label, Base64 tracking rate, tracking
        /// flag, Base64 status and sound flag. A failed position read becomes "NaN" and a failed
        /// slewing read becomes 0, so a panel still gets a snapshot while the mount does not
        /// answer.
        /// </summary>
        private static string CreateControlPanelSnapshot()
        {
            double ra = ReadCoordinate(delegate { return GetCachedRightAscension(); });
            double dec = ReadCoordinate(delegate { return GetCachedDeclination(); });
            double azimuth = ReadCoordinate(delegate { return GetCachedAzimuth(); });
            double altitude = ReadCoordinate(delegate { return GetCachedAltitude(); });
            bool slewing = ReadSlewing();

            return Format(ra) + "\t"
                + Format(dec) + "\t"
                + Format(azimuth) + "\t"
                + Format(altitude) + "\t"
                + (slewing ? "1" : "0") + "\t"
                + Encode(SpeedText(currentSpeed)) + "\t"
                + Encode(trackingRateText) + "\t"
                + (trackingEnabled ? "1" : "0") + "\t"
                + Encode(statusText) + "\t"
                + (soundEnabled ? "1" : "0");
        }

        /// <summary>
        /// Any exception from read yields NaN, which Format renders as "NaN".
        /// </summary>
        private static double ReadCoordinate(Func<double> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return double.NaN;
            }
        }

        private static bool ReadSlewing()
        {
            try
            {
                return IsMovingByAxisCommand() || GetCachedIsSlewing();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each getter refreshes its cache group first. RA and Dec refresh together, as do azimuth
        /// and altitude, so one stale read updates both values of the pair.
        /// </summary>
        private static double GetCachedRightAscension()
        {
            RefreshEquatorialTelemetryIfNeeded();
            return cachedRightAscension;
        }

        private static double GetCachedDeclination()
        {
            RefreshEquatorialTelemetryIfNeeded();
            return cachedDeclination;
        }

        private static double GetCachedAzimuth()
        {
            RefreshHorizontalTelemetryIfNeeded();
            return cachedAzimuth;
        }

        private static double GetCachedAltitude()
        {
            RefreshHorizontalTelemetryIfNeeded();
            return cachedAltitude;
        }

        private static bool GetCachedIsSlewing()
        {
            RefreshSlewingTelemetryIfNeeded();
            return cachedIsSlewing;
        }

        /// <summary>
        /// Reads both equatorial values from the mount only when the cache is two seconds old or
        /// more. On failure it rethrows if there is no earlier reading. Otherwise it keeps the old
        /// values and restamps them, so the next attempt waits a full interval instead of retrying
        /// on every call. If the RA read succeeds and the Dec read fails, the new RA is kept beside
        /// the old Dec.
        /// </summary>
        private static void RefreshEquatorialTelemetryIfNeeded()
        {
            if (IsTelemetryFresh(cachedEquatorialUtc, EquatorialTelemetryCacheMilliseconds))
            {
                return;
            }
            try
            {
                cachedRightAscension = connection.GetRightAscension();
                cachedDeclination = connection.GetDeclination();
                cachedEquatorialUtc = DateTime.UtcNow;
                hasEquatorialTelemetry = true;
            }
            catch
            {
                if (!hasEquatorialTelemetry)
                {
                    throw;
                }
                cachedEquatorialUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Follows the same rules as the equatorial refresh, with a three-second lifetime.
        /// </summary>
        private static void RefreshHorizontalTelemetryIfNeeded()
        {
            if (IsTelemetryFresh(cachedHorizontalUtc, HorizontalTelemetryCacheMilliseconds))
            {
                return;
            }
            try
            {
                cachedAzimuth = connection.GetAzimuth();
                cachedAltitude = connection.GetAltitude();
                cachedHorizontalUtc = DateTime.UtcNow;
                hasHorizontalTelemetry = true;
            }
            catch
            {
                if (!hasHorizontalTelemetry)
                {
                    throw;
                }
                cachedHorizontalUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Follows the same rules with a one-second lifetime, the shortest of the three.
        /// </summary>
        private static void RefreshSlewingTelemetryIfNeeded()
        {
            if (IsTelemetryFresh(cachedSlewingUtc, SlewingTelemetryCacheMilliseconds))
            {
                return;
            }
            try
            {
                cachedIsSlewing = connection.IsOnStepSlewing();
                cachedSlewingUtc = DateTime.UtcNow;
                hasSlewingTelemetry = true;
            }
            catch
            {
                if (!hasSlewingTelemetry)
                {
                    throw;
                }
                cachedSlewingUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Fresh means strictly younger than the lifetime. A MinValue timestamp is always stale.
        /// </summary>
        private static bool IsTelemetryFresh(DateTime timestampUtc, int cacheMilliseconds)
        {
            return (DateTime.UtcNow - timestampUtc).TotalMilliseconds < cacheMilliseconds;
        }

        /// <summary>
        /// Also clears the has-flags, so the first read after a command must succeed at the mount
        /// or throw, rather than fall back on values from before the command.
        /// </summary>
        private static void InvalidateTelemetryCache()
        {
            cachedEquatorialUtc = DateTime.MinValue;
            cachedHorizontalUtc = DateTime.MinValue;
            cachedSlewingUtc = DateTime.MinValue;
            hasEquatorialTelemetry = false;
            hasHorizontalTelemetry = false;
            hasSlewingTelemetry = false;
        }

        /// <summary>
        /// Mirrors the effect of a raw LX200 command on the server's own state. Stop and move
        /// commands are matched case-sensitively on trimmed text, because NormalizeCommand would
        /// uppercase their lowercase direction letters. Tracking and goto commands are matched
        /// after uppercasing. Commands not listed leave state unchanged.
        /// </summary>
        private static void UpdateStateFromCommand(string command)
        {
            string trimmed = (command ?? string.Empty).Trim();
            // ":Q#" stops all axes, so every motion flag is cleared.
            if (trimmed == ":Q#")
            {
                ClearAxisMoving();
                statusText = "STOP";
                return;
            }
            if (trimmed == ":Qn#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.North, false);
                statusText = "Stop N";
                return;
            }
            if (trimmed == ":Qs#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.South, false);
                statusText = "Stop S";
                return;
            }
            if (trimmed == ":Qe#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.East, false);
                statusText = "Stop E";
                return;
            }
            if (trimmed == ":Qw#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.West, false);
                statusText = "Stop W";
                return;
            }
            if (trimmed == ":Mn#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.North, true);
                statusText = "Move N";
                return;
            }
            if (trimmed == ":Ms#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.South, true);
                statusText = "Move S";
                return;
            }
            if (trimmed == ":Me#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.East, true);
                statusText = "Move E";
                return;
            }
            if (trimmed == ":Mw#")
            {
                SetAxisMoving(Lx200Connection.TelescopeDirection.West, true);
                statusText = "Move W";
                return;
            }

            // For example, " :te# " normalizes to ":TE#" and turns tracking on.
            string text = NormalizeCommand(command);
            if (text == ":TE#")
            {
                trackingEnabled = true;
                statusText = "TRACK ON";
            }
            else if (text == ":TD#")
            {
                trackingEnabled = false;
                statusText = "TRACK OFF";
            }
            else if (text == ":TQ#")
            {
                // The rate commands select a rate and also turn tracking on.
                trackingEnabled = true;
                trackingRateText = "Sidereal";
                statusText = trackingRateText;
            }
            else if (text == ":TL#")
            {
                trackingEnabled = true;
                trackingRateText = "Moon";
                statusText = trackingRateText;
            }
            else if (text == ":TS#")
            {
                trackingEnabled = true;
                trackingRateText = "Sun";
                statusText = trackingRateText;
            }
            else if (text == ":MS#")
            {
                // Only the status changes here; goto motion shows up through the mount's slewing
                // reply.
                statusText = "GOTO";
            }
        }

        private static bool IsMovingByAxisCommand()
        {
            return movingNorth || movingSouth || movingEast || movingWest;
        }

        /// <summary>
        /// Directions outside the four cases leave every flag unchanged.
        /// </summary>
        private static void SetAxisMoving(Lx200Connection.TelescopeDirection direction, bool moving)
        {
            switch (direction)
            {
                case Lx200Connection.TelescopeDirection.North:
                    movingNorth = moving;
                    break;
                case Lx200Connection.TelescopeDirection.South:
                    movingSouth = moving;
                    break;
                case Lx200Connection.TelescopeDirection.East:
                    movingEast = moving;
                    break;
                case Lx200Connection.TelescopeDirection.West:
                    movingWest = moving;
                    break;
            }
        }

        private static void ClearAxisMoving()
        {
            movingNorth = false;
            movingSouth = false;
            movingEast = false;
            movingWest = false;
        }

        /// <summary>
        /// A ":MS#" query whose reply starts with "0" sets the GOTO status; a refused one leaves
        /// the status as it was. Other queries pass through UpdateStateFromCommand, so raw motion
        /// and tracking commands sent as queries are tracked too.
        /// </summary>
        private static void UpdateStateFromQuery(string command, string response)
        {
            if (IsStateChangingQuery(command) && !string.IsNullOrEmpty(response) && response.StartsWith("0", StringComparison.Ordinal))
            {
                statusText = "GOTO";
            }
            else if (!IsStateChangingQuery(command))
            {
                UpdateStateFromCommand(command);
            }
        }

        private static bool IsStateChangingQuery(string command)
        {
            return NormalizeCommand(command) == ":MS#";
        }

        private static string NormalizeCommand(string command)
        {
            return (command ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Maps a rate to a band by upper limits: up to 0.1 is Guide, up to 0.5 FourX, up to 2.0
        /// TwentyFourX, and anything higher Slew. For example, 0.3 gives FourX and 2.5 gives Slew,
        /// while zero and negative rates give Guide.
        /// </summary>
        private static Lx200Connection.Lx200Speed SpeedFromRate(double rate)
        {
            if (rate <= 0.1)
            {
                return Lx200Connection.Lx200Speed.Guide;
            }
            if (rate <= 0.5)
            {
                return Lx200Connection.Lx200Speed.FourX;
            }
            if (rate <= 2.0)
            {
                return Lx200Connection.Lx200Speed.TwentyFourX;
            }
            return Lx200Connection.Lx200Speed.Slew;
        }

        private static Lx200Connection.TelescopeDirection ParseDirection(string value)
        {
            return (Lx200Connection.TelescopeDirection)Enum.Parse(typeof(Lx200Connection.TelescopeDirection), value);
        }

        private static int ParseInt(string value)
        {
            return int.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant culture keeps "1.5" meaning one and a half whatever the server's regional
        /// settings.
        /// </summary>
        private static double ParseDouble(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces "HH:MM:SS" from hours, wrapping into the 0 to 24 range first. For example, -1.0
        /// becomes 23.0 and "23:00:00", and 25.5 becomes 1.5, 5400 seconds and "01:30:00". The
        /// final modulo turns a value that rounds up to 86400 seconds, such as 23.99999 hours, into
        /// "00:00:00".
        /// </summary>
        private static string FormatRawRightAscension(double hours)
        {
            hours %= 24.0;
            if (hours < 0.0)
            {
                hours += 24.0;
            }

            int totalSeconds = ((int)Math.Round(hours * 3600.0)) % 86400;
            int hh = totalSeconds / 3600;
            int mm = (totalSeconds % 3600) / 60;
            int ss = totalSeconds % 60;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", hh, mm, ss);
        }

        /// <summary>
        /// Produces "sDD*MM:SS" from degrees clamped to ±90. For example, -12.5 gives sign '-',
        /// 45000 seconds and 12 degrees 30 minutes 0 seconds, so "-12*30:00". A value of 95 is
        /// clamped to "+90*00:00".
        /// </summary>
        private static string FormatRawDeclination(double degrees)
        {
            double clamped = Math.Max(-90.0, Math.Min(90.0, degrees));
            char sign = clamped < 0.0 ? '-' : '+';
            int totalSeconds = (int)Math.Round(Math.Abs(clamped) * 3600.0);
            int dd = totalSeconds / 3600;
            int mm = (totalSeconds % 3600) / 60;
            int ss = totalSeconds % 60;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}*{2:00}:{3:00}", sign, dd, mm, ss);
        }

        /// <summary>
        /// These labels appear in status text and snapshots. Any value outside the four members
        /// shows as "Unknown".
        /// </summary>
        private static string SpeedText(Lx200Connection.Lx200Speed speed)
        {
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

        /// <summary>
        /// Base64 over UTF-8, with null treated like an empty string.
        /// </summary>
        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Invalid Base64 throws FormatException, which reaches the client as an ERR reply.
        /// </summary>
        private static string Decode(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
        }

        /// <summary>
        /// Returns only the action name, so the Base64 arguments never reach the log.
        /// </summary>
        private static string RequestName(string request)
        {
            request = StripByteOrderMark(request);
            if (string.IsNullOrWhiteSpace(request))
            {
                return "(empty)";
            }
            int tab = request.IndexOf('\t');
            return tab >= 0 ? request.Substring(0, tab) : request;
        }

        /// <summary>
        /// Appends a local-time-stamped line to server.log under the local application data folder,
        /// creating the folder when needed. Every failure is swallowed, so logging cannot fail a
        /// request or the watchdog.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvoTia");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "server.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static void LogRequest(string message)
        {
            if (VerboseRequestLogging)
            {
                Log(message);
            }
        }

        /// <summary>
        /// Disposing can throw IOException once the client has gone. That and
        /// ObjectDisposedException are ignored, so the remaining objects are still disposed.
        /// </summary>
        private static void DisposeQuietly(IDisposable disposable)
        {
            if (disposable == null)
            {
                return;
            }
            try
            {
                disposable.Dispose();
            }
            catch (IOException ex)
            {
                LogRequest("Dispose ignored IOException: " + ex.Message);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Removes a single leading U+FEFF left by a client that wrote a byte order mark before its
        /// request. Null and empty values pass through unchanged.
        /// </summary>
        private static string StripByteOrderMark(string value)
        {
            return !string.IsNullOrEmpty(value) && value[0] == '\uFEFF' ? value.Substring(1) : value;
        }
    }
}
