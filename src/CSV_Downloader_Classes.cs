/*
 * Models what is downloaded and the state of reading it. A Channel owns a list of Partitions. Each
 * Partition points back to its Channel and owns one Bin, and the Bin holds the MemoryStream of the
 * bin currently being read. The download code in DataCollector does the work on these objects: it
 * fills bin times into a Partition, loads a Bin's stream, peeks timestamps with findMinTime, and
 * moves the partition's progress and flags as rows are written. Program only starts the main form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;

namespace WSDA_Data_Downloader
{
    /// <summary>
    /// Holds one bin's raw records and the bin time they were fetched for; minDataTime is the
    /// timestamp found next in this bin, which Write compares against the row time.
    /// </summary>
    class Bin
    {
        private string m_binTime;
        private MemoryStream m_data;
        private long m_minDataTime;

        public Bin()
        {
            // The bin time stays "0" until GetNextBinTimesAndData stores the real one before
            // fetching.
            m_binTime = "0";
        }

        public MemoryStream data
        {
            get { return m_data; }
            set
            {
                // The old stream is closed before the new one is stored.
                if (m_data != null)
                    m_data.Close();
                m_data = value;
            }
        }

        public string binTime
        {
            get { return m_binTime; }
            set { m_binTime = value; }
        }

        public long minDataTime
        {
            get { return m_minDataTime; }
            set { m_minDataTime = value; }
        }

        /// <summary>
        /// Peeks the next 8-byte timestamp at the stream's current position and, on success, steps
        /// back 8 bytes so the position is left where it was. Returns 0 when the read runs out of
        /// bytes, which FindNextTimestamp rejects as invalid whenever the partition's start time is
        /// positive.
        /// </summary>
        public long findMinTime()
        {
            BinaryReader binReader = new BinaryReader(m_data);
            long tempTS = 0;
            try
            {
                tempTS = binReader.ReadInt64();
                // Rewinding here is what lets Write read the same timestamp again with ReadInt64
                // before taking its value.
                binReader.BaseStream.Position -= 8;
            }
            catch( EndOfStreamException e)
            {
                return 0;
            }
            return tempTS;
        }
    }

    /// <summary>
    /// One stretch of a channel at one sample rate, with the state of its download: the bin times
    /// to read, the current bin and how far the partition has been written. Times are nanoseconds.
    /// </summary>
    class Partition
    {
        private Channel m_parentChannel;
        private long m_startTime;
        private long m_endTime;
        private string m_sampleRateType;
        private Int32 m_sampleRate;
        private Bin m_bin;
        /// <summary>
        /// Bin times as strings in microseconds, kept in the order received; binTimesIndex is the
        /// next one GetNextBinTime hands out.
        /// </summary>
        private List<string> m_binTimes;
        private int m_binTimesIndex;
        private bool m_doneGettingBinTimes;
        /// <summary>
        /// finished means no further bin is fetched for this partition, while doneWritingData means
        /// no further value is written from it, which can come later while the last bin still holds
        /// records.
        /// </summary>
        private bool m_finished;
        private bool m_doneWritingData;
        private bool m_gotFirstTS;
        private double m_progress;

        public Partition(Channel parentChannel)
        {
            m_parentChannel = parentChannel;
            m_binTimes = new List<string>();
            ResetPartitionInfo();
        }

        /// <summary>
        /// Clears the per-download state. startTime and endTime are kept.
        /// </summary>
        public void ResetPartitionInfo()
        {
            m_binTimes.Clear();
            m_binTimesIndex = 0;
            m_doneGettingBinTimes = false;
            m_finished = false;
            m_doneWritingData = false;
            m_gotFirstTS = false;
            m_progress = 0.0;
            // A new Bin has no stream, which GetNextBinTimesAndData reads as a request to fetch
            // the first bin.
            m_bin = new Bin();
        }

        public Channel parentChannel
        {
            get { return m_parentChannel; }
        }

        public long startTime
        {
            get { return m_startTime; }
            set { m_startTime = value; }
        }

        public long endTime
        {
            get { return m_endTime; }
            set { m_endTime = value; }
        }

        public string sampleRateType
        {
            get { return m_sampleRateType; }
            set { m_sampleRateType = value; }
        }

        public Int32 sampleRate
        {
            get { return m_sampleRate; }
            set { m_sampleRate = value; }
        }

        public Bin bin
        {
            get { return m_bin; }
        }

        public List<string> binTimes
        {
            get { return m_binTimes; }
        }

        public void AddBinTime(string binTime)
        {
            m_binTimes.Add(binTime);
        }

        public int binTimesIndex
        {
            get { return m_binTimesIndex; }
            set { m_binTimesIndex = value; }
        }

        public bool doneGettingBinTimes
        {
            get { return m_doneGettingBinTimes; }
            set { m_doneGettingBinTimes = value; }
        }

        public bool finished
        {
            get { return m_finished; }
            set { m_finished = value; }
        }

        public bool doneWritingData
        {
            get { return m_doneWritingData; }
            set { m_doneWritingData = value; }
        }

        public bool gotFirstTS
        {
            get { return m_gotFirstTS; }
        }

        public double progress
        {
            get { return m_progress; }
        }

        /// <summary>
        /// Sets progress to how far time has come from startTime to endTime, in percent.
        /// </summary>
        public void UpdateProgress(long time)
        {
            // Equal times would divide by zero, so a zero-length partition counts as done.
            // Example: start 1000, end 3000 and time 2000 give 50; the value is not clamped, so a
            // time before startTime gives a negative percentage.
            if (m_endTime == m_startTime)
                m_progress = 100.0;
            else
                m_progress = 100.0 * (time - m_startTime) / (m_endTime - m_startTime);
        }

        /// <summary>
        /// The end time in bin-time units (microseconds), rounded up so that no sample up to
        /// endTime falls past it.
        /// </summary>
        public long FindEndBinTime()
        {
            // Example: endTime 1500 gives 2 and endTime 2000 also gives 2, while 2001 gives 3.
            return (m_endTime + 999) / 1000;
        }

        public string GetSampleRateString()
        {
            return m_sampleRate + " " + m_sampleRateType;
        }
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks on the message loop until the form closes.
            Application.Run(new DataDownloaderForm());
        }
    }

    /// <summary>
    /// A named channel of one sensor with its partitions and optional calibration; listIndex ties
    /// it to its row in the form's channel list.
    /// </summary>
    class Channel
    {
        private string m_name;
        private List<Partition> m_partitions;
        private Sensor m_parentSensor;
        private Int32 m_listIndex;

        /// <summary>
        /// When calibration is applied, a raw value becomes slope * value + offset.
        /// </summary>
        private Single m_slope;
        private Single m_offset;
        private string m_unit;
        private string m_unitSymbol;
        /// <summary>
        /// Thresholds stay as strings; an empty string means no limit, and Write parses a non-empty
        /// one each time it checks a value.
        /// </summary>
        private string m_lowerThreshold;
        private string m_upperThreshold;
        /// <summary>
        /// ParseSensorsXML sets this when any calibration value differs from its default.
        /// </summary>
        private bool m_calSet;

        public Channel(string name)
        {
            m_name = name;
            m_partitions = new List<Partition>();
            m_calSet = false;
        }

        public void AddPartition(Partition part)
        {
            m_partitions.Add(part);
        }

        public bool calibrationSet
        {
            get { return m_calSet; }
            set { m_calSet = value; }
        }

        public Single slope
        {
            get { return m_slope; }
            set { m_slope = value; }
        }

        public Single offset
        {
            get { return m_offset; }
            set { m_offset = value; }
        }

        public string unit
        {
            get { return m_unit; }
            set { m_unit = value; }
        }

        public string unitSymbol
        {
            get { return m_unitSymbol; }
            set { m_unitSymbol = value; }
        }

        public string lowerThreshold
        {
            get { return m_lowerThreshold; }
            set { m_lowerThreshold = value; }
        }

        public string upperThreshold
        {
            get { return m_upperThreshold; }
            set { m_upperThreshold = value; }
        }

        public Sensor parentSensor
        {
            get { return m_parentSensor; }
            set { m_parentSensor = value; }
        }

        public List<Partition> partitions
        {
            get { return m_partitions; }
        }

        public Int32 listIndex
        {
            get { return m_listIndex; }
            set { m_listIndex = value; }
        }

        public string name
        {
            get { return m_name; }
        }

        public override string ToString()
        {
            // parentSensor must be set first or this throws; the result is the text shown for the
            // channel in the form's list.
            return "Sensor " + m_parentSensor.name + " - " + m_name;
        }
        
    }
}
