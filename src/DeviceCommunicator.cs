using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace WSDA_Data_Downloader
{
    /// <summary>
    /// Talks to the WSDA over its HTTP API with the login typed in the form. Network work runs on
    /// BackgroundWorkers, and the form is only touched when they report back on its thread.
    /// </summary>
    class DeviceCommunicator
    {
        /// <summary>
        /// Host part of every request URL; no port is added, so requests go to the HTTP default of
        /// 80.
        /// </summary>
        private string m_ipAddress;
        /// <summary>
        /// Attached to each request; HttpWebRequest sends it once the device answers with an
        /// authentication challenge.
        /// </summary>
        private NetworkCredential m_credentials;
        private DataDownloaderForm m_parentForm;
        /// <summary>
        /// Built once per communicator with the same form and this object, so refreshes and
        /// downloads all work on one collector.
        /// </summary>
        private DataCollector m_dataCollector;
        /// <summary>
        /// Kept only so CancelThreads can reach it; null until the first DownloadData and replaced
        /// by every later one.
        /// </summary>
        private BackgroundWorker m_downloadWorker;
        /// <summary>
        /// Starts false and is set back to false when a download ends; this class never sets it to
        /// true, so that is left to users of the property.
        /// </summary>
        private bool m_downloadingData;

        public DeviceCommunicator(string ipAddress, string username, string password, DataDownloaderForm form)
        {
            m_ipAddress = ipAddress;
            m_credentials = new NetworkCredential(username, password);
            m_parentForm = form;
            m_dataCollector = new DataCollector(form, this);
            m_downloadingData = false;
        }

        public bool downloadingData
        {
            get { return m_downloadingData; }
            set { m_downloadingData = value; }
        }

        private HttpWebRequest CreateRequest(string pathAndQuery)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + m_ipAddress + "/" + pathAndQuery);
            request.Credentials = m_credentials;
            return request;
        }

        /// <summary>
        /// Reads the whole reply into memory and closes the response, so no connection stays open.
        /// </summary>
        private MemoryStream ReadResponse(HttpWebRequest request)
        {
            // GetResponse throws a WebException for an error status such as 401 or 404, so callers
            // see failures as exceptions that still carry the response.
            MemoryStream mem = new MemoryStream();
            using (WebResponse response = request.GetResponse())
            using (Stream respStream = response.GetResponseStream())
            {
                respStream.CopyTo(mem);
            }
            // Rewound so the caller reads from the first byte; left at the end, a reader would see
            // an empty reply.
            mem.Position = 0;
            return mem;
        }

        private string PartitionQuery(Partition part)
        {
            // Names are escaped and the rate is appended as it stands; sensor "2", channel "a",
            // "Hz" and rate 2 give sensor=2&channel=a&sampleRateType=Hz&sampleRate=2.
            return "sensor=" + Uri.EscapeDataString(part.parentChannel.parentSensor.name) +
                "&channel=" + Uri.EscapeDataString(part.parentChannel.name) +
                "&sampleRateType=" + Uri.EscapeDataString(part.sampleRateType) +
                "&sampleRate=" + part.sampleRate;
        }

        private static Int32 ErrorCode(Exception e)
        {
            // A timeout maps to DataCollector.REQUEST_TIMEOUT and every other failure to -1, so
            // the collector can tell a timeout apart from the rest.
            WebException webError = e as WebException;
            if (webError != null && webError.Status == WebExceptionStatus.Timeout)
                return DataCollector.REQUEST_TIMEOUT;
            return -1;
        }

        private void RunInBackground(DoWorkEventHandler work, RunWorkerCompletedEventHandler completed)
        {
            // A new worker per call that is not kept, so these jobs cannot be cancelled; an
            // exception thrown in the work arrives as e.Error in the completion handler, which
            // runs on the form's thread.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += work;
            worker.RunWorkerCompleted += completed;
            worker.RunWorkerAsync();
        }

        public void Authenticate()
        {
            // The reply body is ignored; only whether the request succeeds matters.
            RunInBackground((sender, e) => ReadResponse(CreateRequest("login")), (sender, e) =>
            {
                if (e.Error == null)
                {
                    m_parentForm.showLoggedInControls(true);
                    m_parentForm.RefreshChannelList();
                    return;
                }

                // On any failure the credential boxes are enabled again so the login can be
                // retyped.
                m_parentForm.enableCredentialWindows(true);
                WebException webError = e.Error as WebException;
                // A failed connection yields a WebException with no response, so only a real 401
                // reply is reported as a wrong login.
                HttpWebResponse response = webError == null ? null : webError.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                    m_parentForm.setStatusText("Wrong login or password.");
                else
                    m_parentForm.setStatusText("Could not connect to the WSDA: " + e.Error.Message);
            });
        }

        public void GetSensorsXML()
        {
            // The body is decoded into text on the worker and handed over through e.Result, so
            // parsing happens on the form's thread.
            RunInBackground((sender, e) => e.Result = new StreamReader(ReadResponse(CreateRequest("sensors"))).ReadToEnd(), (sender, e) =>
            {
                // On failure the sensors already parsed are left as they were, since the reset
                // below runs only once a new list has arrived.
                if (e.Error != null)
                {
                    m_parentForm.refreshingListControls(false);
                    m_parentForm.setStatusText("Could not get the list of channels: " + e.Error.Message);
                    return;
                }

                m_dataCollector.ResetSensorsForRefresh();
                m_dataCollector.ParseSensorsXML((string)e.Result);
                // The list controls are enabled again on both paths.
                m_parentForm.refreshingListControls(false);
                m_parentForm.resetStatusText();
            });
        }

        public void ClearWSDA()
        {
            RunInBackground((sender, e) =>
            {
                // The clear is sent as a POST, with ContentLength set to 0 to declare an empty
                // body.
                HttpWebRequest request = CreateRequest("clear");
                request.Method = "POST";
                request.ContentLength = 0;
                // The reply is read only so that a failure throws and reaches e.Error.
                ReadResponse(request);
            }, (sender, e) =>
            {
                if (e.Error != null)
                    m_parentForm.setStatusText("Could not clear the WSDA: " + e.Error.Message);
                // The form is told the outcome on both paths, and the status text above is set
                // first.
                m_parentForm.CompletedClearWSDA(e.Error == null);
            });
        }

        public void ResetEverythingForNextDownload()
        {
            m_dataCollector.ResetChannelsForDownload();
        }

        public void DownloadData(string folder, List<int> channelIndices)
        {
            // The folder and channel choice go to the collector, and each chosen sensor's file
            // path is built here on the form's thread before the worker starts.
            m_dataCollector.dirPath = folder;
            m_dataCollector.setChannelsToDownload(channelIndices);
            foreach (Sensor sen in m_dataCollector.sensorsToDownload)
                sen.BuildFilePath(folder);

            m_downloadWorker = new BackgroundWorker();
            m_downloadWorker.WorkerReportsProgress = true;
            // Cancellation must be enabled, or CancelAsync in CancelThreads would throw.
            m_downloadWorker.WorkerSupportsCancellation = true;
            m_downloadWorker.DoWork += downloadWorker_DoWork;
            m_downloadWorker.ProgressChanged += downloadWorker_ProgressChanged;
            m_downloadWorker.RunWorkerCompleted += downloadWorker_RunWorkerCompleted;
            // The collector gets this same worker, since nothing in this class reports progress or
            // checks for cancellation.
            m_dataCollector.bgWorker = m_downloadWorker;

            // The bar shows activity until the first progress report.
            m_parentForm.setProgressMarquee(true);
            m_downloadWorker.RunWorkerAsync();
        }

        private void downloadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sensors are downloaded one after another in the collector's order, each finished
            // before the next starts.
            foreach (Sensor sen in m_dataCollector.sensorsToDownload)
            {
                Int32 result;
                do
                {
                    // 0 means another line was written; any other value ends the loop for this
                    // sensor.
                    result = m_dataCollector.WriteNextLine(sen);
                } while (result == 0);

                if (result == DataCollector.THREAD_CANCELED)
                {
                    // Setting Cancel makes the completion handler see Cancelled; the sensors not
                    // yet reached are skipped.
                    e.Cancel = true;
                    return;
                }

                // Any other end before the sensor is complete is a bin that could not be fetched.
                if (!sen.downloadComplete)
                    throw new WebException("Could not get the data of Sensor " + sen.name + " from the WSDA.");
            }
        }

        private void downloadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The first progress report switches the bar from marquee to a percentage.
            m_parentForm.setProgressMarquee(false);
            m_parentForm.updateProgressBar(e.ProgressPercentage);
        }

        private void downloadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Writers are closed for every chosen sensor whatever the outcome, including sensors
            // the worker never reached.
            foreach (Sensor sen in m_dataCollector.sensorsToDownload)
                sen.CloseTextWriter();

            m_downloadingData = false;
            m_parentForm.enableSensorDownloadControls(true);
            m_parentForm.enableDownloadButton(true);

            // Error is checked before Cancelled, so an exception from DoWork always shows as a
            // failed download.
            if (e.Error != null)
                m_parentForm.setStatusText("Download failed: " + e.Error.Message);
            else if (e.Cancelled)
                m_parentForm.setStatusText("Download canceled.");
            else
                m_parentForm.setStatusText("Download complete.");
        }

        public void CancelThreads()
        {
            // Only requests a stop, which takes effect when the collector next checks the worker;
            // before any download this does nothing.
            if (m_downloadWorker != null)
                m_downloadWorker.CancelAsync();
        }

        public void buildPartitionBins(Partition part)
        {
            // Bin times are in microseconds; the reply lists every bin from the partition's start.
            // A failed request stops the download, so the partition isn't taken as empty.
            if (m_dataCollector.RequestNextBinTimes(part, (part.startTime / 1000).ToString()) != 0)
                throw new WebException("Could not get the bin times of Sensor " + part.parentChannel.parentSensor.name + " from the WSDA.");
        }

        public Int32 NextBinTime(Partition part, string startTime, ref Stream respStream)
        {
            try
            {
                // respStream is replaced only on success; after a failure it keeps its old value
                // and the error code is returned.
                respStream = ReadResponse(CreateRequest("bintimes?" + PartitionQuery(part) + "&startTime=" + Uri.EscapeDataString(startTime)));
            }
            catch (Exception e)
            {
                return ErrorCode(e);
            }
            return 0;
        }

        public Int32 GetBinDataFromZip(Partition part, string binTime, ref MemoryStream nextMem)
        {
            try
            {
                // Only the first archive entry is read; an archive with no entries throws and is
                // returned as -1.
                using (MemoryStream zipMem = ReadResponse(CreateRequest("bindata?" + PartitionQuery(part) + "&binTime=" + Uri.EscapeDataString(binTime))))
                using (ZipArchive zip = new ZipArchive(zipMem, ZipArchiveMode.Read))
                using (Stream entry = zip.Entries[0].Open())
                {
                    // The entry is written at nextMem's current position, and nextMem is rewound
                    // only when the whole copy succeeds.
                    entry.CopyTo(nextMem);
                }
                nextMem.Position = 0;
            }
            catch (Exception e)
            {
                return ErrorCode(e);
            }
            return 0;
        }
    }
}
