/*
 * Turns the device's sensor description into Sensor, Channel and Partition objects and lists their
 * channels on the form. Then, on a background worker, it merges the selected channels of each
 * sensor into CSV rows. After setChannelsToDownload chooses channels, each WriteNextLine call does
 * three things: it fetches any exhausted bin through DeviceCommunicator, picks the smallest
 * pending timestamp over all partitions, and writes one row for it, advancing every stream that
 * held that timestamp. Bin streams hold 12-byte records, an Int64 timestamp in nanoseconds
 * followed by a Single value, while bin times are microseconds, hence the repeated 12 and 1000.
 * Methods report through Int32 codes: 0 to go on, -1 when nothing is left, and the negative
 * constants for cancellation, timeouts and missing timestamps.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml;
using System.IO;
using System.Globalization;

namespace WSDA_Data_Downloader
{
    class DataCollector
    {
        /// <summary>
        /// Distinct from 0 and -1, so each can be passed up unchanged through the Int32 results of
        /// the methods below.
        /// </summary>
        public const Int32 THREAD_CANCELED = -200;
        public const Int32 REQUEST_TIMEOUT = -201;
        public const Int32 NO_TIMESTAMP_FOUND = -202;
        /// <summary>
        /// Sensors from the last parse; only sensors with at least one channel that has a usable
        /// partition are added.
        /// </summary>
        private List<Sensor> m_Sensors;
        private DataDownloaderForm m_parentForm;
        private string m_dirPath;
        private List<Channel> m_ChannelsToDownload;
        private List<Sensor> m_SensorsToDownload;
        private DeviceCommunicator m_DeviceComm;
        private BackgroundWorker m_bgWorker;
        /// <summary>
        /// Last whole percentage reported to the worker, so ReportProgress is only called when
        /// progress rises by more than one point.
        /// </summary>
        private Int32 m_percentComplete;
        /// <summary>
        /// Time of the last status-text update, used to send it at most about every 500 ms.
        /// </summary>
        private DateTime m_lastProgressTime;

        public DataCollector(DataDownloaderForm mainForm, DeviceCommunicator comm)
        {
            m_Sensors = new List<Sensor>();
            m_ChannelsToDownload = new List<Channel>();
            m_SensorsToDownload = new List<Sensor>();
            m_lastProgressTime = DateTime.Now;
            m_DeviceComm = comm;
            m_parentForm = mainForm;
            m_percentComplete = 0;
        }

        /// <summary>
        /// Must be set before the download methods run, as they all read its CancellationPending.
        /// </summary>
        public BackgroundWorker bgWorker
        {
            get { return m_bgWorker; }
            set { m_bgWorker = value; }
        }

        public List<Channel> channelsToDownload
        {
            get { return m_ChannelsToDownload; }
        }

        public List<Sensor> sensorsToDownload
        {
            get { return m_SensorsToDownload; }
        }

        public string dirPath
        {
            get { return m_dirPath; }
            set { m_dirPath = value; }
        }

        /// <summary>
        /// Prepares a new download over the same parsed sensors: selections are emptied and every
        /// sensor and partition is reset, while partition start and end times stay.
        /// </summary>
        public void ResetChannelsForDownload()
        {

            m_ChannelsToDownload.Clear();
            m_SensorsToDownload.Clear();

            foreach (Sensor sen in m_Sensors)
            {
                sen.ResetSensorInfo();
                foreach (Channel chan in sen.channels)
                    foreach (Partition part in chan.partitions)
                        part.ResetPartitionInfo();
            }

            m_percentComplete = 0;
        }

        public void ResetSensorsForRefresh()
        {
            // Clear downloaded sensor data in case we need to refresh it later
            m_ChannelsToDownload.Clear();
            m_Sensors.Clear();
        }

        /// <summary>
        /// Each index is matched against the listIndex given to channels by ParseSensorsXML. A
        /// sensor is added to sensorsToDownload once, however many of its channels are picked.
        /// </summary>
        public void setChannelsToDownload(List<int> channelIndices)
        {
            foreach (Int32 index in channelIndices)
            {
                foreach (Sensor sen in m_Sensors)
                {
                    Boolean added = false;
                    foreach(Channel chan in sen.channels)
                    {
                        if (chan.listIndex == index)
                        {
                            m_ChannelsToDownload.Add(chan);
                            sen.AddSelectedChannel(chan);
                            added = true;
                        }
                    }
                    if(added && !m_SensorsToDownload.Contains(sen))
                        m_SensorsToDownload.Add(sen);
                }
            }
        }

        /// <summary>
        /// Returns 0 on success, or -1 after showing a message box. Expected shape: /sensors/sensor
        /// with name, each with channels/channel holding name, the optional calibration elements,
        /// and partitions/partition with startTime, endTime, sampleRateType and sampleRate. A
        /// missing required element or a non-numeric number throws and lands in the general catch.
        /// </summary>
        public int ParseSensorsXML(string xmlString)
        {
  
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the string are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.LoadXml(xmlString);
            }
            catch (XmlException e)
            {
                MessageBox.Show("Error: Failed to load the Channel information!", "Error", MessageBoxButtons.OK);
                return -1;
            }

            try
            {
                // Have to Add these Channels in chronological order.
                List<Channel> sortedChannels = new List<Channel>();

                XmlNodeList sensorNodes = xmlDoc.SelectNodes("/sensors/sensor");
                foreach (XmlNode sensor in sensorNodes)
                {
                    // Counts the channels kept, so a sensor with none is dropped.
                    Int32 sensorChannelCount = 0;
                    string sensorName = sensor["name"].InnerText;
                    Sensor ds = new Sensor(sensorName);
                    XmlNodeList channelNodes = sensor.SelectNodes("./channels/channel");
                    foreach (XmlNode channel in channelNodes)
                    {
                        Int32 channelPartCount = 0;
                        string channelName = channel["name"].InnerText;
                        Channel dc = new Channel(channelName);
                        dc.parentSensor = ds;

                        string unit = "";
                        string unitSymbol = "";
                        // The defaults are the identity calibration, so a channel without slope
                        // and offset writes raw values.
                        Single slope = 1.0f;
                        Single offset = 0.0f;
                        string lowerThresh = "";
                        string upperThresh = "";

                        // The following values are optional in the config file and may not exist
                        // an empty string should be taken to mean null. Each one is read on its
                        // own, so a missing or malformed value leaves only itself at its default.
                        unit = OptionalText(channel, "unit");
                        unitSymbol = OptionalText(channel, "unitSymbol");
                        Single parsed;
                        String slopeVal = OptionalText(channel, "slope");
                        // InvariantCulture makes "1.5" parse the same on any system locale; a
                        // failed parse keeps the default.
                        if (Single.TryParse(slopeVal, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                            slope = parsed;
                        String offsetVal = OptionalText(channel, "offset");
                        if (Single.TryParse(offsetVal, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                            offset = parsed;
                        lowerThresh = OptionalText(channel, "lower");
                        upperThresh = OptionalText(channel, "upper");

                        dc.slope = slope;
                        dc.offset = offset;
                        dc.unit = unit;
                        dc.unitSymbol = unitSymbol;
                        dc.lowerThreshold = lowerThresh;
                        dc.upperThreshold = upperThresh;

                        // Any non-default value marks the channel calibrated; for example, slope 1
                        // and offset 0 with unit "V" still set calibrationSet.
                        if (slope != 1.0 || offset != 0.0 || unit != "" || unitSymbol != "" ||
                            lowerThresh != "" || upperThresh != "")
                        {
                            dc.calibrationSet = true;
                        }

                        XmlNodeList partitions = channel.SelectNodes("./partitions/partition");

                        // Loop through partitions
                        foreach (XmlNode partition in partitions)
                        {
                            string sTime = partition["startTime"].InnerText;
                            string eTime = partition["endTime"].InnerText;
                            
                            // For some reason, there are empty partitions.
                            if (sTime == "" || eTime == "")
                                continue;

                            // Times are parsed as long nanoseconds; a non-numeric value throws and
                            // fails the whole parse.
                            long startTime = long.Parse(sTime);
                            long endTime = long.Parse(eTime);
                            string sampleRateType = partition["sampleRateType"].InnerText;
                            Int32 sampleRate = Int32.Parse(partition["sampleRate"].InnerText);
                            Partition pt = new Partition(dc);
                            pt.startTime = startTime;
                            pt.endTime = endTime;
                            pt.sampleRateType = sampleRateType;
                            pt.sampleRate = sampleRate;

                            dc.AddPartition(pt);
                            channelPartCount++;
                            
                        }
                        // A channel whose partitions were all empty is neither kept nor listed.
                        if (channelPartCount > 0)
                        {
                            sortedChannels.Add(dc);                           
                            ds.AddChannel(dc);
                            sensorChannelCount++;
                        }
                    }
                    if (sensorChannelCount > 0)
                        m_Sensors.Add(ds);
                }

                // SORT CHANNELS
                sortedChannels.Sort(SortChannelsBySensor);
                // Listing in sorted order makes the list rows follow sensor number, then channel
                // name; each returned row index is stored so a selection can be mapped back to its
                // channel.
                foreach (Channel chan in sortedChannels)
                {
                    Int32 index = m_parentForm.addToChannelsList(chan.ToString());
                    chan.listIndex = index;
                }
                   
            }
            catch (Exception e)
            {
                MessageBox.Show("Error Parsing Sensor Information: \n" + e.Message, "Parsing Error", MessageBoxButtons.OK);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// The text of an optional element, or "" when the channel doesn't have it.
        /// </summary>
        private static string OptionalText(XmlNode channel, string name)
        {
            XmlElement element = channel[name];
            return element == null ? "" : element.InnerText;
        }

        /// <summary>
        /// Orders by sensor name read as an integer, then by channel name. The numeric comparison
        /// puts sensor "9" before "10", which string order would not; a sensor name that is not an
        /// integer sorts as 0.
        /// </summary>
        public Int32 SortChannelsBySensor(Channel ch1, Channel ch2)
        {
            Int32 index1, index2;

            try
            {
                index1 = Int32.Parse(ch1.parentSensor.name);
            }
            catch (FormatException e1)
            {
                index1 = 0;
            }

            try
            {
                index2 = Int32.Parse(ch2.parentSensor.name);
            }
            catch (FormatException e2)
            {
                index2 = 0;
            }

            if (index1 > index2)
                return 1;

            if (index1 < index2)
                return -1;

            return ch1.name.CompareTo(ch2.name);
        }

        /// <summary>
        /// Hands out the partition's next bin time through binTime and returns 0, returns -1 when
        /// none is left, or returns THREAD_CANCELED on cancel. For example, with three stored
        /// times, indices 0 to 2 return them and index 3 gives -1.
        /// </summary>
        public Int32 GetNextBinTime(Partition part, ref string binTime)
        {
            
            // The bin times for a partition are built on first use. If the build gives none,
            // doneGettingBinTimes stops it from being requested again, and the partition ends with
            // an empty bin and nothing to write.
            Int32 numTimesRetrieved = part.binTimes.Count;
            int binTimesIndex = part.binTimesIndex;
            int maxIndexAvailable = numTimesRetrieved - 1;
            // Clamping lets an empty list with index 0 pass the check below and reach the build
            // branch instead of ending at once.
            if (maxIndexAvailable < 0)
                maxIndexAvailable = 0;
            // If we've read all the bins up to the partitions's End Time, 
            // there are no bins to read for this partition
            if (binTimesIndex > maxIndexAvailable)
                return -1;

            // The following means we need to DL the bin times
            if (numTimesRetrieved <= 0)
            {
                // If we already did this request, and still don't have bin times,
                // we can exit this partition
                if (part.doneGettingBinTimes)
                    return -1;

                m_DeviceComm.buildPartitionBins(part);

                // Cancel is checked before the flag is set, so a cancelled build is not recorded
                // as done.
                if (m_bgWorker.CancellationPending)
                    return THREAD_CANCELED;

                part.doneGettingBinTimes = true;

                if (part.binTimes.Count == 0)
                {
                    // An empty stream gives Write and CheckChannelComplete a stream to test; Write
                    // skips a partition whose stream has length 0.
                    part.bin.data = new MemoryStream();
                    part.doneWritingData = true;
                    return -1;
                }
            }

            binTime = part.binTimes[binTimesIndex];
            part.binTimesIndex++;
            
            return 0;
        }

        /// <summary>
        /// Reads bin times from the device's response, one per line in microseconds, and appends
        /// those up to endTime. Returns -1 when the request fails and 0 otherwise. Example: a line
        /// "1500" means 1500000 ns. The first line past endTime marks the partition done and stops
        /// reading, and while gotFirstTS is false, the first accepted line replaces startTime.
        /// </summary>
        public Int32 RequestNextBinTimes(Partition part, string startTime)
        {
            // Connect and Get Stream
            Stream respStream = null;
            Int32 timesRetrieved = m_DeviceComm.NextBinTime(part, startTime, ref respStream);
            if (timesRetrieved != 0)
                return -1;

            StreamReader reader = new StreamReader(respStream);
            // If we've already read all the data on the device, exit
            if (reader.EndOfStream)
            {
                // An empty response means no further bin times, so the partition is marked done.
                part.doneGettingBinTimes = true;
                reader.Close();
                return 0;
            }

            long endTime = part.endTime;
            bool gotFirstTS = part.gotFirstTS;
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                // long.Parse throws on a non-numeric line, and nothing here catches it.
                long timeValue = (long.Parse(line) * 1000);
                if (timeValue > endTime)
                {
                    part.doneGettingBinTimes = true;
                    break;
                }
                if (!gotFirstTS)
                {
                    part.startTime = timeValue;
                    gotFirstTS = true;
                }
                part.AddBinTime(line);
            }

            reader.Close();
            return 0;
        }

        /// <summary>
        /// For each partition of the sensor's selected channels, loads the next bin when the
        /// current one has no whole record left. Example: with Length 24, Position 12 leaves one
        /// record and the bin is kept, while Position 13 triggers the next bin.
        /// </summary>
        public Int32 GetNextBinTimesAndData(Sensor sensor)
        {
            foreach (Channel chan in sensor.selectedChannels)
            {
                foreach (Partition part in chan.partitions)
                {
                    if (m_bgWorker.CancellationPending)
                        return THREAD_CANCELED;

                    // If this is the first bin OR our MemoryStream is empty
                    if (part.bin.data == null || part.bin.data.Position > part.bin.data.Length - 12)
                    {
                        string binTime = "";

                        Int32 binTimeResult = GetNextBinTime(part, ref binTime);

                        if (m_bgWorker.CancellationPending)
                            return THREAD_CANCELED;

                        // A cancel from GetNextBinTime is caught by the check above, so here a
                        // non-zero result means no bin is left and the partition is finished.
                        if (binTimeResult != 0)
                        {
                            part.finished = true;
                            continue;
                        }

                        // Bin times are microseconds and partition times nanoseconds, hence the
                        // factor 1000.
                        Int64 binTimeVal = (Int64.Parse(binTime) * 1000);

                        part.bin.binTime = binTime;
                        // A bin starting after endTime holds nothing wanted, so it is not fetched.
                        if (binTimeVal > part.endTime)
                            part.finished = true;
                        else
                        {
                            // FETCH DATA, ADD TO CURRENT BIN
                            Int32 fillResult = FillPartitionData(part);
                            // The first failure ends the pass, so later partitions of this sensor
                            // are not loaded this time.
                            if (fillResult != 0)
                                return fillResult;
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Replaces the partition's stream with the bin named by bin.binTime, fetched from the
        /// device. Returns 0, THREAD_CANCELED or the device's error.
        /// </summary>
        public Int32 FillPartitionData(Partition partition)
        {

            if (m_bgWorker.CancellationPending)
                return THREAD_CANCELED;
                    
            bool shouldExtractData = true;

            if (partition.bin.data != null)
            {
                long length = partition.bin.data.Length;
                long pos = partition.bin.data.Position;
                // Keep the current stream while it has a whole unread record, so a fetch never
                // throws data away.
                if (length != 0 && pos <= length - 12)
                {
                    shouldExtractData = false;
                }
            }

            // A finished partition is never refetched, even if its stream is exhausted.
            if (partition.finished)
                shouldExtractData = false;

            if (shouldExtractData)
            {
                // nextMem is passed by ref, so the stream stored is the one the call leaves there.
                MemoryStream nextMem = new MemoryStream();
                Int32 errValue = m_DeviceComm.GetBinDataFromZip(partition, partition.bin.binTime, ref nextMem);
                // Any error is passed up, and the stream that came back is not installed.
                if (errValue != 0)
                {
                    return errValue;
                }
                // The data setter closes the previous stream before storing this one.
                partition.bin.data = nextMem;
            }
            return 0;
        }

        /// <summary>
        /// Moves the partition's stream to the next timestamp within startTime and FindEndBinTime()
        /// * 1000, and stores it in bin.minDataTime without consuming it. Returns 0,
        /// THREAD_CANCELED, or NO_TIMESTAMP_FOUND when no whole record with a valid time remains.
        /// </summary>
        public Int32 FindNextTimestamp(Partition partition)
        {
            if (m_bgWorker.CancellationPending)
                return THREAD_CANCELED;
            
            long length = partition.bin.data.Length;
            long pos = partition.bin.data.Position;
            // An empty bin or a partition already done is left as it is, and the method returns 0.
            if (length != 0 && partition.doneWritingData == false)
            {                      
                bool found = false;

                while (!found && pos <= length - 12)
                {
                    long minTime = partition.bin.findMinTime();
                    // Example: endTime 1500 gives an end bin of 2 and a limit of 2000 ns, a little
                    // past endTime.
                    long partitionEndBin = partition.FindEndBinTime() * 1000;
                    
                    // If we find a time that's past the end of the partition or never find
                    // valid data, we're done processing this bin, go to next parition
                    if( minTime < partition.startTime || minTime > partitionEndBin)
                    {
                        if (m_parentForm.showDebug)
                        {
                            // Time rounding errors and negative numbers both mean that
                            // there are timestamps corresponding to no data.
                            
                            string logString = "Found invalid timestamp: " + minTime + "\r\n";
                            logString += "Sensor: " + partition.parentChannel.parentSensor.name + "\r\n";
                            logString += "Channel: " + partition.parentChannel.name + "\r\n";
                            logString += "Sample Rate: " + partition.GetSampleRateString() + "\r\n";
                            logString += "Bin Time: " + partition.bin.binTime + "\r\n";

                            MessageBox.Show(logString, "Debug Error", MessageBoxButtons.OK);
                            
                        }

                        // The scan moves one byte at a time rather than one record, so it can pick
                        // up a valid timestamp at any offset after bad bytes.
                        partition.bin.data.Position = partition.bin.data.Position + 1;
                        pos++;
                    }
                    else
                    {
                        found = true;
                        partition.bin.minDataTime = minTime;
                    }
                }
                if (!found)
                    return NO_TIMESTAMP_FOUND;
            }
            return 0;
        }

        /// <summary>
        /// Writes at most one CSV row for the sensor. Returns 0 when a row step ran, -1 once the
        /// sensor is complete, THREAD_CANCELED on cancel, or a bin fetch error. The text writer is
        /// closed on cancel and on errors, but not here on completion.
        /// </summary>
        public Int32 WriteNextLine(Sensor sensor)
        {
            Int32 binsResult = GetNextBinTimesAndData(sensor);
            if (m_bgWorker.CancellationPending)
            {
                sensor.CloseTextWriter();
                return THREAD_CANCELED;
            }

            // A bin that could not be fetched stops the sensor before its download is complete.
            if (binsResult != 0)
            {
                sensor.CloseTextWriter();
                return binsResult;
            }

            // FindTimestampToWrite sets downloadComplete when no partition has a time left, which
            // the next check reads.
            long timeToWrite = FindTimestampToWrite(sensor);

            if (sensor.downloadComplete)
                return -1;

            if (m_bgWorker.CancellationPending)
            {
                sensor.CloseTextWriter();
                return THREAD_CANCELED;
            }

            Int32 writeOutput = Write(sensor, timeToWrite);

            // A timeout from Write is reported the same as a cancel.
            if (writeOutput == THREAD_CANCELED || writeOutput == REQUEST_TIMEOUT)
            {
                sensor.CloseTextWriter();
                return THREAD_CANCELED;
            }

            return 0;
        }

        /// <summary>
        /// Returns the smallest minDataTime over the sensor's partitions that still have data, with
        /// 0 standing for none chosen yet. Example: next times 5000, 3000 and 4000 give 3000. A
        /// partition whose next time is past its endTime is marked done and its stream moved to the
        /// end.
        /// </summary>
        public long FindTimestampToWrite(Sensor sensor)
        {
            long timestamp = 0;
            bool foundSmallest = false;

            foreach (Channel chan in sensor.selectedChannels)
            {
                foreach (Partition part in chan.partitions)
                {
                    if (part.doneWritingData)
                        continue; // Done writing data for this partition

                    // Refreshes bin.minDataTime before it is compared.
                    FindNextTimestamp(part);

                    // Returns THREAD_CANCELED as the timestamp; WriteNextLine checks
                    // CancellationPending itself afterwards.
                    if (m_bgWorker.CancellationPending)
                        return THREAD_CANCELED;
                    
                    // Get the Lowest Next Timestamp over all different Partitions and Channels
                    long nextTime = part.bin.minDataTime;
                    if (nextTime > part.endTime)
                    {
                        part.doneWritingData = true;
                        // Moving to the end makes later Position checks treat the stream as
                        // exhausted.
                        part.bin.data.Position = part.bin.data.Length;
                    }
                    else if (timestamp == 0 || nextTime < timestamp)
                    {
                        timestamp = nextTime;
                        foundSmallest = true;
                    }
                }
            }
            
            if (!foundSmallest)
                sensor.downloadComplete = true;

            return timestamp;
        }

        /// <summary>
        /// Writes the header once, then one row: the timestamp and a field per selected channel, in
        /// selectedChannels order. A channel gets its value from a partition whose minDataTime
        /// equals timeToWrite and that has a whole record left; reading it moves that stream 12
        /// bytes on. Channels without such a partition get an empty field, so with three channels
        /// and data only in the second the row is "ts,,1.5,". Returns 0, or THREAD_CANCELED if
        /// cancelled before the header.
        /// </summary>
        public Int32 Write(Sensor sensor, long timeToWrite)
        {
            string del = ",";
            string endline = "\r\n";

            TextWriter csvWriter = sensor.textWriter;

            
            if (!sensor.wroteHeader)
            {
                if (m_bgWorker.CancellationPending)
                {
                    csvWriter.Close();
                    return THREAD_CANCELED;
                }

                csvWriter.Write(sensor.BuildFileHeader(m_parentForm.applyCalCoefficients));
                sensor.wroteHeader = true;
            }

            bool hasData = false;

            bool lowerThreshold = false;
            bool upperThreshold = false;

            // Determine timestamp to write next
            string tempString = BuildTimestampString(timeToWrite);

            // For each channel
            foreach (Channel chan in sensor.selectedChannels)
            {
                bool partitionFound = false;
                foreach (Partition part in chan.partitions)
                {
                    // A finished partition with no whole record left is done from here on.
                    if (part.finished && part.bin.data.Position > part.bin.data.Length - 12)
                        part.doneWritingData = true;

                    if( part.doneWritingData || part.bin.data.Length == 0)
                        continue; // Done writing data for this partition

                    // For each partition, write the data

                    long pTime = part.bin.minDataTime;
                    if (pTime == timeToWrite && (part.bin.data.Position <= (part.bin.data.Length - 12)))
                    {
                        
                        BinaryReader br = new BinaryReader(part.bin.data);
                        // Skips the timestamp, already known to equal timeToWrite from the peek.
                        br.ReadInt64();
                       
                        part.UpdateProgress(timeToWrite);

                        // Write out the corresponding data value
                        Single curVal = br.ReadSingle();

                        // Check for unit conversion / thresholds
                        if (m_parentForm.applyCalCoefficients)
                        {
                            // Example: slope 2, offset 1 and raw 3 give 7; thresholds are checked
                            // against the calibrated value, and only when calibration is applied.
                            curVal = (chan.slope * curVal + chan.offset);

                            if (chan.lowerThreshold != "")
                            {
                                // Parsing on each row means a threshold that is not a number
                                // throws FormatException here.
                                Single lowerThresh = Single.Parse(chan.lowerThreshold, CultureInfo.InvariantCulture);
                                if (curVal < lowerThresh)
                                    lowerThreshold = true;
                            }
                            if (chan.upperThreshold != "")
                            {
                                Single upperThresh = Single.Parse(chan.upperThreshold, CultureInfo.InvariantCulture);
                                if (curVal > upperThresh)
                                    upperThreshold = true;
                            }
                        }

                        partitionFound = true;
                        hasData = true;
                        tempString += del;
                        // Invariant formatting keeps "." as the decimal mark, so a locale's
                        // decimal comma cannot clash with the comma delimiter.
                        tempString += curVal.ToString(CultureInfo.InvariantCulture);
                    }
                }
                // An empty field keeps later channels in their own columns.
                if (!partitionFound)
                    tempString += del;
            }

            // Write out new line character
            if (hasData)
            {
                // A row with no value at all is not written, though progress is still updated
                // below.
                csvWriter.Write(tempString);

                // Flags go in extra fields: lower alone adds ",Lower Limit Exceeded", upper alone
                // adds ",Upper Limit Exceeded", and both add ",Lower Limit Exceeded,Upper Limit
                // Exceeded".
                if (lowerThreshold || upperThreshold)
                    csvWriter.Write(del);
                if (lowerThreshold)
                    csvWriter.Write("Lower Limit Exceeded");
                if (upperThreshold)
                {
                    csvWriter.Write(del);
                    csvWriter.Write("Upper Limit Exceeded");
                }
                
                csvWriter.Write(endline);
            }

            UpdateProgress();            

            return 0;
        }

        /// <summary>
        /// Averages progress over each channel's partitions, then over the channels. Example: one
        /// channel with partitions at 100 and 50 gives 75, another at 25 gives 25, so the total is
        /// 50.
        /// </summary>
        public void UpdateProgress()
        {
            double c_progress = 0.0;
            
            foreach (Channel chan in m_ChannelsToDownload)
            {
                foreach (Partition part in chan.partitions)
                {
                    c_progress += part.progress / chan.partitions.Count;
                }
            }
            
           
            c_progress /= m_ChannelsToDownload.Count;
            Int32 percentComplete = (Int32)c_progress;

            // Reports only when the percentage exceeds the last report by more than one, so from
            // 10 a value of 11 is skipped and 12 is sent.
            if (percentComplete - m_percentComplete > 1)
            {
                m_percentComplete = percentComplete;
                m_bgWorker.ReportProgress(percentComplete);
            }

            DateTime currentTime = DateTime.Now;
            TimeSpan diff = currentTime.Subtract(m_lastProgressTime);
            if (diff.TotalMilliseconds > 500)
            {
                string progressStr = String.Format("{0:0.00}", c_progress);
                // BeginInvoke runs the update on the form's UI thread, since this runs on the
                // worker thread and Windows Forms controls must be used from the thread that
                // created them.
                m_parentForm.BeginInvoke(new MethodInvoker( () => m_parentForm.setStatusText("Building CSV file(s)..." + progressStr + " %") ));
                m_lastProgressTime = currentTime;
            }

        }

        /// <summary>
        /// True only when every selected channel is complete. The loop stops at the first
        /// incomplete channel, so later channels are not checked or marked.
        /// </summary>
        public bool CheckSensorComplete(Sensor sensor)
        {
            bool resumeDownloading = true;
            foreach (Channel chan in sensor.selectedChannels)
                if (!CheckChannelComplete(chan))
                {
                    resumeDownloading = false;
                    break;
                }
            return resumeDownloading;
        }

        /// <summary>
        /// A partition is complete when it is finished and has no more than 12 unread bytes; such a
        /// partition is also marked doneWritingData. Any unfinished partition makes the result
        /// false, but the loop still runs over every partition.
        /// </summary>
        public bool CheckChannelComplete(Channel chan)
        {
            bool resumeDownloading = true;
            foreach (Partition part in chan.partitions)
            {
                if (!part.finished)
                {
                    resumeDownloading = false;
                }
                else
                {
                    if (part.bin.data.Position < part.bin.data.Length - 12)
                    {
                        resumeDownloading = false;
                    }
                    else
                        part.doneWritingData = true;
                }
            }
            return resumeDownloading;
        }

        /// <summary>
        /// Formats a nanosecond Unix time as "MM/dd/yy HH:mm:ss" plus nine fraction digits, with no
        /// time zone applied.
        /// </summary>
        public string BuildTimestampString(long timestamp)
        {
            DateTime frameTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            long ts = timestamp / 1000000000;
            frameTime = frameTime.AddSeconds(ts);
            // Timestamps are in nanoseconds. The whole seconds and the fraction both come from the
            // integer value, because a double seconds value cannot hold nanosecond precision. For
            // example, 1500000000123 gives 1500 s and ".000000123".
            long remainder = timestamp % 1000000000;
            string subSec = remainder.ToString().PadLeft(9, '0');

            // Invariant culture keeps "/" and ":" as written; for example, 0 gives "01/01/70
            // 00:00:00.000000000".
            string frameTimeString = frameTime.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture) + "." + subSec;

            return frameTimeString;
        }

    }
}
