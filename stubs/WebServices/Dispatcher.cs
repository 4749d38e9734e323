// Stands in for the dispatcher web service that WebServicesAdapterNet calls. It answers each GET from what
// callers sent and from its data folder; registrations and counters are kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DispatcherStub
{
    public class Dispatcher
    {
        private readonly string _dataFolder;
        private readonly HttpListener _listener = new HttpListener();
        // device SN -> PIN registered to it -> the registration's fields
        private readonly Dictionary<string, Dictionary<string, NameValueCollection>> _devices = new Dictionary<string, Dictionary<string, NameValueCollection>>();
        private readonly Dictionary<string, int> _counters = new Dictionary<string, int>();

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: DispatcherStub.exe http://127.0.0.1:PORT/ <data folder>");
                return 1;
            }
            new Dispatcher(args[0], args[1]).Serve();
            return 0;
        }

        public Dispatcher(string prefix, string dataFolder)
        {
            _dataFolder = dataFolder;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
        }

        // Answers one request at a time until the process ends.
        public void Serve()
        {
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                string answer;
                try
                {
                    answer = Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    answer = "500 " + e.Message;
                }
                Console.WriteLine("{0} {1} -> {2}", context.Request.Url.AbsolutePath, context.Request.Url.Query, answer);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            NameValueCollection query = request.QueryString;
            string method = request.Url.AbsolutePath.Trim('/');
            string text = null;
            string file = null;
            switch (method)
            {
                case "SendPatientRegistration":
                    text = Register(query);
                    break;
                case "IsPatientStudyUploaded":
                    text = OneFile("studies", query["PIN"]) != null ? "1" : "0";
                    break;
                case "DownloadPatientStudy":
                    file = OneFile("studies", query["PIN"]);
                    break;
                case "UnregisterDevice":
                case "RemoveDevice":
                case "ResetCounter":
                    text = ChangeDevice(method, query["PIN"], query["SN"]);
                    break;
                case "GetDispatcherVersion":
                case "GetUpgradeToolVersion":
                case "GetWP300FWVersion":
                case "GetWP300FWPackageVersion":
                case "GetzzzPATVersion":
                    string path = Path.Combine(_dataFolder, method + ".txt");
                    text = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
                    break;
                case "DownloadFile":
                    file = OneFile("files", query["FileType"]);
                    break;
                case "TestDownloadFile":
                    file = OneFile("test");
                    break;
            }

            byte[] body;
            if (file != null)
            {
                text = Path.GetFileName(file);
                response.AddHeader("Content-Disposition", "attachment; filename=\"" + text + "\"");
                body = File.ReadAllBytes(file);
            }
            else if (text != null)
            {
                response.ContentType = "text/plain; charset=utf-8";
                body = Encoding.UTF8.GetBytes(text);
            }
            else
            {
                response.StatusCode = 404;
                return "404";
            }
            response.OutputStream.Write(body, 0, body.Length);
            return text;
        }

        // "1" when Pin or SN is empty; else registers Pin to device SN and counts the registration.
        private string Register(NameValueCollection query)
        {
            string pin = query["Pin"];
            string sn = query["SN"];
            if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(sn))
            {
                return "1";
            }
            if (!_devices.ContainsKey(sn))
            {
                _devices[sn] = new Dictionary<string, NameValueCollection>();
            }
            _devices[sn][pin] = new NameValueCollection(query);
            int counter;
            _counters.TryGetValue(sn, out counter);
            _counters[sn] = counter + 1;
            return "0";
        }

        // "2" when pin isn't registered to sn; else unregisters it, removes the device or resets its counter.
        private string ChangeDevice(string method, string pin, string sn)
        {
            Dictionary<string, NameValueCollection> pins;
            if (!_devices.TryGetValue(sn, out pins) || !pins.ContainsKey(pin))
            {
                return "2";
            }
            if (method == "UnregisterDevice")
            {
                pins.Remove(pin);
            }
            else if (method == "RemoveDevice")
            {
                _devices.Remove(sn);
                _counters.Remove(sn);
            }
            else
            {
                _counters[sn] = 0;
            }
            return "0";
        }

        // The one file in the data folder's subfolder, or null when there is none.
        private string OneFile(params string[] folders)
        {
            string folder = Path.Combine(_dataFolder, Path.Combine(folders));
            return Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
        }
    }
}
