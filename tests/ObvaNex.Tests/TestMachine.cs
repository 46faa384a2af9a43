/*
 * The machine the tests run on: one temporary home for the whole run, so the profile, the logs and
 * the server the driver starts (which inherits the environment) never touch the user's own files,
 * and the mount stand-in on 127.0.0.1:9999, whose printed commands are the evidence of what reached
 * the mount. LD_PRELOAD carries the serial stand-in to every server, for the COM tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM.GarvoTia.Telescope;
using Xunit;

namespace ObvaNex.Tests
{
    public sealed class TestMachine : IDisposable
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvanex-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly List<string> mountLog = new List<string>();
        private static Process mount;
        private static readonly BlockingCollection<Action> clientWork = new BlockingCollection<Action>();

        public TestMachine()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("HOME", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            Environment.SetEnvironmentVariable("OBVANEX_MCI_LOG", Path.Combine(Folder, "mci.log"));
            Environment.SetEnvironmentVariable("LD_PRELOAD", Path.Combine(OutputFolder, "libptyserial.so"));
            StartClientThread();
            StartMount();
        }

        /// <summary>
        /// Also ends a server that no client ever joined (one started for a refused connect), which
        /// would otherwise outlive the run.
        /// </summary>
        public void Dispose()
        {
            StopMount();
            foreach (string pid in ServerProcesses())
            {
                Process.Start("kill", pid).WaitForExit();
            }
        }

        public static Process Start(string file, string arguments, DataReceivedEventHandler output)
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo(file, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = output != null,
                    RedirectStandardInput = true,
                    WorkingDirectory = OutputFolder
                }
            };
            if (output != null)
            {
                process.OutputDataReceived += output;
            }
            process.Start();
            if (output != null)
            {
                process.BeginOutputReadLine();
            }
            return process;
        }

        public static void StartMount()
        {
            mount = Start(Path.Combine(OutputFolder, "ObvaNex.MountStandIn.exe"), string.Empty, (sender, e) =>
            {
                lock (mountLog)
                {
                    mountLog.Add(e.Data ?? string.Empty);
                }
            });
            WaitFor(() => MountLog(0).Any(line => line.StartsWith("Mount stand-in listening", StringComparison.Ordinal)), "mount stand-in start");
        }

        public static void StopMount()
        {
            mount.Kill();
            mount.WaitForExit();
        }

        /// <summary>
        /// A mark for MountLog: only what the mount prints after it is returned.
        /// </summary>
        public static int Mark()
        {
            lock (mountLog)
            {
                return mountLog.Count;
            }
        }

        public static string[] MountLog(int mark)
        {
            lock (mountLog)
            {
                return mountLog.Skip(mark).ToArray();
            }
        }

        /// <summary>
        /// The mount commands received since the mark, without their replies.
        /// </summary>
        public static string[] Commands(int mark)
        {
            return MountLog(mark).Where(line => line.StartsWith(":", StringComparison.Ordinal)).Select(line => line.Substring(0, line.IndexOf(" -> ", StringComparison.Ordinal))).ToArray();
        }

        /// <summary>
        /// Waits for the mount to print as many of the chosen commands as expected (it prints
        /// them a moment after it gets them), then checks they are those, in that order.
        /// </summary>
        public static void ExpectCommands(int mark, Func<string, bool> which, params string[] expected)
        {
            WaitFor(() => Commands(mark).Count(which) >= expected.Length, "mount commands " + string.Join(" ", expected), 5000);
            Assert.Equal(expected, Commands(mark).Where(which));
        }

        public static void ExpectCommand(int mark, Func<string, bool> match, string what)
        {
            WaitFor(() => Commands(mark).Any(match), what, 5000);
        }

        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Also waits out the last session's server, which exits half a second after its last
        /// client leaves, and the two seconds in which a driver trusts a server it has just heard
        /// from without asking it again.
        /// </summary>
        public static void UseProfile(string connectionType, string port, string address)
        {
            Thread.Sleep(2500);
            new ProfileSettings { ConnectionType = connectionType, ComPort = port, IpAddress = address, ReadTimeout = 2000, WriteTimeout = 2000, SiteLatitude = 35, SiteLongitude = 135 }.Save();
        }

        /// <summary>
        /// A driver connected over IP to the mount stand-in, returned once its startup sync has
        /// reached the mount.
        /// </summary>
        public static Driver Connect()
        {
            UseProfile("IP", "COM1", "127.0.0.1");
            int mark = Mark();
            Driver driver = new Driver();
            driver.Connected = true;
            WaitFor(() => Commands(mark).Any(c => c.StartsWith(":Sg", StringComparison.Ordinal)), "startup sync");
            return driver;
        }

        /// <summary>
        /// A right ascension the given hours east of the meridian, read from the mount's clock.
        /// </summary>
        public static double Visible(Driver driver, double hoursEast)
        {
            return (driver.SiderealTime + hoursEast + 24.0) % 24.0;
        }

        /// <summary>
        /// Outlives the server's position caches, so the next reads come from the mount.
        /// </summary>
        public static void Settle()
        {
            Thread.Sleep(2100);
        }

        public static bool ServerRunning()
        {
            return ServerProcesses().Length > 0;
        }

        /// <summary>
        /// The ids of the running servers that this run's driver started: their command line holds
        /// the path of ObvaNex.Server.exe in the tests' own output folder.
        /// </summary>
        public static string[] ServerProcesses()
        {
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid =>
            {
                try { return pid.All(char.IsDigit) && File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0').Contains(Path.Combine(OutputFolder, "ObvaNex.Server.exe")); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }).ToArray();
        }

        /// <summary>
        /// Runs the body on the client's STA thread and rethrows what it threw. Like a client
        /// program's main thread, that thread is the first in the process to use Windows Forms.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            Exception error = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                clientWork.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                Assert.True(done.WaitOne(60000), "client thread did not finish");
            }
            if (error != null)
            {
                throw new Exception(error.Message, error);
            }
        }

        private static void StartClientThread()
        {
            Thread thread = new Thread(() =>
            {
                using (Form first = new Form())
                {
                    first.CreateControl();
                }
                foreach (Action work in clientWork.GetConsumingEnumerable())
                {
                    work();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Polls the open forms from this thread's message loop and hands the first visible form of
        /// type T (that fits the test, if one is given) to the action once, for dialogs that block
        /// the calling code while they are shown.
        /// </summary>
        public static void WhenShown<T>(Action<T> action, Func<T, bool> fits = null) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (fits == null || fits(f)));
                if (form != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    action(form);
                }
            };
            timer.Start();
        }
    }

    [CollectionDefinition("Machine")]
    public sealed class MachineCollection : ICollectionFixture<TestMachine>
    {
    }
}
