// A stand-in for the wireless sensor data aggregator device, which is hardware and is not rebuilt
// here. It serves the device's HTTP API (shared/device-api.md) on port 80 from a data file, so that
// the program can be run and tested without the device.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// Listens on one address and answers from the loaded data file. Bins are 10 s of one
    /// channel's samples at one sample rate, each starting at a whole multiple of 10 s.
    /// </summary>
    public class DeviceServer
    {
        private const long BinSpan = 10000000000; // ns
        private readonly XDocument m_data;
        private readonly HttpListener m_listener;
        private readonly string m_login;
        private readonly string m_password;

        public DeviceServer(string dataFile, string address, string login, string password)
        {
            m_data = XDocument.Load(dataFile);
            m_login = login;
            m_password = password;
            m_listener = new HttpListener();
            m_listener.Prefixes.Add("http://" + address + ":80/");
        }

        public void Start()
        {
            m_listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            // Basic authentication is checked here: Mono's own answer to a request without it was
            // seen to leave the next request unanswered.
            string login = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_login + ":" + m_password));
            if (context.Request.Headers["Authorization"] != login)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"WSDA\"");
                return;
            }

            string request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            NameValueCollection query = context.Request.QueryString;
            if (request == "GET /login")
            {
                Reply(response, "text/plain", new byte[0]);
            }
            else if (request == "GET /sensors")
            {
                XDocument list = new XDocument(m_data);
                list.Descendants("samples").Remove();
                Reply(response, "text/xml", Encoding.UTF8.GetBytes(list.ToString()));
            }
            else if (request == "GET /bintimes")
            {
                long after = long.Parse(query["startTime"]) * 1000;
                var binTimes = Samples(query).Select(s => s.Item1 / BinSpan * BinSpan).Distinct()
                    .Where(bin => bin + BinSpan > after).Select(bin => bin / 1000 + "\n");
                Reply(response, "text/plain", Encoding.ASCII.GetBytes(string.Concat(binTimes)));
            }
            else if (request == "GET /bindata")
            {
                long bin = long.Parse(query["binTime"]) * 1000;
                var records = Samples(query).Where(s => s.Item1 >= bin && s.Item1 < bin + BinSpan).ToList();
                if (records.Count == 0)
                {
                    response.StatusCode = 404;
                    return;
                }

                MemoryStream mem = new MemoryStream();
                using (ZipArchive zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                using (BinaryWriter writer = new BinaryWriter(zip.CreateEntry(bin / 1000 + ".bin").Open()))
                {
                    foreach (var record in records)
                    {
                        writer.Write(record.Item1);
                        writer.Write(record.Item2);
                    }
                }
                Reply(response, "application/zip", mem.ToArray());
            }
            else if (request == "POST /clear")
            {
                m_data.Root.RemoveNodes();
                Reply(response, "text/plain", new byte[0]);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        /// <summary>
        /// The samples of the asked channel at the asked sample rate, in time order.
        /// </summary>
        private Tuple<long, float>[] Samples(NameValueCollection query)
        {
            var samples = from sensor in m_data.Root.Elements("sensor")
                          where (string)sensor.Element("name") == query["sensor"]
                          from channel in sensor.Elements("channels").Elements("channel")
                          where (string)channel.Element("name") == query["channel"]
                          from part in channel.Elements("partitions").Elements("partition")
                          where (string)part.Element("sampleRateType") == query["sampleRateType"] &&
                                (string)part.Element("sampleRate") == query["sampleRate"]
                          from line in ((string)part.Element("samples") ?? "").Split('\n')
                          let fields = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                          where fields.Length == 2
                          select Tuple.Create(long.Parse(fields[0]), float.Parse(fields[1], CultureInfo.InvariantCulture));
            return samples.OrderBy(s => s.Item1).ToArray();
        }

        private static void Reply(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }

    static class Program
    {
        /// <summary>
        /// Arguments: the data file, then optionally the address to listen on, the login and the
        /// password.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: DeviceStandIn.exe DATA_FILE [ADDRESS] [LOGIN] [PASSWORD]");
                Environment.Exit(2);
            }

            string address = args.Length > 1 ? args[1] : "127.0.0.1";
            DeviceServer server = new DeviceServer(args[0], address, args.Length > 2 ? args[2] : "admin",
                args.Length > 3 ? args[3] : "admin");
            server.Start();
            Console.WriteLine("Device stand-in listening on http://" + address + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
