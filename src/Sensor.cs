/*
 * Keeps one sensor's channels, the subset chosen for download, and the CSV file it writes to.
 * BuildFilePath picks an unused file name in the chosen folder and opens an appending writer on
 * it, which the sensor holds until CloseTextWriter. BuildFileHeader turns the selected channels
 * into the header text. ResetSensorInfo clears the per-download state between downloads but keeps
 * the full channel list. The header and completion flags are only reset here; callers set them
 * through the properties.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WSDA_Data_Downloader
{
    class Sensor
    {
        private string m_name;
        private List<Channel> m_channels;
        private string m_filePath;
        private bool m_wroteHeader;
        private TextWriter m_textWriter;
        private List<Channel> m_selectedChannels;
        private bool m_downloadComplete;

        public Sensor( string name )
        {
            m_name = name;
            m_channels = new List<Channel>();
            m_selectedChannels = new List<Channel>();
            m_downloadComplete = false;
            m_wroteHeader = false;
        }

        /// <summary>
        /// Leaves m_channels and the current writer untouched. Only the selection, the path and the
        /// flags are reset for the next download.
        /// </summary>
        public void ResetSensorInfo()
        {
            m_selectedChannels.Clear();
            m_filePath = "";
            m_downloadComplete = false;
            m_wroteHeader = false;
        }
        
        public void AddChannel( Channel ch)
        {
            m_channels.Add(ch);
        }

        public void AddSelectedChannel( Channel ch )
        {
            m_selectedChannels.Add( ch );
        }

        public string name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public string filePath
        {
            get
            {
                return m_filePath;
            }
        }

        public bool wroteHeader
        {
            get
            {
                return m_wroteHeader;
            }
            set
            {
                m_wroteHeader = value;
            }
        }

        public bool downloadComplete
        {
            get
            {
                return m_downloadComplete;
            }
            set
            {
                m_downloadComplete = value;
            }
        }

        public TextWriter textWriter
        {
            get
            {
                return m_textWriter;
            }
        }

        public List<Channel> channels
        {
            get
            {
                return m_channels;
            }
        }

        public List<Channel> selectedChannels
        {
            get
            {
                return m_selectedChannels;
            }
        }

        public void CloseTextWriter()
        {
            // Does nothing if BuildFilePath was never called. The field still refers to the closed
            // writer afterwards.
            if (m_textWriter != null)
            {
                m_textWriter.Close();
            }
        }

        /// <summary>
        /// This builds a unique file path name using the
        /// selected user folder, and the name of the
        /// sensor.
        /// </summary>
        public void BuildFilePath(string userFolderPath)
        {
            string filePath = userFolderPath + "/Sensor " + m_name + ".csv";

            // With name "A", if "Sensor A.csv" exists the loop tries "Sensor A-2.csv", then
            // "Sensor A-3.csv", and stops at the first name not on disk, so existing files are not
            // overwritten.
            int i = 2;
            while (File.Exists(filePath))
            {
                //Create a new name until there is no file name conflict
                filePath = userFolderPath + "/Sensor " + m_name + "-" + i + ".csv";
                i++;
            }

            m_filePath = filePath;
            // True opens the file in append mode. The path was just checked not to exist, so the
            // file starts empty.
            m_textWriter = new StreamWriter(m_filePath, true);
        }

        /// <summary>
        /// Builds the text in this order: the sensor name row, the sample-rate rows, an optional
        /// calibration block, a blank line, then the column row. Every row ends with "\r\n".
        /// </summary>
        public string BuildFileHeader( bool applyCals )
        {
            string newLine = "\r\n";
            string delim = ",";

            //Sensor Name
            string headerString = "Sensor" + delim + m_name;
            headerString += newLine;

            //Calibration Coefficents
            bool include_cal_coefficients = false;

            //Sample Rates
            headerString += "Sample Rates" + delim;
            // Rows for channels after the first begin with an empty cell, so they line up under
            // "Sample Rates". For channel c1 with rates r1,r2 and channel c2 with r3, the text is
            // "Sample Rates,c1,r1,r2\r\n,c2,r3\r\n,". The newline after the loop ends that last
            // line, which holds a lone comma.
            foreach (Channel local_ch in m_selectedChannels)
            {
                headerString += local_ch.name + delim;

                int count = local_ch.partitions.Count;
                int i = 0;
                // Counting i puts the delimiter only between rates, with none after the last one.
                foreach (Partition p in local_ch.partitions)
                {
                    i++;
                    headerString += p.GetSampleRateString();

                    if (i < count)
                    {
                        headerString += delim;
                    }
                }

                headerString += newLine;
                headerString += delim;

                //Check if there are any cal coefficients present for any of the channels
                if (local_ch.calibrationSet)
                {
                    include_cal_coefficients = true;
                }

            }

            headerString += newLine;

            //Include cal coefficents if there is at least one
            //cal coefficient set in the list of channels.

            if (include_cal_coefficients)
            {
                // The block appears only when at least one selected channel has calibrationSet.
                // Channels without it get no row.
                headerString += "Calibration Coefficients" + delim;

                headerString += "Channel" + delim;
                headerString += "Slope" + delim;
                headerString += "Offset" + delim;
                headerString += "Lower Limit" + delim;
                headerString += "Upper Limit" + delim;
                headerString += "Unit" + delim;
                headerString += "Unit Symbol";

                headerString += newLine;

                //They need a column with a header of Channel
                //and Coefficient
                foreach (Channel local_ch in m_selectedChannels)
                {
                    //Only need to add a properties to list if the
                    //calibration is set
                    if (local_ch.calibrationSet)
                    {
                        // The leading empty cell keeps each channel's values under the header
                        // cells that follow "Calibration Coefficients".
                        headerString += delim;
                        headerString += local_ch.name + delim;
                        // Invariant culture writes slope and offset with a period as the decimal
                        // point, so a culture that uses a comma cannot split a value across CSV
                        // columns. The thresholds that follow are appended without an explicit
                        // culture.
                        headerString += local_ch.slope.ToString(CultureInfo.InvariantCulture) + delim;
                        headerString += local_ch.offset.ToString(CultureInfo.InvariantCulture) + delim;
                        headerString += local_ch.lowerThreshold + delim;
                        headerString += local_ch.upperThreshold + delim;
                        headerString += local_ch.unit + delim;
                        headerString += local_ch.unitSymbol;
                        headerString += newLine;
                    }
                }

                headerString += newLine;
                //Add Cal Coefficients Applied
                headerString += "Calibration Applied: " + delim;
                if (applyCals)
                {
                    headerString += "True";
                }
                else
                {
                    headerString += "False";
                }
                headerString += newLine;
                headerString += newLine;
            }
            else
            {
                //Blank Line
                headerString += newLine;
            }

            //Then include the actual column header information
            headerString += "Timestamp (GMT)" + delim;
            // For c1 and c2 this gives "Timestamp (GMT),c1,c2," with a trailing comma. Its order
            // follows m_selectedChannels, the same order as the rows above.
            foreach ( Channel local_ch in m_selectedChannels)
            {
                headerString += local_ch.name;
                headerString += delim;
            }

            headerString += newLine;

            return headerString;
            
        }

    }
}
