/*
 * Forwards mount commands, queries and settings to a local background server over a named pipe,
 * one connection per request. Every call builds a request of a command word plus tab-separated
 * arguments, makes sure the server answers (launching it if needed), sends it with retries and a
 * timeout, and unpacks an "OK" reply or raises a DriverException. Open registers this instance's
 * client id with the server and starts a background loop that reports the client alive every two
 * seconds until Close. A failure that looks like a lost link closes the session, raises
 * ConnectionLost and shows one self-closing notice per session.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ASCOM.GarvoTia.Telescope
{
    internal sealed class ServerConnectionClient : ILx200Connection, IDisposable
    {
        private const string PipeName = "GarvoTia.Server";
        private const int ConnectTimeoutMilliseconds = 1000;
        /// <summary>
        /// Most requests may take up to 15 seconds to answer; the close, keep-alive and ping paths
        /// use the shorter limits below so shutdown and liveness checks fail fast.
        /// </summary>
        private const int ResponseTimeoutMilliseconds = 15000;
        private const int CloseResponseTimeoutMilliseconds = 1000;
        private const int ClientClosedTimeoutMilliseconds = 500;
        /// <summary>
        /// A keep-alive may take up to 5 seconds. That is longer than the 2-second interval between
        /// sends, so a slow reply delays the next send rather than overlapping it.
        /// </summary>
        private const int ClientAliveTimeoutMilliseconds = 5000;
        private const int ClientAliveIntervalMilliseconds = 2000;
        private const int PingTimeoutMilliseconds = 2000;
        /// <summary>
        /// Only transport failures are retried, up to 5 attempts. Server errors and timeouts are
        /// rethrown at once.
        /// </summary>
        private const int TransportRetryCount = 5;
        /// <summary>
        /// No byte order mark is written, so the server sees the command word as the first
        /// characters of each request.
        /// </summary>
        private static readonly Encoding PipeEncoding = new UTF8Encoding(false);
        private static readonly bool VerboseRequestLogging = false;
        /// <summary>
        /// The contact time and the notice flag are static, so every instance in the process shares
        /// the knowledge that the server recently answered and shares one connection-lost notice.
        /// </summary>
        private static readonly object serverContactLock = new object();
        private static DateTime lastServerContactUtc = DateTime.MinValue;
        private static int connectionLostMessageShown;
        private readonly object stateLock = new object();
        /// <summary>
        /// Identifies this instance to the server in OPEN, keep-alive, close and panel registration
        /// requests, so the server can tell several driver instances apart.
        /// </summary>
        private readonly string clientId = Guid.NewGuid().ToString("N");
        private Thread clientAliveThread;
        private ManualResetEvent clientAliveStopEvent;
        private bool isOpen;

        internal event EventHandler ConnectionLost;

        public bool IsOpen
        {
            get
            {
                lock (stateLock)
                {
                    return isOpen;
                }
            }
        }

        /// <summary>
        /// The server must be reachable before OPEN is sent. The open flag is set only after the
        /// server accepts OPEN, so a rejected open leaves the instance closed and no keep-alive
        /// thread running.
        /// </summary>
        public void Open(ProfileSettings settings)
        {
            EnsureServerRunning();
            // Free-text values such as the port name, connection type and IP address are
            // Base64-encoded so tabs or line breaks in them cannot break the tab- and line-based
            // framing. Numbers are sent in invariant culture so a comma decimal separator never
            // reaches the server.
            SendToServer(
                "OPEN",
                Encode(settings.ComPort ?? "COM1"),
                settings.BaudRate.ToString(CultureInfo.InvariantCulture),
                settings.ReadTimeout.ToString(CultureInfo.InvariantCulture),
                settings.WriteTimeout.ToString(CultureInfo.InvariantCulture),
                settings.SiteLatitude.ToString(CultureInfo.InvariantCulture),
                settings.SiteLongitude.ToString(CultureInfo.InvariantCulture),
                settings.SiteElevation.ToString(CultureInfo.InvariantCulture),
                clientId,
                Encode(settings.ConnectionType ?? ProfileSettings.ConnectionTypeCom),
                Encode(settings.IpAddress ?? string.Empty));
            lock (stateLock)
            {
                isOpen = true;
            }
            // Re-arms the shared notice so a link lost in this new session shows a notice again.
            Interlocked.Exchange(ref connectionLostMessageShown, 0);
            StartClientAliveThread();
        }

        /// <summary>
        /// The flag is cleared before the keep-alive thread is stopped, so the loop sees the closed
        /// state and exits. Calling Close again is harmless: only the first call after an open
        /// sends the close notice.
        /// </summary>
        public void Close()
        {
            bool wasOpen;
            lock (stateLock)
            {
                wasOpen = isOpen;
                isOpen = false;
            }
            StopClientAliveThread();
            if (!wasOpen)
            {
                return;
            }
            try
            {
                // Uses the path that never launches the server, so closing after the server has
                // gone does not start it again. A failure is only logged because the session is
                // already marked closed.
                SendExistingServerWithTimeout("CLIENTCLOSED", ClientClosedTimeoutMilliseconds, clientId);
            }
            catch (Exception ex)
            {
                Log("Client closed notification failed: " + ex.Message);
            }
        }

        public void SendCommand(string command)
        {
            SendToServer("SEND", Encode(command));
        }

        public string Query(string command)
        {
            return SendToServer("QUERY", Encode(command));
        }

        public char QueryChar(string command)
        {
            string response = SendToServer("QUERYCHAR", Encode(command));
            // An empty reply is treated as an error rather than returning a default character,
            // because indexing an empty string would throw anyway.
            if (string.IsNullOrEmpty(response))
            {
                throw new DriverException("No response from ObvaNex.Server.");
            }
            return response[0];
        }

        public void SetLocalDateTime(DateTime localDateTime, bool sendUtcOffset)
        {
            // The local time travels as its tick count, so the server receives the exact value
            // without any date formatting or culture. The flag is sent as "1" or "0".
            SendToServer("SETDATETIME", localDateTime.Ticks.ToString(CultureInfo.InvariantCulture), sendUtcOffset ? "1" : "0");
        }

        public void SetSite(double latitude, double longitude)
        {
            // For example, SetSite(35.5, 139.7) sends the request "SETSITE\t35.5\t139.7".
            SendToServer("SETSITE", Format(latitude), Format(longitude));
        }

        public void SetTrackingEnabled(bool enabled)
        {
            SendToServer("SETTRACKING", enabled ? "1" : "0");
        }

        public void SetTargetRightAscension(double hours)
        {
            SendToServer("SETTARGETRA", Format(hours));
        }

        public void SetTargetDeclination(double degrees)
        {
            SendToServer("SETTARGETDEC", Format(degrees));
        }

        public double GetRightAscension()
        {
            return ParseDouble(SendToServer("GETRA"));
        }

        public double GetDeclination()
        {
            return ParseDouble(SendToServer("GETDEC"));
        }

        public double GetAltitude()
        {
            return ParseDouble(SendToServer("GETALT"));
        }

        public double GetAzimuth()
        {
            return ParseDouble(SendToServer("GETAZ"));
        }

        public double GetSiderealTime()
        {
            return ParseDouble(SendToServer("GETSIDEREAL"));
        }

        public string GetPierSide()
        {
            return SendToServer("GETPIERSIDE");
        }

        public string GetOnStepStatus()
        {
            return SendToServer("GETONSTEP");
        }

        public bool IsOnStepSlewing()
        {
            // Any reply other than "1", including an empty one, counts as not slewing.
            return SendToServer("ISSLEWING") == "1";
        }

        public void Move(Lx200Connection.TelescopeDirection direction)
        {
            SendToServer("MOVE", direction.ToString());
        }

        public void Stop(Lx200Connection.TelescopeDirection direction)
        {
            SendToServer("STOP", direction.ToString());
        }

        public void StopAll()
        {
            SendToServer("STOPALL");
        }

        public void SetSlewRate(double rate)
        {
            SendToServer("SETSLEWRATE", Format(rate));
        }

        public void SetSpeed(Lx200Connection.Lx200Speed speed)
        {
            SendToServer("SETSPEED", speed.ToString());
        }

        public void FindHome()
        {
            SendToServer("FINDHOME");
        }

        /// <summary>
        /// The reply holds at least ten tab-separated fields: four invariant-culture numbers, flags
        /// as "1"/"0", and text fields that are Base64-encoded a second time inside the already
        /// decoded reply. Fields past the tenth are ignored.
        /// </summary>
        internal ControlPanelSnapshot GetControlPanelSnapshot()
        {
            var parts = SendToServer("GETPANELSNAPSHOT").Split('\t');
            // With fewer than ten fields the indexing below would fail, so the reply is rejected
            // with a clear error instead.
            if (parts.Length < 10)
            {
                throw new DriverException("Invalid control panel snapshot from ObvaNex.Server.");
            }
            return new ControlPanelSnapshot
            {
                RightAscension = ParseDouble(parts[0]),
                Declination = ParseDouble(parts[1]),
                Azimuth = ParseDouble(parts[2]),
                Altitude = ParseDouble(parts[3]),
                IsSlewing = parts[4] == "1",
                SpeedText = Decode(parts[5]),
                TrackingRateText = Decode(parts[6]),
                TrackingEnabled = parts[7] == "1",
                StatusText = Decode(parts[8]),
                SoundEnabled = parts[9] == "1"
            };
        }

        internal void SetSoundEnabled(bool enabled)
        {
            SendToServer("SETSOUND", enabled ? "1" : "0");
        }

        internal int RegisterControlPanel(string panelId)
        {
            // The server returns the panel number as invariant-culture digits; a non-numeric reply
            // makes int.Parse throw a FormatException.
            return int.Parse(SendToServer("REGISTERPANEL", panelId, clientId), CultureInfo.InvariantCulture);
        }

        internal void UnregisterControlPanel(string panelId)
        {
            SendToServer("UNREGISTERPANEL", panelId);
        }

        internal int GetControlPanelNumber(string panelId)
        {
            return int.Parse(SendToServer("GETPANELNUMBER", panelId, clientId), CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called. It goes through the same Close path, which sends
        /// a close notice only when the instance was still open.
        /// </summary>
        ~ServerConnectionClient()
        {
            Close();
        }

        /// <summary>
        /// Called only from Open. The null check means a second Open on an open instance reuses the
        /// running loop instead of starting another.
        /// </summary>
        private void StartClientAliveThread()
        {
            lock (stateLock)
            {
                if (clientAliveThread != null)
                {
                    return;
                }
                var stopEvent = new ManualResetEvent(false);
                clientAliveStopEvent = stopEvent;
                // The lambda captures the local event, not the field, so the loop keeps waiting on
                // its own event after StopClientAliveThread clears the fields.
                clientAliveThread = new Thread(() => ClientAliveLoop(stopEvent))
                {
                    IsBackground = true
                };
                clientAliveThread.Start();
            }
        }

        private void StopClientAliveThread()
        {
            Thread thread;
            ManualResetEvent stopEvent;
            lock (stateLock)
            {
                // The fields are swapped out under the lock, so a concurrent Start cannot pick up
                // a thread that is being stopped.
                thread = clientAliveThread;
                stopEvent = clientAliveStopEvent;
                clientAliveThread = null;
                clientAliveStopEvent = null;
            }
            if (stopEvent != null)
            {
                stopEvent.Set();
            }
            // The current-thread check stops the keep-alive thread from joining itself. The
            // 7-second wait is longer than the 5-second keep-alive timeout, so a keep-alive
            // already in flight can finish.
            if (thread != null && thread != Thread.CurrentThread && thread.IsAlive)
            {
                thread.Join(7000);
            }
            // The event is disposed only when the thread has surely ended; otherwise it is left
            // for the still-running thread, which may wait on it once more.
            if (stopEvent != null && (thread == null || !thread.IsAlive))
            {
                stopEvent.Dispose();
            }
        }

        /// <summary>
        /// WaitOne returns true as soon as the stop event is set, ending the loop; a 2-second
        /// timeout without a signal sends one keep-alive.
        /// </summary>
        private void ClientAliveLoop(ManualResetEvent stopEvent)
        {
            while (!stopEvent.WaitOne(ClientAliveIntervalMilliseconds))
            {
                lock (stateLock)
                {
                    if (!isOpen)
                    {
                        return;
                    }
                }
                try
                {
                    // Keep-alive failures are only logged. They never close the session or show
                    // the notice, because this path bypasses SendToServer.
                    SendExistingServerWithTimeout("CLIENTALIVE", ClientAliveTimeoutMilliseconds, clientId);
                }
                catch (Exception ex)
                {
                    Log("Client alive notification failed: " + ex.Message);
                }
            }
        }

        private static string Send(string command, params string[] args)
        {
            return SendWithTimeout(command, ResponseTimeoutMilliseconds, args);
        }

        /// <summary>
        /// Wraps every public request. Only failures classified as a lost link trigger the close
        /// and notify path, and the original exception is always rethrown to the caller.
        /// </summary>
        private string SendToServer(string command, params string[] args)
        {
            try
            {
                return Send(command, args);
            }
            catch (Exception ex)
            {
                if (IsServerConnectionLostException(ex))
                {
                    HandleConnectionLost(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// The open flag is read first so that only a session that was open is closed and reported.
        /// Close clears the flag, so a second failure in the same session does nothing more.
        /// </summary>
        private void HandleConnectionLost(Exception exception)
        {
            bool wasOpen;
            lock (stateLock)
            {
                wasOpen = isOpen;
            }
            if (wasOpen)
            {
                Close();
                OnConnectionLost();
            }
            // Interlocked.Exchange returns the previous value, so among all instances only the
            // first caller after an Open sees 0 and shows the notice.
            if (wasOpen && Interlocked.Exchange(ref connectionLostMessageShown, 1) == 0)
            {
                ShowConnectionLostMessage(exception);
            }
        }

        private void OnConnectionLost()
        {
            EventHandler handler = ConnectionLost;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static void ShowConnectionLostMessage(Exception exception)
        {
            try
            {
                // The notice runs on its own background STA thread with its own message loop. The
                // failing call is not blocked, and no UI thread is needed from the caller.
                var thread = new Thread(ShowConnectionLostMessageThread)
                {
                    IsBackground = true
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start(exception.Message);
            }
            catch (Exception ex)
            {
                Log("Connection lost message failed: " + ex.Message);
            }
        }

        private static void ShowConnectionLostMessageThread(object state)
        {
            try
            {
                using (var form = new ConnectionLostNotificationForm(state as string ?? string.Empty))
                {
                    // Application.Run blocks this thread until the form closes, either from its
                    // own timer or by disposal at process exit.
                    Application.Run(form);
                }
            }
            catch (Exception ex)
            {
                Log("Connection lost message thread failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Before each attempt the server is confirmed or started. For example, a pipe error clears
        /// the contact time, waits 200 ms and pings or relaunches the server; after 5 failed
        /// attempts the last transport message is wrapped in a DriverException.
        /// </summary>
        private static string SendWithTimeout(string command, int responseTimeoutMilliseconds, params string[] args)
        {
            EnsureServerRunning();
            string request = command;
            // The request is the command word followed by each argument after a tab; for example,
            // "SETTRACKING" with "1" becomes "SETTRACKING\t1".
            for (int i = 0; i < args.Length; i++)
            {
                request += "\t" + args[i];
            }

            Exception lastTransportException = null;
            for (int attempt = 0; attempt < TransportRetryCount; attempt++)
            {
                try
                {
                    LogRequest("Request: " + command);
                    string response = SendRawWithTimeout(request, responseTimeoutMilliseconds);
                    // A reply of any kind proves the server is alive, so contact is marked before
                    // the reply is parsed, even when it carries an error.
                    MarkServerContact();
                    string value = ParseResponse(response);
                    LogRequest("Response OK: " + command);
                    return value;
                }
                catch (DriverException ex)
                {
                    Log("Response ERR: " + command + " " + ex.Message);
                    throw;
                }
                catch (TimeoutException ex)
                {
                    // A timeout is not retried. It becomes a DriverException whose message
                    // IsServerConnectionLostException recognizes, so the session is treated as
                    // lost; for example, 15000 ms is reported as 15 seconds.
                    Log("Response timeout: " + command + " " + ex.Message);
                    throw new DriverException("ObvaNex.Server did not respond to " + command + " within " + (responseTimeoutMilliseconds / 1000).ToString() + " seconds.", ex);
                }
                catch (Exception ex)
                {
                    lastTransportException = ex;
                    Log("Transport error: " + command + " attempt " + (attempt + 1).ToString(CultureInfo.InvariantCulture) + " " + ex.Message);
                    InvalidateServerContact();
                    Thread.Sleep(200);
                    EnsureServerRunning();
                }
            }
            throw new DriverException("Cannot communicate with ObvaNex.Server. " + (lastTransportException == null ? string.Empty : lastTransportException.Message));
        }

        /// <summary>
        /// Sends once, with no server launch and no retry, and lets every exception reach the
        /// caller. Close and the keep-alive loop use it so they never start a new server.
        /// </summary>
        private static string SendExistingServerWithTimeout(string command, int responseTimeoutMilliseconds, params string[] args)
        {
            string request = command;
            for (int i = 0; i < args.Length; i++)
            {
                request += "\t" + args[i];
            }
            LogRequest("Request: " + command);
            string response = SendRawWithTimeout(request, responseTimeoutMilliseconds);
            MarkServerContact();
            string value = ParseResponse(response);
            LogRequest("Response OK: " + command);
            return value;
        }

        /// <summary>
        /// Runs the blocking pipe exchange on a worker thread so the caller can stop waiting after
        /// the timeout. On timeout the pipe is closed, which ends the worker's blocked exchange; the
        /// background worker does not keep the process alive.
        /// </summary>
        private static string SendRawWithTimeout(string request, int timeoutMilliseconds)
        {
            string response = null;
            Exception error = null;
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            var thread = new Thread(() =>
            {
                try
                {
                    response = SendRaw(request, pipe);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            })
            {
                IsBackground = true
            };
            thread.Start();
            if (!thread.Join(timeoutMilliseconds))
            {
                pipe.Dispose();
                throw new TimeoutException("No response for " + RequestName(request) + ".");
            }
            if (error != null)
            {
                // Rethrows the worker's exception on the calling thread so the retry and lost-link
                // logic see the real IOException or TimeoutException.
                throw error;
            }
            return response;
        }

        private static string SendRaw(string request, NamedPipeClientStream pipe)
        {
            // Each request opens a new pipe connection, sends one line and reads one line. No
            // connection state is held between requests.
            using (pipe)
            {
                // Connect throws TimeoutException if the server does not accept within one second.
                // That surfaces as a timeout rather than a retried transport error.
                pipe.Connect(ConnectTimeoutMilliseconds);
                using (var writer = new StreamWriter(pipe, PipeEncoding, 1024, true))
                using (var reader = new StreamReader(pipe, PipeEncoding, false, 1024, true))
                {
                    writer.AutoFlush = true;
                    writer.WriteLine(request);
                    string response = reader.ReadLine();
                    // ReadLine returns null when the server closes the pipe before sending a full
                    // line. This is reported as an IOException so it counts as a lost link.
                    if (response == null)
                    {
                        throw new IOException("ObvaNex.Server closed the connection without a response.");
                    }
                    return response;
                }
            }
        }

        /// <summary>
        /// A reply is a status word, optionally followed by a tab and a Base64 payload. "OK"
        /// returns the decoded payload, or an empty string if there is none; any other status
        /// raises a DriverException with the decoded message.
        /// </summary>
        private static string ParseResponse(string response)
        {
            response = StripByteOrderMark(response);
            // The split is limited to two parts, so tabs inside the payload stay with it.
            string[] parts = response.Split(new[] { '\t' }, 2);
            if (parts.Length == 0)
            {
                throw new DriverException("Invalid response from ObvaNex.Server.");
            }
            if (parts[0] == "OK")
            {
                return parts.Length > 1 ? Decode(parts[1]) : string.Empty;
            }
            throw new DriverException(parts.Length > 1 ? Decode(parts[1]) : "Unknown ObvaNex.Server error.");
        }

        /// <summary>
        /// Skips the check if any request succeeded in the last 2 seconds, then tries a ping, and
        /// only then launches the server executable from the driver's own folder.
        /// </summary>
        private static void EnsureServerRunning()
        {
            if (HasRecentServerContact())
            {
                return;
            }
            if (TryPingServer())
            {
                return;
            }

            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            string directory = Path.GetDirectoryName(assemblyPath);
            string serverPath = Path.Combine(directory, "ObvaNex.Server.exe");
            if (!File.Exists(serverPath))
            {
                throw new DriverException("ObvaNex.Server.exe was not found next to the ASCOM driver DLL: " + serverPath);
            }

            Log("Starting server: " + serverPath);
            Process.Start(new ProcessStartInfo
            {
                FileName = serverPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(serverPath)
            });

            // Polls 10 times at 500 ms intervals, about 5 seconds plus any ping timeouts, before
            // giving up on a server that was just launched.
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(500);
                if (TryPingServer())
                {
                    Log("Server started.");
                    return;
                }
            }
            throw new DriverException("ObvaNex.Server.exe was started but did not respond.");
        }

        private static bool TryPingServer()
        {
            try
            {
                // The ping goes straight to the pipe with a 2-second limit. Any failure, including
                // an error reply, counts as the server being unavailable, and a successful ping
                // refreshes the contact time.
                bool available = ParseResponse(SendRawWithTimeout("PING", PingTimeoutMilliseconds)) == "PONG";
                if (available)
                {
                    MarkServerContact();
                }
                return available;
            }
            catch (Exception ex)
            {
                Log("Ping failed: " + ex.Message);
                return false;
            }
        }

        private static bool HasRecentServerContact()
        {
            lock (serverContactLock)
            {
                var age = DateTime.UtcNow - lastServerContactUtc;
                // For example, a request answered 1.5 seconds ago skips the ping, while one
                // answered 2.0 seconds ago does not. The MinValue start time always gives a large
                // age.
                return age.TotalSeconds < 2;
            }
        }

        private static void MarkServerContact()
        {
            lock (serverContactLock)
            {
                lastServerContactUtc = DateTime.UtcNow;
            }
        }

        private static void InvalidateServerContact()
        {
            lock (serverContactLock)
            {
                // Resetting to MinValue forces the next EnsureServerRunning to ping instead of
                // trusting the last contact time.
                lastServerContactUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Null becomes the empty string, so a missing value is sent as an empty field rather than
        /// failing.
        /// </summary>
        internal static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        internal static string Decode(string value)
        {
            // Throws FormatException if the server sends text that is not valid Base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
        }

        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static double ParseDouble(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Treats timeouts, pipe IO errors and disposed streams as a lost link, along with the
        /// exceptions this class raises for timeouts, exhausted retries and a closed pipe, which it
        /// recognizes by their message text. It then checks inner exceptions recursively until none
        /// is left.
        /// </summary>
        private static bool IsServerConnectionLostException(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }

            if (exception is TimeoutException || exception is IOException || exception is ObjectDisposedException)
            {
                return true;
            }

            string message = exception.Message ?? string.Empty;
            if (message.IndexOf("ObvaNex.Server did not respond", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Cannot communicate with ObvaNex.Server", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("closed the connection", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return IsServerConnectionLostException(exception.InnerException);
        }

        /// <summary>
        /// Returns the command word alone, or "(empty)", so timeout messages name the request
        /// without its arguments.
        /// </summary>
        private static string RequestName(string request)
        {
            request = StripByteOrderMark(request);
            if (string.IsNullOrWhiteSpace(request))
            {
                return "(empty)";
            }
            int tabIndex = request.IndexOf('\t');
            if (tabIndex >= 0)
            {
                return request.Substring(0, tabIndex);
            }
            return request;
        }

        /// <summary>
        /// Appends a timestamped line to a log file under the user's local application data folder.
        /// Every error is swallowed so logging can never break a mount request.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string logDirectory = Path.Combine(root, "GarvoTia");
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(Path.Combine(logDirectory, "client.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static void LogRequest(string message)
        {
            // The switch is fixed at false, so per-request lines are never written and only errors
            // and lifecycle events reach the log.
            if (VerboseRequestLogging)
            {
                Log(message);
            }
        }

        private static string StripByteOrderMark(string value)
        {
            // Removes a leading U+FEFF so a reply that starts with a byte order mark still matches
            // "OK".
            return !string.IsNullOrEmpty(value) && value[0] == '\uFEFF' ? value.Substring(1) : value;
        }

        /// <summary>
        /// A borderless, topmost notice with no close button. It relies on its timer to close and
        /// end the message loop.
        /// </summary>
        private sealed class ConnectionLostNotificationForm : Form
        {
            private readonly System.Windows.Forms.Timer closeTimer;

            internal ConnectionLostNotificationForm(string detail)
            {
                Text = "ObvaNex ASCOM";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                TopMost = true;
                ShowInTaskbar = false;
                MaximizeBox = false;
                MinimizeBox = false;
                ControlBox = false;
                ClientSize = new System.Drawing.Size(540, 190);
                BackColor = System.Drawing.Color.FromArgb(31, 34, 38);
                ForeColor = System.Drawing.Color.WhiteSmoke;

                var accent = new Panel();
                accent.BackColor = System.Drawing.Color.FromArgb(132, 80, 190);
                accent.Location = new System.Drawing.Point(0, 0);
                accent.Size = new System.Drawing.Size(10, ClientSize.Height);
                accent.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
                Controls.Add(accent);

                var header = new Panel();
                header.BackColor = System.Drawing.Color.FromArgb(78, 52, 132);
                header.Location = new System.Drawing.Point(10, 0);
                header.Size = new System.Drawing.Size(ClientSize.Width - 10, 58);
                header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(header);

                var heading = new Label();
                heading.AutoSize = false;
                // The heading and body texts are fixed strings; the body adds the failure message
                // on a second line when one is present.
                heading.Text = "IP接続が切断されました";
                heading.Font = new System.Drawing.Font(Font.FontFamily, 15, System.Drawing.FontStyle.Bold);
                heading.ForeColor = System.Drawing.Color.White;
                heading.BackColor = header.BackColor;
                heading.Location = new System.Drawing.Point(18, 12);
                heading.Size = new System.Drawing.Size(494, 36);
                heading.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                header.Controls.Add(heading);

                var body = new Label();
                body.AutoSize = false;
                body.Font = new System.Drawing.Font(Font.FontFamily, 12, System.Drawing.FontStyle.Regular);
                body.ForeColor = System.Drawing.Color.WhiteSmoke;
                body.BackColor = BackColor;
                body.Text = "望遠鏡との接続を解除しました。";
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    body.Text += Environment.NewLine + detail;
                }
                body.Location = new System.Drawing.Point(28, 76);
                body.Size = new System.Drawing.Size(490, 92);
                body.TextAlign = System.Drawing.ContentAlignment.TopLeft;
                Controls.Add(body);

                closeTimer = new System.Windows.Forms.Timer();
                // Closes itself 5 seconds after it is shown, since the window has no control box
                // to dismiss it.
                closeTimer.Interval = 5000;
                closeTimer.Tick += delegate
                {
                    closeTimer.Stop();
                    Close();
                };
                // The timer starts only when the form is first shown, so the 5 seconds count from
                // the moment the user can see it. Forcing it topmost and active brings it in front
                // of other windows.
                Shown += delegate
                {
                    System.Media.SystemSounds.Exclamation.Play();
                    TopMost = true;
                    BringToFront();
                    Activate();
                    closeTimer.Start();
                };
            }

            protected override void Dispose(bool disposing)
            {
                // Only the managed timer needs explicit disposal; the controls are released by the
                // base Form.
                if (disposing)
                {
                    closeTimer.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
