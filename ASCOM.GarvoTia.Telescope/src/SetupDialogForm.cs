/*
 * The setup dialog that Driver.SetupDialog shows: it edits the connection type (COM or IP), the COM
 * port, the IP address, the read and write timeouts and the site, starting from the settings it is
 * given. OK saves the edited values to the profile and Settings returns them; Cancel saves nothing
 * and Settings returns the settings the dialog was opened with. Dark colours match the panel.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace ASCOM.GarvoTia.Telescope
{
    internal sealed class SetupDialogForm : Form
    {
        /// <summary>
        /// These boxes are created once in the constructor and read only in OkButton_Click, which
        /// builds the saved settings from their current values.
        /// </summary>
        private readonly ComboBox connectionTypeBox;
        private readonly ComboBox comPortBox;
        private readonly TextBox ipAddressBox;
        private readonly NumericUpDown readTimeoutBox;
        private readonly NumericUpDown writeTimeoutBox;
        private readonly NumericUpDown latitudeBox;
        private readonly NumericUpDown longitudeBox;
        private readonly NumericUpDown elevationBox;

        public SetupDialogForm(ProfileSettings settings)
        {
            // Settings is assigned before any control is built, so if the dialog is cancelled the
            // caller gets back this same object, unchanged.
            Settings = settings;
            Text = "ObvaNex ASCOM Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(31, 34, 38);
            ForeColor = Color.WhiteSmoke;
            ClientSize = new Size(360, 270);

            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.Padding = new Padding(10);
            table.ColumnCount = 2;
            // Each row places its caption label in the 45% column and its input in the 55% column.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            Controls.Add(table);

            connectionTypeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            connectionTypeBox.Items.AddRange(new object[] { ProfileSettings.ConnectionTypeCom, ProfileSettings.ConnectionTypeIp });
            // Any stored connection type for which IsIpConnection is false is shown as COM, so the
            // drop-down list always opens with one of its two items selected.
            connectionTypeBox.SelectedItem = settings.IsIpConnection ? ProfileSettings.ConnectionTypeIp : ProfileSettings.ConnectionTypeCom;
            // AddRow places this pair at row table.RowCount, which starts at 0, and then
            // increments the count, so rows appear in call order.
            AddRow(table, "Connection", connectionTypeBox, "connectionTypeBox");

            // The machine's ports are offered, and any other typed name is kept as it is.
            comPortBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
            // GetPortNames lists only the ports present when the dialog opens.
            comPortBox.Items.AddRange(SerialPort.GetPortNames());
            comPortBox.Text = settings.ComPort;
            AddRow(table, "COM port", comPortBox, "comPortBox");

            ipAddressBox = new TextBox { Text = settings.IpAddress };
            AddRow(table, "IP address", ipAddressBox, "ipAddressBox");

            // Timeouts allow whole milliseconds from 1 to 600000, so the int casts in
            // OkButton_Click lose nothing.
            readTimeoutBox = CreateNumberBox(1, 600000, 0, settings.ReadTimeout);
            AddRow(table, "Read timeout (ms)", readTimeoutBox, "readTimeoutBox");
            writeTimeoutBox = CreateNumberBox(1, 600000, 0, settings.WriteTimeout);
            AddRow(table, "Write timeout (ms)", writeTimeoutBox, "writeTimeoutBox");
            // Four decimal places keep the site coordinates to one ten-thousandth of a degree.
            latitudeBox = CreateNumberBox(-90, 90, 4, settings.SiteLatitude);
            AddRow(table, "Site latitude (deg)", latitudeBox, "latitudeBox");
            longitudeBox = CreateNumberBox(-180, 180, 4, settings.SiteLongitude);
            AddRow(table, "Site longitude (deg)", longitudeBox, "longitudeBox");
            elevationBox = CreateNumberBox(-1000, 10000, 1, settings.SiteElevation);
            AddRow(table, "Site elevation (m)", elevationBox, "elevationBox");

            // A button's DialogResult closes the modal dialog when it is clicked. OK's Click
            // handler runs before ShowDialog returns, so Settings already holds the saved values
            // when the caller reads it.
            Button okButton = CreateButton("OK", DialogResult.OK);
            okButton.Click += OkButton_Click;
            Button cancelButton = CreateButton("Cancel", DialogResult.Cancel);
            // Right-to-left flow puts the first-added Cancel button at the right edge, with OK to
            // its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            // The button row takes the next free row index after the last AddRow and spans both
            // columns.
            table.Controls.Add(buttons, 0, table.RowCount);
            table.SetColumnSpan(buttons, 2);
            // Enter activates OK and Escape activates Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// The loaded settings until OK is pressed, then the saved ones.
        /// </summary>
        public ProfileSettings Settings { get; private set; }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // SelectedItem is always one of the two connection strings, because the box is a
            // drop-down list. BaudRate is not editable and is always set to the fixed value. Trim
            // drops surrounding spaces from the typed port and address.
            ProfileSettings edited = new ProfileSettings
            {
                ConnectionType = connectionTypeBox.SelectedItem as string,
                ComPort = comPortBox.Text.Trim(),
                BaudRate = ProfileSettings.FixedBaudRate,
                IpAddress = ipAddressBox.Text.Trim(),
                ReadTimeout = (int)readTimeoutBox.Value,
                WriteTimeout = (int)writeTimeoutBox.Value,
                SiteLatitude = (double)latitudeBox.Value,
                SiteLongitude = (double)longitudeBox.Value,
                SiteElevation = (double)elevationBox.Value
            };
            // Save runs before Settings is replaced, so if Save throws, Settings still holds the
            // settings the dialog opened with.
            edited.Save();
            Settings = edited;
        }

        private static void AddRow(TableLayoutPanel table, string caption, Control input, string name)
        {
            input.Name = name;
            input.Dock = DockStyle.Fill;
            // The label and the input share row index table.RowCount. For example, the first call
            // fills row 0 and leaves RowCount at 1.
            table.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, table.RowCount);
            table.Controls.Add(input, 1, table.RowCount);
            table.RowCount++;
        }

        /// <summary>
        /// A stored value outside the box's range is shown at the nearest limit.
        /// </summary>
        private static NumericUpDown CreateNumberBox(decimal minimum, decimal maximum, int decimals, double value)
        {
            // Example: a stored read timeout of 700000 gives Min(600000, 700000) = 600000, and a
            // stored value of 0 gives Max(1, 0) = 1.
            return new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                DecimalPlaces = decimals,
                Value = Math.Max(minimum, Math.Min(maximum, (decimal)value))
            };
        }

        /// <summary>
        /// Flat style with a grey background keeps the buttons in line with the dialog's dark
        /// colours.
        /// </summary>
        private static Button CreateButton(string text, DialogResult result)
        {
            return new Button
            {
                Text = text,
                DialogResult = result,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(63, 68, 76),
                ForeColor = Color.White
            };
        }
    }
}
