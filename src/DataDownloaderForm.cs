/*
 * Windows Forms window that collects a device address and credentials, hands them to a
 * DeviceCommunicator, and then lets the user choose channels to download into a folder or clear
 * the device's data. Connecting checks the address, saves it to user settings, locks the
 * credential fields and calls Authenticate on a new communicator that is given this form. The
 * public methods switch visibility, enabled state, progress and status text, so the communicator
 * can drive the screen. The button handlers call back into the communicator. Indices checked in
 * the channel list go straight to DownloadData, so the list order must match the order entries
 * were added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using WSDA_Data_Downloader.Properties;
using System.IO;

namespace WSDA_Data_Downloader
{
    public partial class DataDownloaderForm : Form
    {
        /// <summary>
        /// Null until Connect passes validation. The handlers that use it belong to controls that
        /// stay hidden until showLoggedInControls shows them.
        /// </summary>
        private DeviceCommunicator m_deviceAccess;
        /// <summary>
        /// Both flags are read from the screen only when Download is clicked. They keep those
        /// values until the next click.
        /// </summary>
        private bool m_showDebug;
        private bool m_applyCalCoefficients;
        private ContextMenuStrip m_channelListContextMenu;

        public DataDownloaderForm()
        {
            InitializeComponent();

            m_showDebug = false;
            m_applyCalCoefficients = false;

            buildContextMenu();

            ipAddressTextBox.Text = Settings.Default.ipAddress;
        }

        public bool showDebug
        {
            get
            {
                return m_showDebug;
            }
        }

        public bool applyCalCoefficients
        {
            get
            {
                return m_applyCalCoefficients;
            }
        }

        /// <summary>
        /// The menu has a single item, and Click is wired on the strip itself, so a click anywhere
        /// in the menu runs the select-all toggle.
        /// </summary>
        private void buildContextMenu()
        {
            m_channelListContextMenu = new ContextMenuStrip();

            m_channelListContextMenu.Items.Clear();
            m_channelListContextMenu.Items.Add("Select all channels");
            m_channelListContextMenu.Click += new EventHandler(m_channelListContextMenu_Click);
            channelListBox.ContextMenuStrip = m_channelListContextMenu; 
        }

        /// <summary>
        /// If any channel is unchecked, every channel gets checked; otherwise all are cleared. With
        /// three items and two checked, all three become checked, and a second use unchecks all
        /// three. An empty list does nothing.
        /// </summary>
        private void m_channelListContextMenu_Click(object sender, EventArgs e)
        {
            int count = channelListBox.Items.Count;

            bool anyUnchecked = false;

            for (int i = 0; i < count; i++)
            {
                if (!channelListBox.GetItemChecked(i))
                {
                    //found one that is not checked.
                    anyUnchecked = true;
                    break;
                }
            }

            for (int i = 0; i < count; i++)
            {
                channelListBox.SetItemChecked(i, anyUnchecked);
            }
        }

        /// <summary>
        /// ProgressBar.Value throws when set outside Minimum..Maximum, which stay at the default
        /// 0..100 here, so the input is clamped first. For example, 130 becomes 100 and -5 becomes
        /// 0.
        /// </summary>
        public void updateProgressBar(int value)
        {
            if (value > 100)
            {
                value = 100;
            }
            else if (value < 0)
            {
                value = 0;
            }
            downloadProgressBar.Value = value;
        }

        public void setProgressMarquee(bool marquee)
        {
            if (marquee)
            {
                downloadProgressBar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                downloadProgressBar.Style = ProgressBarStyle.Continuous;
            }
        }

        /// <summary>
        /// On success the list is rebuilt from the device. On failure only the lock set by
        /// clearWsdaButton_Click is lifted.
        /// </summary>
        public void CompletedClearWSDA(bool success)
        {
            if (success)
            {
                RefreshChannelList();
            }
            else
            {
                refreshingListControls(false);
            }
        }

        /// <summary>
        /// Items are cleared before the communicator is asked for sensors, so entries added
        /// afterwards through addToChannelsList start again at index 0.
        /// </summary>
        public void RefreshChannelList()
        {
            channelListBox.Items.Clear();
            m_deviceAccess.GetSensorsXML();
        }

        /// <summary>
        /// False puts the screen into download mode. The download button stays enabled but reads
        /// Cancel, and downloadButton_Click treats a click as a cancel request. The other channel
        /// controls lock, and the progress bar appears reset to 0.
        /// </summary>
        public void enableSensorDownloadControls(bool enable)
        {
            if (enable)
            {
                downloadButton.Text = "Download";
            }
            else
            {
                downloadButton.Text = "Cancel";
            }

            channelListBox.Enabled = enable;
            applyCalsCheckbox.Enabled = enable;
            refreshListLink.Enabled = enable;
            clearWsdaButton.Enabled = enable;
            downloadProgressBar.Visible = !enable;
            updateProgressBar(0);
        }

        public void enableCredentialWindows( bool enable)
        {
            ipAddressTextBox.Enabled = enable;
            usernameTextBox.Enabled = enable;
            passwordTextBox.Enabled = enable;
            connectButton.Enabled = enable;
        }

        public void showLoggedInControls(bool show)
        {
            channelsLabel.Visible = show;
            channelListBox.Visible = show;
            downloadButton.Visible = show;
            clearWsdaButton.Visible = show;
            refreshListLink.Visible = show;
            applyCalsCheckbox.Visible = show;

        }

        /// <summary>
        /// Used while a clear or a list refresh is running. It hides the refresh link and disables
        /// download and clear, so no second request starts while the list is being rebuilt.
        /// </summary>
        public void refreshingListControls( bool refreshing)
        {
            refreshListLink.Visible = !refreshing;
            downloadButton.Enabled = !refreshing;
            clearWsdaButton.Enabled = !refreshing;
        }

        public void enableDownloadButton(bool enable)
        {
            downloadButton.Enabled = enable;
        }

        /// <summary>
        /// Returns the index the new entry received. These are the same indices later read from
        /// CheckedIndices for DownloadData.
        /// </summary>
        public int addToChannelsList( string channelString )
        {
            return channelListBox.Items.Add(channelString);
        }

        public void setStatusText(string statusText)
        {
            statusBar.Text = statusText;
        }

        public void resetStatusText()
        {
            statusBar.Text = "Ready.";
        }

        public void clearErrorProvider()
        {
            mainErrorProvider.Clear();
        }

        public bool validateIP(string ipAddress)
        {
            bool valid = false;

            // Null or empty text is rejected before parsing. TryParse accepts both IPv4 and IPv6
            // text, and also shorthand IPv4 such as "1.2.3", so IPv4 text must have all four parts.
            if (String.IsNullOrEmpty(ipAddress))
            {
                valid = false;
            }
            else
            {
                IPAddress address;

                valid = IPAddress.TryParse(ipAddress, out address) &&
                    (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ipAddress.Split('.').Length == 4);
            }

            return valid;
        }

        private void Connect()
        {
            // The address is saved before validation, so the constructor restores even text that
            // failed validateIP at the next start.
            Properties.Settings.Default.ipAddress = ipAddressTextBox.Text;
            Properties.Settings.Default.Save();

            clearErrorProvider();

            string ipAddress = ipAddressTextBox.Text;
            string username = usernameTextBox.Text;
            string password = passwordTextBox.Text;

            if (!validateIP(ipAddress))
            {
                mainErrorProvider.SetError(ipAddressTextBox, "Invalid IP Address");
            }
            else
            {
                enableCredentialWindows(false);
                // Replaces any earlier communicator. The form passes itself so the communicator
                // can call the public methods above.
                m_deviceAccess = new DeviceCommunicator(ipAddress, username, password, this);

                setStatusText("Connecting...");

                m_deviceAccess.Authenticate();
            }
        }

        private void connectButton_Click(object sender, EventArgs e)
        {
            Connect();
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            // While downloadingData is true the button reads Cancel. It is disabled at once, so
            // repeated clicks cannot send further cancel requests.
            if (m_deviceAccess.downloadingData)
            {
                enableDownloadButton( false );
                m_deviceAccess.CancelThreads();
            }
            else
            {
                if (applyCalsCheckbox.Checked)
                {
                    m_applyCalCoefficients = true;
                }
                else
                {
                    m_applyCalCoefficients = false;
                }

                // The equality test means Shift alone: Shift held together with Ctrl or Alt leaves
                // debugging off.
                if (Control.ModifierKeys == Keys.Shift) { 
                    //User Held shift-- Enable Debug
                    m_showDebug = true;

                    MessageBox.Show("Debugging has been enabled. (Shift + Download)", "Debug Enabled", MessageBoxButtons.OK);

                } 
                else 
                {
                    m_showDebug = false;
                }

                // This runs before the channel check and the folder dialog, so it happens even
                // when no channel is checked or the folder choice is cancelled.
                m_deviceAccess.ResetEverythingForNextDownload();

                int numChecked = 0;
                CheckedListBox.CheckedIndexCollection checkedChannels = channelListBox.CheckedIndices;

                numChecked = checkedChannels.Count;

                if (numChecked == 0)
                {
                    MessageBox.Show("Please select at least 1 channel to download data.", "Input Required", MessageBoxButtons.OK);
                }
                else
                {

                    List<int> indexList = new List<int>();

                    // For items 0 to 4 with 1 and 3 checked, indexList becomes [1, 3].
                    for (int i = 0; i < numChecked; i++)
                    {
                        indexList.Add(checkedChannels[i]);
                    }

                    //Need to ask user for a folder to save the downloaded csv files
                    FolderBrowserDialog folderDialog = new FolderBrowserDialog();

                    folderDialog.Description = "Select a folder to download data to";
                    folderDialog.RootFolder = Environment.SpecialFolder.Desktop;

                    string userFolderPath;

                    if (folderDialog.ShowDialog() == DialogResult.OK)
                    {
                        userFolderPath = folderDialog.SelectedPath;
                    }
                    else
                    {
                        // Cancelling the dialog returns without starting a download and leaves the
                        // controls in normal mode.
                        folderDialog.Dispose();
                        return;
                    }
                    folderDialog.Dispose();

                    if (!Directory.Exists(userFolderPath))
                    {
                        Directory.CreateDirectory(userFolderPath);
                    }

                    // The flag is set before DownloadData, so a click on the button, now reading
                    // Cancel, takes the cancel branch above.
                    m_deviceAccess.downloadingData = true;
                    enableSensorDownloadControls(false);
                    m_deviceAccess.DownloadData(userFolderPath, indexList);
                }
            }
        }

        private void clearWsdaButton_Click(object sender, EventArgs e)
        {
            DialogResult res = MessageBox.Show("This will clear all data from the WSDA.\r\nThis operation cannot be undone or canceled.\r\n\r\nAre you sure you want to clear all data from the WSDA?", "Clear WSDA Data?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

            if (res == DialogResult.Yes)
            {

                setStatusText("Clearing WSDA Data...");
                refreshingListControls(true);
                m_deviceAccess.ClearWSDA();
            }
        }

        private void refreshListLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            refreshingListControls(true);
            setStatusText("Refreshing list of channels...");
            RefreshChannelList();
        }

        /// <summary>
        /// '\r' is the Enter key, so the user can connect straight from the password box.
        /// </summary>
        private void passwordTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                Connect();
            }
        }

        private void DataDownloaderForm_Load(object sender, EventArgs e)
        {

        }
    }
}
