using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;

namespace WSDA_Data_Downloader
{
    /// <summary>
    /// One downloaded bin: its time string and a stream of 12-byte (Int64 timestamp, Single value)
    /// records.
    /// </summary>
    class Bin
    {
        private string m_binTime;
        private MemoryStream m_data;
        private long m_minDataTime;

        public Bin()
        {
            m_binTime = "0";
        }

        public MemoryStream data
        {
            get { return m_data; }
            set
            {
                // The old stream is closed before the new one is stored. The stream made on the
                // next line is replaced at once.
                if (m_data != null)
                    m_data.Close();
                m_data = new MemoryStream();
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
        /// Peeks at the next Int64 timestamp without using it up: it reads 8 bytes and moves the
        /// position back. Returns 0 when fewer than 8 bytes are left.
        /// </summary>
        public long findMinTime()
        {
            BinaryReader binReader = new BinaryReader(m_data);
            long tempTS = 0;
            try
            {
                tempTS = binReader.ReadInt64();
                binReader.BaseStream.Position -= 8;
            }
            catch( EndOfStreamException e)
            {
                return 0;
            }
            return tempTS;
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
            Application.Run(new DataDownloaderForm());
        }
    }

    /// <summary>
    /// A sensor channel with its time partitions and optional calibration. The thresholds are kept
    /// as strings, and empty means not set.
    /// </summary>
    class Channel
    {
        private string m_name;
        private List<Partition> m_partitions;
        private Sensor m_parentSensor;
        private Int32 m_listIndex;

        private Single m_slope;
        private Single m_offset;
        private string m_unit;
        private string m_unitSymbol;
        private string m_lowerThreshold;
        private string m_upperThreshold;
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
            // This text is what appears in the channel list, which is ordered by
            // SortChannelsBySensor.
            return "Sensor " + m_parentSensor.name + " - " + m_name;
        }
        
    }
}
