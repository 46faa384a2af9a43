/*
 * Plays short sound cues for mount events from MP3 files in a Sounds folder next to the driver,
 * using the Windows MCI string interface. Only one thread in the user session may own sound output
 * at a time: it claims a named mutex without waiting, and only that owner plays cues, so several
 * driver instances do not all play the same event. Disabling sound or releasing ownership closes
 * every open cue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;

namespace ASCOM.GarvoTia.Telescope
{
    internal static class SoundNotifier
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The "Local\" prefix makes the mutex shared by every process in the current user session.
        /// </summary>
        private const string OutputOwnerMutexName = "Local\\GarvoTia.SoundOutput";
        /// <summary>
        /// Every alias that the play methods use. CloseAll walks this list, so a new cue must add
        /// its alias here or it will not be closed on disable or release.
        /// </summary>
        private static readonly string[] Aliases = new[]
        {
            "GarvoTiaConnect",
            "GarvoTiaDisconnect",
            "GarvoTiaSlewing",
            "GarvoTiaSlewEnd",
            "GarvoTiaSlewStop",
            "GarvoTiaSync",
            "GarvoTiaHome",
            "GarvoTiaHomeEnd",
            "GarvoTiaTrackOn",
            "GarvoTiaTrackOff",
            "GarvoTiaConnectionFailed"
        };
        private static Mutex outputOwnerMutex;
        private static bool outputClaimed;
        /// <summary>
        /// A mutex may only be released by the thread that acquired it, so the owning thread is
        /// recorded and checked in ReleaseOutput.
        /// </summary>
        private static int outputOwnerThreadId;
        private static bool enabled = true;

        [DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, string returnValue, int returnLength, IntPtr callback);

        public static bool Enabled
        {
            get
            {
                lock (SyncRoot)
                {
                    return enabled;
                }
            }
            // Turning sound off closes every open alias under the lock, so playing cues stop at
            // once.
            set
            {
                lock (SyncRoot)
                {
                    enabled = value;
                    if (!enabled)
                    {
                        CloseAll();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if this thread already owns output, and false for any other thread in the
        /// process while it is claimed. Otherwise it tries the mutex once without waiting.
        /// </summary>
        public static bool TryClaimOutput()
        {
            lock (SyncRoot)
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                if (outputClaimed)
                {
                    return outputOwnerThreadId == threadId;
                }

                try
                {
                    outputOwnerMutex = outputOwnerMutex ?? new Mutex(false, OutputOwnerMutexName);
                    try
                    {
                        // WaitOne(0) returns immediately; false means another thread or process
                        // holds output.
                        outputClaimed = outputOwnerMutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous owner ended without releasing it.
                        // The wait still grants ownership, so output is taken over.
                        outputClaimed = true;
                    }
                    if (outputClaimed)
                    {
                        outputOwnerThreadId = threadId;
                    }
                    return outputClaimed;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Sound output claim failed: " + ex.Message);
                    // On failure the mutex handle is dropped so the next claim starts from a new
                    // handle.
                    DisposeOutputMutex();
                    return false;
                }
            }
        }

        public static void ReleaseOutput()
        {
            lock (SyncRoot)
            {
                // Only the owning thread may release; calls from other threads, or when nothing is
                // claimed, return without effect.
                if (!outputClaimed || outputOwnerThreadId != Thread.CurrentThread.ManagedThreadId)
                {
                    return;
                }

                try
                {
                    // Cues are closed before the mutex is released, so the next owner does not
                    // find aliases from this one still open.
                    CloseAll();
                    outputOwnerMutex.ReleaseMutex();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Sound output release failed: " + ex.Message);
                }
                finally
                {
                    // The claim is cleared and the handle disposed even if closing or releasing
                    // throws, so a later claim starts over.
                    outputClaimed = false;
                    outputOwnerThreadId = 0;
                    DisposeOutputMutex();
                }
            }
        }

        public static void PlayConnect()
        {
            PlayOnce("connect.mp3", "GarvoTiaConnect");
        }

        public static void PlayDisconnect()
        {
            PlayOnce("Deconnect.mp3", "GarvoTiaDisconnect");
        }

        public static void PlayConnectionFailed()
        {
            PlayOnce("IPno.mp3", "GarvoTiaConnectionFailed");
        }

        public static void PlaySlewing()
        {
            PlayOnce("slewing.mp3", "GarvoTiaSlewing");
        }

        public static void PlaySlewEnd()
        {
            PlayOnce("Slew_END.mp3", "GarvoTiaSlewEnd");
        }

        public static void PlaySlewStop()
        {
            PlayOnce("Slew_Stop.mp3", "GarvoTiaSlewStop");
        }

        public static void PlayHome()
        {
            PlayOnce("HOME.mp3", "GarvoTiaHome");
        }

        public static void PlayHomeEnd()
        {
            PlayOnce("HOME_END.mp3", "GarvoTiaHomeEnd");
        }

        public static void PlaySync()
        {
            PlayOnce("SYNC.mp3", "GarvoTiaSync");
        }

        public static void PlayTrackOn()
        {
            PlayOnce("TrackON.mp3", "GarvoTiaTrackOn");
        }

        public static void PlayTrackOff()
        {
            PlayOnce("TrackOFF.mp3", "GarvoTiaTrackOff");
        }

        private static void PlayOnce(string fileName, string alias)
        {
            try
            {
                // The first check avoids the file lookup when sound is off; the flag is checked
                // again under the lock because it may change in between.
                if (!Enabled)
                {
                    return;
                }

                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(directory, "Sounds", fileName);
                // A missing sound file is skipped silently, so cues are optional.
                if (!File.Exists(path))
                {
                    return;
                }
                lock (SyncRoot)
                {
                    if (!enabled)
                    {
                        return;
                    }
                    // Nothing plays unless this process holds output. Any thread of the owning
                    // driver may play; Driver.PlaySound keeps the other instances quiet.
                    if (!outputClaimed)
                    {
                        return;
                    }
                    PlayWithMci(path, alias);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Sound playback failed: " + ex.Message);
            }
        }

        private static void PlayWithMci(string path, string alias)
        {
            // Closing the alias first lets the same cue restart from the beginning if it is still
            // open from a previous play.
            SendMci("close " + alias);
            SendMci("open \"" + path + "\" alias " + alias);
            // Without a wait flag MCI plays asynchronously, so this returns at once while the
            // sound continues.
            SendMci("play " + alias + " from 0");
        }

        private static void CloseAll()
        {
            foreach (string alias in Aliases)
            {
                SendMci("close " + alias);
            }
        }

        private static void SendMci(string command)
        {
            // No return buffer or callback is used; a nonzero MCI error code is only traced, never
            // thrown.
            int result = mciSendString(command, null, 0, IntPtr.Zero);
            if (result != 0)
            {
                Trace.WriteLine("MCI command failed (" + result + "): " + command);
            }
        }

        private static void DisposeOutputMutex()
        {
            if (outputOwnerMutex == null)
            {
                return;
            }
            try
            {
                // Dispose errors are ignored, and the field is cleared in any case so the next
                // claim creates a fresh mutex.
                outputOwnerMutex.Dispose();
            }
            catch
            {
            }
            finally
            {
                outputOwnerMutex = null;
            }
        }
    }
}
