/*
 * Talks to the mount over either a serial port or a TCP socket, turning pointing, motion, speed,
 * site and time requests into LX200-style text commands and parsing replies that end in '#'. Every
 * exchange takes the same lock and follows the same order: check the link is open, drain stale
 * input, write the command, then read a whole '#'-terminated reply, a single character, or a
 * one-character '1' acknowledgement. On a TCP link, a failure recognised as a dropped connection
 * closes the socket, reconnects from a private copy of the last settings, and repeats the same
 * command once before the error is wrapped and thrown. Because that recognition also matches the
 * "not open" error, a TCP command issued after Close reconnects by itself, while a serial one
 * simply fails. All outgoing numbers are formatted, and all replies parsed, with the invariant
 * culture.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace ASCOM.GarvoTia.Telescope
{
    internal sealed class Lx200Connection : ILx200Connection
    {
        /// <summary>
        /// Serializes each write-then-read exchange so two callers never interleave commands or
        /// take each other's replies. Close takes the same lock, and it is called from inside
        /// already-locked methods; C# locks are reentrant on the same thread, so that nesting does
        /// not block.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Reconnect makes up to this many attempts, each preceded by the delay below. A reconnect
        /// that never succeeds therefore holds the lock for about 3 seconds plus three connect
        /// timeouts before the command fails.
        /// </summary>
        private const int IpReconnectRetryCount = 3;
        private const int IpReconnectRetryDelayMilliseconds = 1000;
        private SerialPort serialPort;
        private TcpClient tcpClient;
        private NetworkStream tcpStream;
        /// <summary>
        /// Private snapshot taken in Open and used only by the reconnect logic. Edits the caller
        /// later makes to its own settings object do not change where a reconnect goes.
        /// </summary>
        private ProfileSettings lastSettings;
        /// <summary>
        /// Used only for error text, through PortText.
        /// </summary>
        private string portName;
        private int readTimeout;
        private int writeTimeout;
        /// <summary>
        /// Chooses the transport in Write, ReadChar and DiscardInBuffer. It is not cleared by
        /// Close, so after a dropped TCP link the reconnect path still knows the link was IP.
        /// </summary>
        private bool isIpConnection;

        public bool IsOpen
        {
            get
            {
                // A TCP link counts as open only while the client reports Connected and a stream
                // exists. Connected reflects the last socket operation, so a silently dropped link
                // can still read as open until the next write or read fails.
                lock (syncRoot)
                {
                    return (serialPort != null && serialPort.IsOpen)
                        || (tcpClient != null && tcpClient.Connected && tcpStream != null);
                }
            }
        }

        public void Open(ProfileSettings settings)
        {
            // An already-open connection is kept as it is, and the new settings are ignored. Close
            // must be called first to switch port, address or timeouts.
            if (IsOpen)
            {
                return;
            }

            portName = settings.ConnectionDisplayName;
            readTimeout = settings.ReadTimeout;
            writeTimeout = settings.WriteTimeout;
            isIpConnection = settings.IsIpConnection;
            // The copy is taken before either transport is opened, so a reconnect can be attempted
            // even if this first open later fails partway.
            lastSettings = CopySettings(settings);
            if (isIpConnection)
            {
                OpenTcp(settings);
                return;
            }

            try
            {
                // The serial link always runs at the fixed baud rate with 8 data bits, no parity
                // and one stop bit; the stored BaudRate value is not used here.
                serialPort = new SerialPort(settings.ComPort, ProfileSettings.FixedBaudRate, Parity.None, 8, StopBits.One);
                // Latin-1 reads each byte as one character, so the LX200 degree sign (0xDF)
                // arrives as '\u00df', as it does over TCP.
                serialPort.Encoding = Encoding.GetEncoding(28591);
                serialPort.Handshake = Handshake.None;
                serialPort.ReadTimeout = settings.ReadTimeout;
                serialPort.WriteTimeout = settings.WriteTimeout;
                serialPort.NewLine = "#";
                serialPort.Open();
                // Drops any bytes left over from before the port was opened, so the first reply
                // read is not polluted by earlier traffic.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                // Releases a half-opened port before rethrowing, so IsOpen does not report true
                // after a failed open.
                Close();
                throw new DriverException(
                    "Cannot open ObvaNex serial port " + settings.ComPort + " at " +
                    ProfileSettings.FixedBaudRate.ToString(CultureInfo.InvariantCulture) +
                    ". Check that the mount is connected, powered on, and that no other application is using the port. " + ex.Message);
            }
        }

        private void OpenTcp(ProfileSettings settings)
        {
            System.Net.IPAddress address;
            // An unparsable address is rejected before the try block, so this error is not
            // rewrapped and there is nothing to close.
            if (!System.Net.IPAddress.TryParse(settings.IpAddress, out address))
            {
                throw new DriverException("Invalid ObvaNex IP address: " + (settings.IpAddress ?? string.Empty));
            }

            try
            {
                tcpClient = new TcpClient();
                tcpClient.NoDelay = true;
                tcpClient.ReceiveTimeout = settings.ReadTimeout;
                tcpClient.SendTimeout = settings.WriteTimeout;
                // BeginConnect plus WaitOne bounds the connect time by the read timeout. When the
                // wait expires, the TimeoutException is caught below, the client is closed, and
                // the error is reported as a DriverException naming the fixed port.
                IAsyncResult connect = tcpClient.BeginConnect(address, ProfileSettings.FixedIpPort, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(settings.ReadTimeout))
                {
                    throw new TimeoutException("Connection timed out.");
                }

                tcpClient.EndConnect(connect);
                tcpStream = tcpClient.GetStream();
                tcpStream.ReadTimeout = settings.ReadTimeout;
                tcpStream.WriteTimeout = settings.WriteTimeout;
            }
            catch (Exception ex)
            {
                Close();
                throw new DriverException(
                    "Cannot open ObvaNex IP connection " + settings.IpAddress + ":" +
                    ProfileSettings.FixedIpPort.ToString(CultureInfo.InvariantCulture) +
                    ". Check that the mount is connected, powered on, and reachable. " + ex.Message);
            }
        }

        /// <summary>
        /// Releases the stream, then the client, then the serial port, nulling each one. A second
        /// call therefore finds nothing left to release, which lets the error paths call Close
        /// freely.
        /// </summary>
        public void Close()
        {
            lock (syncRoot)
            {
                if (tcpStream != null)
                {
                    tcpStream.Close();
                    tcpStream.Dispose();
                    tcpStream = null;
                }

                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }

                if (serialPort != null)
                {
                    serialPort.Close();
                    serialPort.Dispose();
                    serialPort = null;
                }
            }
        }

        /// <summary>
        /// Sends a command that gets no reply. On failure it may reconnect and resend once; if the
        /// resend also fails, its exception replaces the first one in the final error.
        /// </summary>
        public void SendCommand(string command)
        {
            lock (syncRoot)
            {
                try
                {
                    EnsureOpen();
                    Write(command);
                    return;
                }
                catch (Exception ex)
                {
                    if (RecoverIpCommunicationFailure(ex))
                    {
                        try
                        {
                            Write(command);
                            return;
                        }
                        catch (Exception retryException)
                        {
                            ex = retryException;
                        }
                    }

                    // If the final error still looks like a lost TCP link, the socket is closed so
                    // that IsOpen reports false before the wrapped exception is thrown.
                    CloseIfIpCommunicationFailure(ex);
                    throw CreateCommunicationException("send " + command, ex);
                }
            }
        }

        /// <summary>
        /// Stale input is drained before writing, so a late reply to an earlier command is not
        /// mistaken for this answer. The result is the text before '#', trimmed, with the '#'
        /// removed.
        /// </summary>
        public string Query(string command)
        {
            lock (syncRoot)
            {
                try
                {
                    EnsureOpen();
                    DiscardInBuffer();
                    Write(command);
                    return ReadUntilHash(command);
                }
                catch (Exception ex)
                {
                    if (RecoverIpCommunicationFailure(ex))
                    {
                        try
                        {
                            DiscardInBuffer();
                            Write(command);
                            return ReadUntilHash(command);
                        }
                        catch (Exception retryException)
                        {
                            ex = retryException;
                        }
                    }

                    CloseIfIpCommunicationFailure(ex);
                    throw CreateCommunicationException("query " + command, ex);
                }
            }
        }

        /// <summary>
        /// Reads one character with no terminator. A negative value means the TCP stream has ended,
        /// and it is turned into a "No response" error, which the reconnect check recognises by its
        /// text.
        /// </summary>
        public char QueryChar(string command)
        {
            lock (syncRoot)
            {
                try
                {
                    EnsureOpen();
                    DiscardInBuffer();
                    Write(command);
                    int value = ReadChar();
                    if (value < 0)
                    {
                        throw new DriverException("No response from ObvaNex device.");
                    }
                    return (char)value;
                }
                catch (Exception ex)
                {
                    if (RecoverIpCommunicationFailure(ex))
                    {
                        try
                        {
                            DiscardInBuffer();
                            Write(command);
                            int retryValue = ReadChar();
                            if (retryValue < 0)
                            {
                                throw new DriverException("No response from ObvaNex device.");
                            }
                            return (char)retryValue;
                        }
                        catch (Exception retryException)
                        {
                            ex = retryException;
                        }
                    }

                    CloseIfIpCommunicationFailure(ex);
                    throw CreateCommunicationException("query " + command, ex);
                }
            }
        }

        /// <summary>
        /// With sendUtcOffset set, the mount gets standard (non-daylight) local time together with
        /// the zone's standard offset. For example, a zone with base offset -5 h in daylight time
        /// (-4 h) sends 14:00 local as 13:00 and sends ":SG+05#".
        /// </summary>
        public void SetLocalDateTime(DateTime localDateTime, bool sendUtcOffset)
        {
            DateTime normalizedLocalTime = localDateTime;
            if (sendUtcOffset)
            {
                TimeZoneInfo zone = TimeZoneInfo.Local;
                TimeSpan standardOffset = zone.BaseUtcOffset;
                if (zone.IsDaylightSavingTime(localDateTime))
                {
                    normalizedLocalTime = localDateTime - (zone.GetUtcOffset(localDateTime) - standardOffset);
                }

                // The sign is flipped and the value rounded to whole hours. A base offset of +9 h
                // gives -9, which is sent as ":SG-09#".
                int lx200UtcOffset = -(int)Math.Round(standardOffset.TotalHours);
                // The three format sections cover positive, negative and zero values, so zero is
                // sent as "+00".
                ExpectSuccess(string.Format(CultureInfo.InvariantCulture, ":SG{0:+00;-00;+00}#", lx200UtcOffset), "set UTC offset");
            }

            // Time is set before date, and each must be acknowledged with '1'. The date uses a
            // two-digit year (MM/dd/yy).
            ExpectSuccess(":SL" + normalizedLocalTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "#", "set local time");
            ExpectSuccess(":SC" + normalizedLocalTime.ToString("MM/dd/yy", CultureInfo.InvariantCulture) + "#", "set local date");
        }

        /// <summary>
        /// Latitude is sent before longitude. Each command must be acknowledged with '1', so a
        /// rejected latitude stops the call before the longitude is sent.
        /// </summary>
        public void SetSite(double latitude, double longitude)
        {
            ExpectSuccess(":St " + FormatSiteLatitude(latitude) + "#", "set site latitude");
            ExpectSuccess(":Sg " + FormatSiteLongitude(longitude) + "#", "set site longitude");
        }

        /// <summary>
        /// Sent without reading any reply, so the mount's refusal to change tracking would not be
        /// detected here.
        /// </summary>
        public void SetTrackingEnabled(bool enabled)
        {
            SendCommand(enabled ? ":Te#" : ":Td#");
        }

        /// <summary>
        /// Formatted as HH:MM:SS after wrapping into 0..24 hours; the mount must answer '1'.
        /// </summary>
        public void SetTargetRightAscension(double hours)
        {
            ExpectSuccess(":Sr " + FormatRa(hours) + "#", "set target right ascension");
        }

        /// <summary>
        /// Clamped to ±90° and formatted as sDD*MM:SS; the mount must answer '1'.
        /// </summary>
        public void SetTargetDeclination(double degrees)
        {
            ExpectSuccess(":Sd " + FormatDec(degrees) + "#", "set target declination");
        }

        public double GetRightAscension()
        {
            return ParseRa(Query(":GR#"));
        }

        public double GetDeclination()
        {
            return ParseDec(Query(":GD#"));
        }

        /// <summary>
        /// Altitude reuses the signed declination parser, so negative altitudes keep their sign.
        /// </summary>
        public double GetAltitude()
        {
            return ParseDec(Query(":GA#"));
        }

        /// <summary>
        /// Azimuth is parsed without sign handling; a reply with no separators is read as a plain
        /// number.
        /// </summary>
        public double GetAzimuth()
        {
            return ParseUnsignedDegrees(Query(":GZ#"));
        }

        public double GetSiderealTime()
        {
            return ParseRa(Query(":GS#"));
        }

        /// <summary>
        /// Returns the raw reply text unparsed.
        /// </summary>
        public string GetPierSide()
        {
            return Query(":Gm#");
        }

        /// <summary>
        /// Returns the raw status text; IsOnStepSlewing interprets it.
        /// </summary>
        public string GetOnStepStatus()
        {
            return Query(":GU#");
        }

        public bool IsOnStepSlewing()
        {
            return IsOnStepSlewingStatus(GetOnStepStatus());
        }

        /// <summary>
        /// Empty or whitespace-only status means "not slewing". Any 'h', 'g' or 'G' means slewing.
        /// Otherwise the mount counts as slewing unless an 'N' is present, so "N" gives false and
        /// "T" gives true.
        /// </summary>
        private static bool IsOnStepSlewingStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            if (status.IndexOf('h') >= 0 || status.IndexOf('g') >= 0 || status.IndexOf('G') >= 0)
            {
                return true;
            }

            // :GU# only reports N=not-slewing when no slew/move/home state is active.
            return status.IndexOf('N') < 0;
        }

        /// <summary>
        /// Starts motion in one direction until stopped, for example ":Mn#" for North. No reply is
        /// read.
        /// </summary>
        public void Move(TelescopeDirection direction)
        {
            SendCommand(":M" + DirectionCode(direction) + "#");
        }

        public void Stop(TelescopeDirection direction)
        {
            SendCommand(":Q" + DirectionCode(direction) + "#");
        }

        /// <summary>
        /// ":Q#" stops motion in all directions at once.
        /// </summary>
        public void StopAll()
        {
            SendCommand(":Q#");
        }

        /// <summary>
        /// Maps a rate onto the four fixed speeds. For example, 0.05 selects Guide, 0.3 selects
        /// FourX, 1.5 selects TwentyFourX and 3.0 selects Slew. Zero and negative rates also select
        /// Guide.
        /// </summary>
        public void SetSlewRate(double rate)
        {
            if (rate <= 0.1)
            {
                SetSpeed(Lx200Speed.Guide);
            }
            else if (rate <= 0.5)
            {
                SetSpeed(Lx200Speed.FourX);
            }
            else if (rate <= 2.0)
            {
                SetSpeed(Lx200Speed.TwentyFourX);
            }
            else
            {
                SetSpeed(Lx200Speed.Slew);
            }
        }

        public void SetSpeed(Lx200Speed speed)
        {
            switch (speed)
            {
                case Lx200Speed.Guide:
                    SendCommand(":RG#");
                    break;
                case Lx200Speed.FourX:
                    SendCommand(":RC#");
                    break;
                case Lx200Speed.TwentyFourX:
                    SendCommand(":RM#");
                    break;
                case Lx200Speed.Slew:
                    SendCommand(":RS#");
                    break;
                // Reached only by enum values outside the four named ones, for example an integer
                // cast to Lx200Speed.
                default:
                    throw new InvalidValueException("speed", speed.ToString(), "Guide, FourX, TwentyFourX or Slew");
            }
        }

        /// <summary>
        /// Sends the home command without reading any reply, so completion has to be observed by
        /// other queries.
        /// </summary>
        public void FindHome()
        {
            SendCommand(":hC#");
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Collects characters until '#'. A read timeout is turned into a "No response from
        /// ObvaNex" error, and the reconnect check matches that text, so a silent TCP mount
        /// triggers a reconnect.
        /// </summary>
        private string ReadUntilHash(string command)
        {
            StringBuilder response = new StringBuilder();
            while (true)
            {
                int value;
                try
                {
                    value = ReadChar();
                }
                catch (TimeoutException ex)
                {
                    throw new DriverException(
                        "No response from ObvaNex device on " + PortText() + " within " +
                        readTimeout.ToString() + " ms while waiting for " + command + ". " + ex.Message);
                }

                // A negative read means the TCP peer closed the stream.
                if (value < 0)
                {
                    throw new DriverException("No response from ObvaNex device.");
                }

                char ch = (char)value;
                if (ch == '#')
                {
                    return response.ToString().Trim();
                }
                response.Append(ch);
            }
        }

        /// <summary>
        /// Success means exactly one '1' character. A value of -1 from a closed stream, or any
        /// other character, fails with the received character in the message.
        /// </summary>
        private void ExpectSuccess(string command, string operation)
        {
            lock (syncRoot)
            {
                try
                {
                    EnsureOpen();
                    DiscardInBuffer();
                    Write(command);
                    int value = ReadChar();
                    // Drains anything the mount sent after the acknowledgement, so it is not read
                    // as the answer to the next command.
                    DiscardInBuffer();
                    if (value != '1')
                    {
                        throw new DriverException("ObvaNex failed to " + operation + ". Response: " + ((char)value));
                    }
                    return;
                }
                catch (Exception ex)
                {
                    if (RecoverIpCommunicationFailure(ex))
                    {
                        try
                        {
                            DiscardInBuffer();
                            Write(command);
                            int retryValue = ReadChar();
                            DiscardInBuffer();
                            if (retryValue != '1')
                            {
                                throw new DriverException("ObvaNex failed to " + operation + ". Response: " + ((char)retryValue));
                            }
                            return;
                        }
                        catch (Exception retryException)
                        {
                            ex = retryException;
                        }
                    }

                    CloseIfIpCommunicationFailure(ex);
                    throw CreateCommunicationException(operation, ex);
                }
            }
        }

        private void EnsureOpen()
        {
            if (!IsOpen)
            {
                // This message text is one of those IsConnectionFailure matches, so on a TCP link
                // a command on a closed connection starts a reconnect.
                throw new NotConnectedException("The ObvaNex connection is not open.");
            }
        }

        /// <summary>
        /// TCP sends the ASCII bytes and flushes immediately. The serial port encodes with the
        /// Latin-1 encoding set in Open, which gives the same bytes for these commands.
        /// </summary>
        private void Write(string command)
        {
            if (isIpConnection)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(command);
                tcpStream.Write(bytes, 0, bytes.Length);
                tcpStream.Flush();
                return;
            }

            serialPort.Write(command);
        }

        /// <summary>
        /// TCP returns -1 at end of stream. The serial read blocks until ReadTimeout and then
        /// throws TimeoutException.
        /// </summary>
        private int ReadChar()
        {
            if (isIpConnection)
            {
                return tcpStream.ReadByte();
            }

            return serialPort.ReadChar();
        }

        private void DiscardInBuffer()
        {
            if (!isIpConnection)
            {
                serialPort.DiscardInBuffer();
                return;
            }

            // Reads whatever the socket already holds, in chunks of up to 256 bytes, until
            // Available reaches zero. It never waits for bytes still in transit.
            byte[] scratch = new byte[256];
            while (tcpClient != null && tcpClient.Available > 0)
            {
                int count = Math.Min(scratch.Length, tcpClient.Available);
                tcpStream.Read(scratch, 0, count);
            }
        }

        /// <summary>
        /// Turns any failure into a DriverException for the caller. Existing DriverExceptions pass
        /// through unchanged, timeouts report the timeout value used, I/O-type errors get a
        /// cable/network hint, and anything else gets a generic message.
        /// </summary>
        private DriverException CreateCommunicationException(string operation, Exception exception)
        {
            if (exception is DriverException)
            {
                return (DriverException)exception;
            }

            if (exception is TimeoutException)
            {
                // Only operation names from SendCommand start with "send ", so only those report
                // the write timeout. Query, QueryChar and the ExpectSuccess operations, such as
                // "set site latitude", report the read timeout.
                int timeout = operation.StartsWith("send ", StringComparison.OrdinalIgnoreCase)
                    ? writeTimeout
                    : readTimeout;
                return new DriverException(
                    "No response from ObvaNex device on " + PortText() + " within " +
                    timeout.ToString() + " ms while trying to " + operation + ". Check that the mount is connected, powered on, and that the correct connection is selected. " +
                    exception.Message);
            }

            if (exception is System.IO.IOException ||
                exception is InvalidOperationException ||
                exception is UnauthorizedAccessException ||
                exception is SocketException)
            {
                return new DriverException(
                    "ObvaNex communication failed on " + PortText() + " while trying to " + operation + ". Check the cable or network connection. " +
                    exception.Message);
            }

            return new DriverException(
                "ObvaNex communication failed on " + PortText() + " while trying to " + operation + ". " +
                exception.Message);
        }

        /// <summary>
        /// A serial link is left open after errors; only a TCP link that looks dropped is closed.
        /// </summary>
        private void CloseIfIpCommunicationFailure(Exception exception)
        {
            if (isIpConnection && IsConnectionFailure(exception))
            {
                Close();
            }
        }

        /// <summary>
        /// Reconnects only when the link is TCP, the error looks like a lost connection, and
        /// settings were saved by Open. Returns true after the first successful OpenTcp; otherwise
        /// it closes after each failed attempt and returns false after three tries.
        /// </summary>
        private bool RecoverIpCommunicationFailure(Exception exception)
        {
            if (!isIpConnection || !IsConnectionFailure(exception) || lastSettings == null)
            {
                return false;
            }

            Close();
            for (int attempt = 0; attempt < IpReconnectRetryCount; attempt++)
            {
                try
                {
                    System.Threading.Thread.Sleep(IpReconnectRetryDelayMilliseconds);
                    OpenTcp(lastSettings);
                    return true;
                }
                catch
                {
                    Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Classifies an error as a lost connection by its type, or by specific message texts
        /// produced in this class. Changing those messages elsewhere changes which errors cause a
        /// reconnect. Wrapped DriverExceptions are checked through their inner exception,
        /// recursively.
        /// </summary>
        private static bool IsConnectionFailure(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }

            if (exception is TimeoutException ||
                exception is System.IO.IOException ||
                exception is InvalidOperationException ||
                exception is SocketException ||
                exception is ObjectDisposedException)
            {
                return true;
            }

            string message = exception.Message ?? string.Empty;
            if (message.IndexOf("No response from ObvaNex", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("ObvaNex communication failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("The ObvaNex connection is not open", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            DriverException driverException = exception as DriverException;
            return driverException != null && driverException.InnerException != null && IsConnectionFailure(driverException.InnerException);
        }

        /// <summary>
        /// Copies every stored field into a new object, so the snapshot shares no reference with
        /// the caller's settings.
        /// </summary>
        private static ProfileSettings CopySettings(ProfileSettings settings)
        {
            return new ProfileSettings
            {
                ConnectionType = settings.ConnectionType,
                ComPort = settings.ComPort,
                BaudRate = settings.BaudRate,
                IpAddress = settings.IpAddress,
                ReadTimeout = settings.ReadTimeout,
                WriteTimeout = settings.WriteTimeout,
                SiteLatitude = settings.SiteLatitude,
                SiteLongitude = settings.SiteLongitude,
                SiteElevation = settings.SiteElevation
            };
        }

        /// <summary>
        /// Falls back to a generic phrase when no display name was recorded, for example before
        /// Open has ever run.
        /// </summary>
        private string PortText()
        {
            if (!string.IsNullOrWhiteSpace(portName))
            {
                return portName;
            }

            return "the configured connection";
        }

        /// <summary>
        /// Produces the lower-case letter used after :M or :Q, for example West gives "w". Enum
        /// values outside the four named ones throw InvalidValueException.
        /// </summary>
        private static string DirectionCode(TelescopeDirection direction)
        {
            switch (direction)
            {
                case TelescopeDirection.North:
                    return "n";
                case TelescopeDirection.South:
                    return "s";
                case TelescopeDirection.East:
                    return "e";
                case TelescopeDirection.West:
                    return "w";
                default:
                    throw new InvalidValueException("direction", direction.ToString(), "North, South, East or West");
            }
        }

        /// <summary>
        /// Rounds to whole seconds and wraps a full day back to zero. For example, 23.99999 h
        /// rounds to 86400 s, which becomes 0 and is sent as "00:00:00"; 12.5125 h gives
        /// "12:30:45".
        /// </summary>
        private static string FormatRa(double hours)
        {
            hours = NormalizeHours(hours);
            int totalSeconds = (int)Math.Round(hours * 3600.0) % 86400;
            int hh = totalSeconds / 3600;
            int mm = (totalSeconds % 3600) / 60;
            int ss = totalSeconds % 60;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", hh, mm, ss);
        }

        /// <summary>
        /// Clamps to ±90° and rounds to whole arcseconds. For example, -5.5° gives 19800 s, which
        /// is 5° 30' 0", sent as "-05*30:00".
        /// </summary>
        private static string FormatDec(double degrees)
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
        /// Rounds to whole arcminutes. For example, 35.5° gives 2130 minutes, sent as "+35*30";
        /// 35.0° gives "+35*00".
        /// </summary>
        private static string FormatSiteLatitude(double degrees)
        {
            double clamped = Math.Max(-90.0, Math.Min(90.0, degrees));
            char sign = clamped < 0.0 ? '-' : '+';
            int totalMinutes = (int)Math.Round(Math.Abs(clamped) * 60.0);
            int dd = totalMinutes / 60;
            int mm = totalMinutes % 60;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}*{2:00}", sign, dd, mm);
        }

        private static string FormatSiteLongitude(double degrees)
        {
            // The sign is flipped before sending and the result wrapped into -180..180. For
            // example, 135.0 becomes -135 and is sent as "-135*00", while -200 becomes 200, wraps
            // to -160 and is sent as "-160*00".
            double lx200Longitude = -degrees;
            while (lx200Longitude < -180.0)
            {
                lx200Longitude += 360.0;
            }
            while (lx200Longitude > 180.0)
            {
                lx200Longitude -= 360.0;
            }

            char sign = lx200Longitude < 0.0 ? '-' : '+';
            int totalMinutes = (int)Math.Round(Math.Abs(lx200Longitude) * 60.0);
            int ddd = totalMinutes / 60;
            int mm = totalMinutes % 60;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:000}*{2:00}", sign, ddd, mm);
        }

        /// <summary>
        /// Accepts H:M or H:M:S, and the minutes may carry a fraction. For example, "12:30:45"
        /// gives 12.5125 h and "12:30.5" gives about 12.5083 h. The result is wrapped into 0..24.
        /// </summary>
        private static double ParseRa(string value)
        {
            string[] parts = value.Trim().Split(':');
            if (parts.Length < 2)
            {
                throw new DriverException("Invalid ObvaNex right ascension response: " + value);
            }

            double hours = ParseDouble(parts[0]);
            double minutes = ParseDouble(parts[1]);
            double seconds = parts.Length > 2 ? ParseDouble(parts[2]) : 0.0;
            return NormalizeHours(hours + minutes / 60.0 + seconds / 3600.0);
        }

        private static double ParseDec(string value)
        {
            string[] parts = value.Trim().Replace('*', ':').Replace('\u00df', ':').Split(':');
            if (parts.Length < 2)
            {
                throw new DriverException("Invalid ObvaNex declination response: " + value);
            }

            double degrees = ParseDouble(parts[0]);
            // The sign is taken from the text, not from the number, so "-00*30:00" still gives
            // -0.5°, even though -0 parses as zero. For example, "-05*30:00" gives -5 - 0.5 =
            // -5.5.
            double sign = parts[0].Trim().StartsWith("-", StringComparison.Ordinal) ? -1.0 : 1.0;
            double minutes = ParseDouble(parts[1]);
            double seconds = parts.Length > 2 ? ParseDouble(parts[2]) : 0.0;
            return degrees + sign * (minutes / 60.0 + seconds / 3600.0);
        }

        /// <summary>
        /// Same separators as ParseDec but with no sign handling. For example, "180*30:00" gives
        /// 180.5, and a bare "180.5" is parsed directly.
        /// </summary>
        private static double ParseUnsignedDegrees(string value)
        {
            string normalized = value.Trim().Replace('*', ':').Replace('\u00df', ':');
            string[] parts = normalized.Split(':');
            if (parts.Length < 2)
            {
                return ParseDouble(normalized);
            }

            double degrees = ParseDouble(parts[0]);
            double minutes = ParseDouble(parts[1]);
            double seconds = parts.Length > 2 ? ParseDouble(parts[2]) : 0.0;
            return degrees + minutes / 60.0 + seconds / 3600.0;
        }

        /// <summary>
        /// Non-numeric text throws FormatException. Parsing happens after Query has returned, so
        /// this exception reaches the caller without the reconnect or wrapping that Query applies.
        /// </summary>
        private static double ParseDouble(string value)
        {
            return double.Parse(value.Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps any value into 0..24. For example, -1.5 gives 22.5 and 25 gives 1.
        /// </summary>
        private static double NormalizeHours(double hours)
        {
            hours %= 24.0;
            if (hours < 0.0)
            {
                hours += 24.0;
            }
            return hours;
        }

        /// <summary>
        /// Nested in the class, so callers and the interface name it through Lx200Connection.
        /// </summary>
        internal enum TelescopeDirection
        {
            North,
            South,
            East,
            West
        }

        /// <summary>
        /// Each value maps to one rate command in SetSpeed.
        /// </summary>
        internal enum Lx200Speed
        {
            Guide,
            FourX,
            TwentyFourX,
            Slew
        }
    }

    internal interface ILx200Connection : IDisposable
    {
        bool IsOpen { get; }
        void Open(ProfileSettings settings);
        void Close();
        void SendCommand(string command);
        string Query(string command);
        char QueryChar(string command);
        void SetLocalDateTime(DateTime localDateTime, bool sendUtcOffset);
        void SetSite(double latitude, double longitude);
        void SetTrackingEnabled(bool enabled);
        void SetTargetRightAscension(double hours);
        void SetTargetDeclination(double degrees);
        double GetRightAscension();
        double GetDeclination();
        double GetAltitude();
        double GetAzimuth();
        double GetSiderealTime();
        string GetPierSide();
        string GetOnStepStatus();
        bool IsOnStepSlewing();
        void Move(Lx200Connection.TelescopeDirection direction);
        void Stop(Lx200Connection.TelescopeDirection direction);
        void StopAll();
        void SetSlewRate(double rate);
        void SetSpeed(Lx200Connection.Lx200Speed speed);
        void FindHome();
    }
}
