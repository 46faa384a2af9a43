/*
 * Gives the whole test run one temporary home, so the profile, the logs and the server started by
 * the driver (which inherits the environment) never touch the user's own files.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObvaNex.Tests
{
    public sealed class TestHome
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvanex-tests-" + Guid.NewGuid().ToString("N"));

        public TestHome()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("HOME", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        }

        /// <summary>
        /// Runs the body on its own STA thread, as a client's window thread is, and rethrows what it
        /// threw.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "UI thread did not finish");
            if (error != null)
            {
                throw new Exception(error.Message, error);
            }
        }

        /// <summary>
        /// Polls this thread's open forms from its message loop and hands the first form of type T
        /// to the action once, for dialogs that block the calling code while they are shown.
        /// </summary>
        public static void WhenShown<T>(Action<T> action) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is T && form.Visible)
                    {
                        timer.Stop();
                        timer.Dispose();
                        action((T)form);
                        return;
                    }
                }
            };
            timer.Start();
        }
    }

    [CollectionDefinition("Machine")]
    public sealed class MachineCollection : ICollectionFixture<TestHome>
    {
    }
}
