/*
 * Drives the downloader form end to end as a user would. Each test's constructor writes a small
 * sensor file into a fresh temporary folder, starts DeviceServer on its own loopback address with
 * the login admin and secret, and shows a new form, and Dispose closes all three. Tests fill in
 * and click controls found by name and then poll with WaitFor, which pumps the message loop so the
 * workers' completion handlers can reach the form. Modal dialogs are answered by a timer that is
 * set before the click that opens them. Parallel runs are off, so tests never share the fixed
 * address, port, settings or culture.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DeviceStandIn;
using WSDA_Data_Downloader;
using WSDA_Data_Downloader.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataDownloader.Tests
{
    /// <summary>
    /// Each job run through the form as a user would, against the device stand-in on its own
    /// loopback address.
    /// </summary>
    public class DownloaderTests : IDisposable
    {
        private const string Address = "127.0.0.2";
        private const long T = 1700000000000000000; // 11/14/23 22:13:20

        private readonly string m_dir;
        private readonly DeviceServer m_device;
        private readonly DataDownloaderForm m_form;

        public DownloaderTests()
        {
            // A unique folder per test, so the CSV files of one test never meet those of another.
            m_dir = Path.Combine(Path.GetTempPath(), "downloader-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_dir);
            // Sensor 10 comes before sensor 2 and channel b before a, so the list shows the sort; z
            // changes its rate, has a partition with no samples left and a slope alone.
            string data = "<sensors>" +
                Sensor("10", Channel("z", "<slope>2</slope>", Partition(1, T + 8000000000, "1", T + 9000000000, "2") +
                    "<partition><startTime>" + (T + 9500000000) + "</startTime><endTime>" + (T + 9600000000) + "</endTime>" +
                    "<sampleRateType>Hz</sampleRateType><sampleRate>3</sampleRate></partition>" +
                    Partition(2, T + 10000000000, "3", T + 10500000000, "3.5", T + 11000000000, "4"))) +
                Sensor("2",
                    Channel("b", "<unit>volts</unit><unitSymbol>V</unitSymbol><slope>2</slope><offset>0.5</offset><lower>0</lower><upper>5</upper>",
                        Partition(1, T + 9000000000, "1", T + 10000000000, "3", T + 11000000000, "-1")),
                    Channel("a", "", Partition(2, T + 9000000000, "0.5", T + 9500000000, "1.5", T + 10000000000, "2.5", T + 10500000000, "3.5"))) +
                "</sensors>";
            File.WriteAllText(Path.Combine(m_dir, "device.xml"), data);
            m_device = new DeviceServer(Path.Combine(m_dir, "device.xml"), Address, "admin", "secret");
            m_device.Start();

            m_form = new DataDownloaderForm();
            m_form.Show();
            // Installed on the test thread so worker completion handlers are posted back to it and
            // run while WaitFor pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            m_form.Close();
            m_device.Stop();
            Directory.Delete(m_dir, true);
        }

        private static string Sensor(string name, params string[] channels)
        {
            return "<sensor><name>" + name + "</name><channels>" + string.Concat(channels) + "</channels></sensor>";
        }

        private static string Channel(string name, string calibration, string partition)
        {
            return "<channel><name>" + name + "</name>" + calibration + "<partitions>" + partition + "</partitions></channel>";
        }

        private static string Partition(int rate, params object[] samples)
        {
            // Arguments are time and value pairs; Partition(2, t1, "0.5", t2, "1.5") gives the
            // lines "t1 0.5" and "t2 1.5", a start of t1, an end of t2 and a rate of 2.
            string lines = "";
            for (int i = 0; i < samples.Length; i += 2)
                lines += samples[i] + " " + samples[i + 1] + "\n";
            // At least one pair is needed, since samples[0] throws on an empty array.
            return "<partition><startTime>" + samples[0] + "</startTime><endTime>" + samples[samples.Length - 2] +
                "</endTime><sampleRateType>Hz</sampleRateType><sampleRate>" + rate + "</sampleRate><samples>" + lines +
                "</samples></partition>";
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls as well; the [0] throws when no control has that name.
            return (T)form.Controls.Find(name, true)[0];
        }

        private static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Gives up after 20 s and then fails on the assert, so a hang fails the test instead
            // of blocking it.
            while (!done() && watch.ElapsedMilliseconds < 20000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        private string Status
        {
            // The first item of the status strip holds the message the form shows.
            get { return Find<StatusStrip>(m_form, "statusStrip1").Items[0].Text; }
        }

        private CheckedListBox ChannelList
        {
            get { return Find<CheckedListBox>(m_form, "channelListBox"); }
        }

        private void Connect(string address, string password)
        {
            Find<TextBox>(m_form, "ipAddressTextBox").Text = address;
            Find<TextBox>(m_form, "usernameTextBox").Text = "admin";
            Find<TextBox>(m_form, "passwordTextBox").Text = password;
            Find<Button>(m_form, "connectButton").PerformClick();
            // Waits only until the login answer arrives; tests that need the channel list then
            // wait for "Ready.".
            WaitFor(() => Status != "Connecting...");
        }

        /// <summary>
        /// Answers the next modal dialog that opens, from a timer that ticks in its message loop.
        /// </summary>
        private static void AnswerDialog(Action<Form> answer)
        {
            // The dialog is opened with ShowDialog inside PerformClick, which does not return, so
            // only a timer ticking in the dialog's own message loop can answer it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
            {
                // Modal is true only for a form shown with ShowDialog; the timer stops on the
                // first one found, so it answers a single dialog.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null)
                    return;
                timer.Stop();
                answer(dialog);
            };
            timer.Start();
        }

        private static void ClickButton(Form dialog, string text)
        {
            // First throws when no button has that text.
            dialog.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Checks the given channels and downloads them into the test's folder, picked in the
        /// folder dialog as its Desktop.
        /// </summary>
        private void StartDownload(bool applyCalibration, params int[] channels)
        {
            // Checks exactly the listed indices and unchecks the rest, so choices left by an
            // earlier download do not carry over.
            for (int index = 0; index < ChannelList.Items.Count; index++)
                ChannelList.SetItemChecked(index, channels.Contains(index));
            Find<CheckBox>(m_form, "applyCalsCheckbox").Checked = applyCalibration;
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", m_dir);
            AnswerDialog(dialog =>
            {
                TreeView tree = dialog.Controls.OfType<TreeView>().First();
                tree.SelectedNode = tree.Nodes[0];
                ClickButton(dialog, "OK");
            });
            // This click opens the folder dialog, which the timer set above answers.
            Find<Button>(m_form, "downloadButton").PerformClick();
        }

        private void WaitForDownload(string status)
        {
            // The button text returns to "Download" when the download ends in any way.
            WaitFor(() => Find<Button>(m_form, "downloadButton").Text == "Download");
            Assert.Equal(status, Status);
        }

        private string[] Rows(string file)
        {
            string[] lines = File.ReadAllLines(Path.Combine(m_dir, file));
            // Skips the header lines, such as the calibration line, up to the Timestamp row.
            return lines.SkipWhile(line => !line.StartsWith("Timestamp")).ToArray();
        }

        /// <summary>
        /// "1.2.3" is rejected with the error provider's message, yet Reload followed by a new form
        /// shows that it was saved; the provider is private, so it is read by reflection.
        /// </summary>
        [Fact]
        public void TheAddressGivenToConnectIsInTheFieldAtTheNextStart()
        {
            Find<TextBox>(m_form, "ipAddressTextBox").Text = "1.2.3";
            Find<Button>(m_form, "connectButton").PerformClick();
            ErrorProvider errors = (ErrorProvider)typeof(DataDownloaderForm)
                .GetField("mainErrorProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_form);
            Assert.Equal("Invalid IP Address", errors.GetError(Find<TextBox>(m_form, "ipAddressTextBox")));

            Settings.Default.Reload();
            using (DataDownloaderForm next = new DataDownloaderForm())
                Assert.Equal("1.2.3", Find<TextBox>(next, "ipAddressTextBox").Text);
        }

        /// <summary>
        /// A wrong password gets a 401 and hands the login boxes back; the list then puts sensor 2
        /// before sensor 10 and channel a before b.
        /// </summary>
        [Fact]
        public void ConnectListsTheChannelsSortedBySensorOrHandsTheLoginBack()
        {
            Connect(Address, "wrong");
            Assert.Equal("Wrong login or password.", Status);
            Assert.True(Find<TextBox>(m_form, "passwordTextBox").Enabled);

            Connect(Address, "secret");
            WaitFor(() => Status == "Ready.");
            Assert.Equal(new[] { "Sensor 2 - a", "Sensor 2 - b", "Sensor 10 - z" }, ChannelList.Items.Cast<string>());
        }

        /// <summary>
        /// Sensor 2's rows merge a at 2 Hz and b at 1 Hz by time and leave a cell empty where a
        /// channel has no sample, so 29.5 s has only a. Sensor 10 merges z's 1 Hz and 2 Hz
        /// partitions, and its empty 3 Hz partition adds no row. T+8 s shows as 22:13:28.
        /// </summary>
        [Fact]
        public void DownloadWritesEachSensorsSamplesInTimeOrder()
        {
            Connect(Address, "secret");
            WaitFor(() => Status == "Ready.");
            StartDownload(false, 0, 1, 2);
            WaitForDownload("Download complete.");

            Assert.Equal(new[] {
                "Timestamp (GMT),a,b,",
                "11/14/23 22:13:29.000000000,0.5,1",
                "11/14/23 22:13:29.500000000,1.5,",
                "11/14/23 22:13:30.000000000,2.5,3",
                "11/14/23 22:13:30.500000000,3.5,",
                "11/14/23 22:13:31.000000000,,-1",
            }, Rows("Sensor 2.csv"));
            Assert.Equal(new[] {
                "Timestamp (GMT),z,",
                "11/14/23 22:13:28.000000000,1",
                "11/14/23 22:13:29.000000000,2",
                "11/14/23 22:13:30.000000000,3",
                "11/14/23 22:13:30.500000000,3.5",
                "11/14/23 22:13:31.000000000,4",
            }, Rows("Sensor 10.csv"));

            StartDownload(false, 0, 1);
            WaitForDownload("Download complete.");
            // The second download into the same folder goes to "Sensor 2-2.csv", and the first
            // file is left in place.
            Assert.Equal(Rows("Sensor 2.csv"), Rows("Sensor 2-2.csv"));
        }

        /// <summary>
        /// Indices 1 and 2 are "Sensor 2 - b" and "Sensor 10 - z". b has slope 2 and offset 0.5, so
        /// 1 becomes 2.5, 3 becomes 6.5, which is above the upper limit of 5, and -1 becomes -1.5,
        /// which is below the lower limit of 0. z has only a slope of 2, so 1, 2, 3, 3.5 and 4
        /// become 2, 4, 6, 7 and 8.
        /// </summary>
        [Fact]
        public void DownloadAppliesCalibrationAndFlagsTheLimits()
        {
            // A culture with a decimal comma changes neither the device's numbers nor the file's.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The default culture is set too, so threads that run the download use de-DE as well
            // as the test thread.
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Connect(Address, "secret");
                WaitFor(() => Status == "Ready.");
                StartDownload(true, 1, 2);
                WaitForDownload("Download complete.");
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal(new[] {
                "Timestamp (GMT),b,",
                "11/14/23 22:13:29.000000000,2.5",
                "11/14/23 22:13:30.000000000,6.5,,Upper Limit Exceeded",
                "11/14/23 22:13:31.000000000,-1.5,Lower Limit Exceeded",
            }, Rows("Sensor 2.csv"));
            // b's header line lists its slope, offset, lower and upper limits, unit and symbol in
            // that order.
            Assert.Contains(",b,2,0.5,0,5,volts,V", File.ReadAllLines(Path.Combine(m_dir, "Sensor 2.csv")));
            Assert.Equal(new[] { "2", "4", "6", "7", "8" }, Rows("Sensor 10.csv").Skip(1).Select(row => row.Split(',')[1]));
        }

        [Fact]
        public void AFetchReplacesAPartlyReadBinAndPassesUpItsError()
        {
            DeviceCommunicator comm = new DeviceCommunicator(Address, "admin", "secret", m_form);
            DataCollector collector = new DataCollector(m_form, comm);
            collector.bgWorker = new BackgroundWorker();
            Channel channel = new Channel("a");
            // The full name is needed because this class has its own Sensor helper method.
            channel.parentSensor = new WSDA_Data_Downloader.Sensor("2");
            Partition part = new Partition(channel);
            part.sampleRateType = "Hz";
            part.sampleRate = 2;

            // 11 bytes are left of the current bin: the next one, with samples at 9 and 9.5 s, is
            // fetched.
            part.bin.binTime = (T / 1000).ToString();
            part.bin.data = new MemoryStream(new byte[11]);
            Assert.Equal(0, collector.FillPartitionData(part));
            Assert.Equal(24, part.bin.data.Length);

            // There is no bin at 20 s: the error comes back and the read bin is kept.
            part.bin.data.Position = 24;
            part.bin.binTime = ((T + 20000000000) / 1000).ToString();
            // a's last sample is at T+10.5 s, so nothing lies in a bin at T+20 s.
            Assert.NotEqual(0, collector.FillPartitionData(part));
            Assert.Equal(24, part.bin.data.Length);
        }

        [Fact]
        public void CancelEndsTheDownloadAndGivesTheControlsBack()
        {
            Connect(Address, "secret");
            WaitFor(() => Status == "Ready.");
            StartDownload(false, 0, 1, 2);
            // Clicked a second time while the download runs, the download button cancels it.
            Find<Button>(m_form, "downloadButton").PerformClick();
            WaitForDownload("Download canceled.");

            Assert.Equal("Download", Find<Button>(m_form, "downloadButton").Text);
            Assert.True(Find<Button>(m_form, "downloadButton").Enabled);
            Assert.True(ChannelList.Enabled);
        }

        [Fact]
        public void ClearEmptiesTheDevice()
        {
            Connect(Address, "secret");
            WaitFor(() => Status == "Ready.");
            AnswerDialog(dialog => ClickButton(dialog, "Yes"));
            Find<Button>(m_form, "clearWsdaButton").PerformClick();
            WaitFor(() => Status == "Ready.");

            Assert.Empty(ChannelList.Items);
        }

        [Fact]
        public void DeviceErrorsAreShownAndTheControlsGivenBack()
        {
            Connect("127.0.0.9", "secret");
            Assert.StartsWith("Could not connect to the WSDA: ", Status);
            Assert.True(Find<Button>(m_form, "connectButton").Enabled);

            Connect(Address, "secret");
            WaitFor(() => Status == "Ready.");
            // With the listener closed, both the clear and the download that follow fail on the
            // network, and the controls must still be handed back.
            m_device.Stop();
            AnswerDialog(dialog => ClickButton(dialog, "Yes"));
            Find<Button>(m_form, "clearWsdaButton").PerformClick();
            WaitFor(() => Status != "Clearing WSDA Data...");
            Assert.StartsWith("Could not clear the WSDA: ", Status);
            Assert.True(Find<Button>(m_form, "downloadButton").Enabled);

            StartDownload(false, 0);
            WaitFor(() => Find<Button>(m_form, "downloadButton").Text == "Download");
            Assert.StartsWith("Download failed: ", Status);
        }

        [Fact]
        public void SelectAllChecksEveryChannelThenUnchecksThem()
        {
            Connect(Address, "secret");
            WaitFor(() => Status == "Ready.");
            ChannelList.SetItemChecked(1, true);
            // OnClick is protected, so it is called by reflection on the channel list's context
            // menu. With one channel checked, the first click checks all three, and the second
            // unchecks them all.
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);

            onClick.Invoke(ChannelList.ContextMenuStrip, new object[] { EventArgs.Empty });
            Assert.Equal(3, ChannelList.CheckedItems.Count);
            onClick.Invoke(ChannelList.ContextMenuStrip, new object[] { EventArgs.Empty });
            Assert.Empty(ChannelList.CheckedItems);
        }
    }
}
