/*
 * Builds the settings window in code and converts between its controls and the text-based
 * settings. The constructor fills each tab from Settings.Default through ReadList and ReadPairs,
 * and SaveSettings writes the controls back, flattening lists and pairs to newline-joined text
 * before a single Save. Static members let other code read the same settings without opening the
 * window: the update frequency, the last scan time per product, and the connection types, which
 * come from GetDefaultConnectionPreferences when none are saved. After the window closes,
 * ChangesHaveBeenMade tells the opener whether Save ran.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector.Properties;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// The settings window: device update checks, the connection types and LAN addresses to scan,
    /// module aliases and keeping the selector on top. Saving stores them in Properties.Settings.
    /// </summary>
    public class SettingsScreen : Form
    {
        /// <summary>
        /// The connection types the user can choose to scan.
        /// </summary>
        internal static readonly EnumeratedDeviceTarget.CommsType[] ScannableTypes = new EnumeratedDeviceTarget.CommsType[]
        {
            EnumeratedDeviceTarget.CommsType.Serial,
            EnumeratedDeviceTarget.CommsType.Usb,
            EnumeratedDeviceTarget.CommsType.Telnet
        };

        private TabControl mTabs;
        private TabPage mAliasPage;
        private ComboBox mUpdateFrequency;
        private CheckBox mKeepOnTop;
        private CheckedListBox mConnections;
        private TextBox mLanAddresses;
        private DataGridView mAliases;
        /// <summary>
        /// Set only by SaveSettings, so it is true after Save even when no value differs, and false
        /// after Cancel or the close box.
        /// </summary>
        private bool mChangesHaveBeenMade;

        /// <summary>
        /// Resets the saved connection preferences to their defaults.
        /// </summary>
        public static Action GetDefaultConnectionPreferences { get; set; }

        public SettingsScreen()
        {
            this.Text = "Torridon Terminal Settings";
            this.ClientSize = new Size(480, 360);
            this.StartPosition = FormStartPosition.CenterParent;

            mTabs = new TabControl() { Dock = DockStyle.Fill };
            TabPage General = new TabPage("General");
            General.Controls.Add(new Label() { Text = "Check modules for updates:", Left = 10, Top = 14, AutoSize = true });
            mUpdateFrequency = new ComboBox() { Left = 200, Top = 10, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            mUpdateFrequency.Items.AddRange(new object[] { UpdateCheckerFrequency.Always, UpdateCheckerFrequency.Daily, UpdateCheckerFrequency.Never });
            // SelectedItem matches by Equals on the boxed enum value, so the saved frequency is
            // selected when it is one of the three items just added.
            mUpdateFrequency.SelectedItem = Settings.Default.UpdateFrequency;
            General.Controls.Add(mUpdateFrequency);
            mKeepOnTop = new CheckBox() { Text = "Keep the module selector on top", Left = 10, Top = 44, Width = 300, Checked = Settings.Default.KeepOnTop };
            General.Controls.Add(mKeepOnTop);
            General.Controls.Add(new Label() { Text = "Last update scan per product:", Left = 10, Top = 78, AutoSize = true });
            ListBox LastScans = new ListBox() { Left = 10, Top = 98, Width = 440, Height = 180 };
            // The list is filled once here, so scans recorded while the window is open do not
            // appear.
            foreach (KeyValuePair<string, string> Scan in ReadPairs(Settings.Default.LastProductScans))
            {
                LastScans.Items.Add(Scan.Key + ": " + Scan.Value);
            }
            General.Controls.Add(LastScans);

            TabPage Connections = new TabPage("Connections");
            Connections.Controls.Add(new Label() { Text = "Scan for modules on:", Left = 10, Top = 10, AutoSize = true });
            mConnections = new CheckedListBox() { Left = 10, Top = 30, Width = 200, Height = 80, CheckOnClick = true };
            foreach (EnumeratedDeviceTarget.CommsType Type in ScannableTypes)
            {
                // Items are added in ScannableTypes order, so item index i stands for
                // ScannableTypes[i], and ShowConnectionPreferences and SaveSettings both rely on
                // that match.
                mConnections.Items.Add(Type.GetDescriptionFromEnum());
            }
            // This must follow the Items.Add loop, because SetItemChecked needs each index to
            // exist.
            ShowConnectionPreferences();
            Connections.Controls.Add(mConnections);
            Button Defaults = new Button() { Text = "Defaults", Left = 220, Top = 30, Width = 90 };
            Defaults.Click += (s, e) =>
            {
                // The delegate resets the saved preferences in Settings.Default, and rereading
                // them updates the checkboxes; nothing is saved from the checkboxes until Save.
                GetDefaultConnectionPreferences();
                ShowConnectionPreferences();
            };
            Connections.Controls.Add(Defaults);
            Connections.Controls.Add(new Label() { Text = "LAN addresses to scan (host or host:port, one a line):", Left = 10, Top = 120, AutoSize = true });
            mLanAddresses = new TextBox() { Left = 10, Top = 140, Width = 440, Height = 140, Multiline = true, ScrollBars = ScrollBars.Vertical };
            // ReadList drops blank lines and surrounding spaces, and the lines are rejoined with
            // Environment.NewLine because a multiline TextBox breaks lines on that sequence, not
            // on a bare "\n".
            mLanAddresses.Text = string.Join(Environment.NewLine, ReadList(Settings.Default.LanAddresses));
            Connections.Controls.Add(mLanAddresses);

            mAliasPage = new TabPage("Aliases");
            // AllowUserToAddRows keeps an empty new row at the end, and SaveSettings skips it
            // because its empty cells fail the length test.
            mAliases = new DataGridView() { Dock = DockStyle.Fill, AllowUserToAddRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            mAliases.Columns.Add("colSerial", "Serial Number");
            mAliases.Columns.Add("colAlias", "Alias");
            foreach (KeyValuePair<string, string> Alias in ReadPairs(Settings.Default.Aliases))
            {
                mAliases.Rows.Add(Alias.Key, Alias.Value);
            }
            mAliasPage.Controls.Add(mAliases);

            mTabs.TabPages.AddRange(new TabPage[] { General, Connections, mAliasPage });

            FlowLayoutPanel Buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            Button Cancel = new Button() { Text = "Cancel" };
            Cancel.Click += (s, e) => this.Close();
            Button Save = new Button() { Text = "Save" };
            // Save stores everything and closes, while Cancel closes without touching
            // Settings.Default, so edits made in the window are dropped.
            Save.Click += (s, e) => SaveSettings();
            Buttons.Controls.Add(Cancel);
            Buttons.Controls.Add(Save);
            this.Controls.Add(mTabs);
            this.Controls.Add(Buttons);
        }

        public bool ChangesHaveBeenMade
        {
            get { return mChangesHaveBeenMade; }
        }

        public static UpdateCheckerFrequency ScanForDeviceUpdates
        {
            get { return Settings.Default.UpdateFrequency; }
        }

        /// <summary>
        /// DateTime.MinValue when the product has never been scanned.
        /// </summary>
        public static DateTime GetLastScanForProduct(string ProductNumber)
        {
            // The stored text is parsed again on each call, so the result reflects the latest
            // SetLastScanForProduct. A product with no line, or a value that does not parse, gives
            // DateTime.MinValue.
            Dictionary<string, string> Scans = ReadPairs(Settings.Default.LastProductScans);
            DateTime LastScan;
            if (ProductNumber != null && Scans.ContainsKey(ProductNumber)
                && DateTime.TryParse(Scans[ProductNumber], CultureInfo.InvariantCulture, DateTimeStyles.None, out LastScan))
            {
                return LastScan;
            }
            return DateTime.MinValue;
        }

        public static void SetLastScanForProduct(string ProductNumber)
        {
            // Locking the shared instance stops two threads from both reading the old text and
            // each writing back a map that lacks the other's product.
            lock (Settings.Default)
            {
                Dictionary<string, string> Scans = ReadPairs(Settings.Default.LastProductScans);
                // The "s" format writes an invariant sortable timestamp without a time zone, which
                // GetLastScanForProduct parses back with the invariant culture. A null product is
                // stored under the empty key, which ReadPairs later skips because its '=' is at
                // index 0.
                Scans[ProductNumber ?? ""] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
                // Because the whole map is rewritten from ReadPairs, any stored line that
                // ReadPairs skipped is dropped here.
                Settings.Default.LastProductScans = WritePairs(Scans);
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// The saved connection types to scan, after setting the defaults if none were saved.
        /// </summary>
        internal static List<EnumeratedDeviceTarget.CommsType> ConnectionPreferences
        {
            get
            {
                // Defaults are filled only when no non-blank line is saved and a delegate is set,
                // and the list is then read again so the new defaults are returned.
                if (ReadList(Settings.Default.ConnectionPreferences).Count == 0 && GetDefaultConnectionPreferences != null)
                {
                    GetDefaultConnectionPreferences();
                }
                List<EnumeratedDeviceTarget.CommsType> Types = new List<EnumeratedDeviceTarget.CommsType>();
                foreach (string Type in ReadList(Settings.Default.ConnectionPreferences))
                {
                    // Enum.Parse takes the names written by ToString in SaveSettings or
                    // InitialiseConnectionPreferenceSetting, and a line naming no member makes it
                    // throw ArgumentException.
                    Types.Add((EnumeratedDeviceTarget.CommsType)Enum.Parse(typeof(EnumeratedDeviceTarget.CommsType), Type));
                }
                return Types;
            }
        }

        /// <summary>
        /// Opens the alias tab at the module's row, adding a row for it if it has no alias yet.
        /// </summary>
        public void OpenAliasSettings(string SerialNumber)
        {
            mTabs.SelectedTab = mAliasPage;
            foreach (DataGridViewRow Row in mAliases.Rows)
            {
                // Calling Equals on the serial means a null cell, such as the new row's, simply
                // fails the test, but SerialNumber itself must not be null.
                if (SerialNumber.Equals(Row.Cells[0].Value))
                {
                    mAliases.CurrentCell = Row.Cells[1];
                    return;
                }
            }
            // Rows.Add returns the new row's index, and focusing its Alias cell lets the user type
            // the alias at once.
            int Index = mAliases.Rows.Add(SerialNumber, "");
            mAliases.CurrentCell = mAliases.Rows[Index].Cells[1];
        }

        private void ShowConnectionPreferences()
        {
            // Matching is by enum name, the same text SaveSettings and the defaults write.
            List<string> Saved = ReadList(Settings.Default.ConnectionPreferences);
            for (int i = 0; i < ScannableTypes.Length; i++)
            {
                mConnections.SetItemChecked(i, Saved.Contains(ScannableTypes[i].ToString()));
            }
        }

        private void SaveSettings()
        {
            List<string> Types = new List<string>();
            // CheckedIndices maps back to ScannableTypes by position, so the saved order is the
            // list order and not the order of clicking.
            foreach (int Index in mConnections.CheckedIndices)
            {
                Types.Add(ScannableTypes[Index].ToString());
            }
            Dictionary<string, string> Aliases = new Dictionary<string, string>();
            foreach (DataGridViewRow Row in mAliases.Rows)
            {
                // Convert.ToString turns a null cell, as in the empty add-row, into an empty
                // string, so Trim cannot fail. Rows missing either value are dropped, and a
                // repeated serial keeps the last alias.
                string Serial = Convert.ToString(Row.Cells[0].Value).Trim();
                string Alias = Convert.ToString(Row.Cells[1].Value).Trim();
                if (Serial.Length > 0 && Alias.Length > 0)
                {
                    Aliases[Serial] = Alias;
                }
            }
            Settings.Default.ConnectionPreferences = string.Join("\n", Types);
            // The box text goes through ReadList so each address is trimmed and blank lines are
            // removed before it is stored with "\n".
            Settings.Default.LanAddresses = string.Join("\n", ReadList(mLanAddresses.Text));
            Settings.Default.Aliases = WritePairs(Aliases);
            Settings.Default.UpdateFrequency = (UpdateCheckerFrequency)mUpdateFrequency.SelectedItem;
            Settings.Default.KeepOnTop = mKeepOnTop.Checked;
            // One Save writes every change together, and nothing is persisted if the window is
            // closed another way.
            Settings.Default.Save();
            mChangesHaveBeenMade = true;
            this.Close();
        }

        internal static List<string> ReadList(string Text)
        {
            List<string> Entries = new List<string>();
            // Splitting on both '\r' and '\n' accepts either line end, and the empty pieces
            // between "\r\n" are removed by the length test. Example: " a\r\n\r\nb " gives [a, b].
            foreach (string Line in (Text ?? "").Split('\r', '\n'))
            {
                string Entry = Line.Trim();
                if (Entry.Length > 0)
                    Entries.Add(Entry);
            }
            return Entries;
        }

        internal static Dictionary<string, string> ReadPairs(string Text)
        {
            Dictionary<string, string> Pairs = new Dictionary<string, string>();
            foreach (string Line in ReadList(Text))
            {
                // The split is at the first '=', so a value may itself contain '='. A line with no
                // '=' or starting with one is skipped, and a later duplicate key overwrites an
                // earlier one. Example: "SN1=Pump=A" gives key SN1 and value Pump=A.
                int Equals = Line.IndexOf('=');
                if (Equals > 0)
                    Pairs[Line.Substring(0, Equals)] = Line.Substring(Equals + 1);
            }
            return Pairs;
        }

        internal static string WritePairs(Dictionary<string, string> Pairs)
        {
            List<string> Lines = new List<string>();
            foreach (KeyValuePair<string, string> Pair in Pairs)
            {
                // Nothing is escaped, so a key containing '=' or a line break would not read back
                // as the same pair.
                Lines.Add(Pair.Key + "=" + Pair.Value);
            }
            // Joined with "\n", which ReadList splits again.
            return string.Join("\n", Lines);
        }
    }
}
