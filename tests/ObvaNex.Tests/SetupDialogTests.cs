/*
 * Drives the setup dialog from code. Fill sets one named control according to its kind. The test
 * opens the dialog twice through a driver, accepting edits the first time and canceling edits the
 * second. The profile must then hold only the accepted values.
 */
using System.Windows.Forms;
using ASCOM.GarvoTia.Telescope;
using Xunit;

namespace ObvaNex.Tests
{
    [Collection("Machine")]
    public sealed class SetupDialogTests
    {
        internal static void Fill(SetupDialogForm form, string field, object value)
        {
            // Find also searches nested containers, and [0] throws if no control has that name.
            Control control = form.Controls.Find(field, true)[0];
            // A NumericUpDown takes a decimal, and a DropDownList combo can only select one of its
            // items, so those two set Value and SelectedItem; any other control gets Text.
            if (control is NumericUpDown)
            {
                ((NumericUpDown)control).Value = (decimal)value;
            }
            else if (control is ComboBox && ((ComboBox)control).DropDownStyle == ComboBoxStyle.DropDownList)
            {
                ((ComboBox)control).SelectedItem = value;
            }
            else
            {
                control.Text = (string)value;
            }
        }

        [Fact]
        public void OkSavesTheEditedSettingsAndCancelSavesNothing()
        {
            new ProfileSettings { ConnectionType = "COM", ComPort = "COM1", ReadTimeout = 2000, WriteTimeout = 2000, SiteLatitude = 35, SiteLongitude = 135 }.Save();

            TestMachine.OnUiThread(() =>
            {
                using (Driver driver = new Driver())
                {
                    TestMachine.WhenShown<SetupDialogForm>(form =>
                    {
                        Fill(form, "connectionTypeBox", "IP");
                        // The COM port is edited even though IP is chosen, and it must still be
                        // saved, as the check after the dialogs shows.
                        Fill(form, "comPortBox", "/dev/pts/9");
                        Fill(form, "ipAddressBox", "127.0.0.1");
                        Fill(form, "readTimeoutBox", 1200m);
                        Fill(form, "latitudeBox", -12.5m);
                        Fill(form, "elevationBox", 350m);
                        form.AcceptButton.PerformClick();
                    });
                    driver.SetupDialog();
                    // The driver reports the accepted latitude straight after the dialog closes.
                    Assert.Equal(-12.5, driver.SiteLatitude);

                    TestMachine.WhenShown<SetupDialogForm>(form =>
                    {
                        Fill(form, "ipAddressBox", "10.1.1.1");
                        Fill(form, "latitudeBox", 50m);
                        form.CancelButton.PerformClick();
                    });
                    driver.SetupDialog();
                }
            });

            ProfileSettings loaded = ProfileSettings.Load();
            Assert.True(loaded.IsIpConnection);
            Assert.Equal("/dev/pts/9", loaded.ComPort);
            Assert.Equal("127.0.0.1", loaded.IpAddress);
            Assert.Equal(1200, loaded.ReadTimeout);
            Assert.Equal(-12.5, loaded.SiteLatitude);
            Assert.Equal(350, loaded.SiteElevation);
        }
    }
}
