// Stand-in for the provider's XSI server: on HttpListener, under one server number's address and
// for one login and password, it serves the call list, call details and new calls that
// NextivaAPI asks for. Incoming calls come from standard input, or in tests from IncomingCall.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace NextivaXsi
{
    public class XsiServer
    {
        private static readonly XNamespace Xsi = "http://schema.broadsoft.com/xsi";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _login;
        private readonly string _authorization;
        private readonly List<XElement> _calls = new List<XElement>();

        public XsiServer(string prefix, string login, string password)
        {
            _login = login;
            _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login}:{password}"));
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: NextivaXsi.exe LOGIN PASSWORD [PREFIX], then one line \"NUMBER NAME\" per incoming call");
                return;
            }
            var server = new XsiServer(args.Length > 2 ? args[2] : "http://localhost:8088/cp5/", args[0], args[1]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts[0].Length > 0)
                    server.IncomingCall(parts[0], parts.Length > 1 ? parts[1] : "");
            }
            server.Stop();
        }

        public void IncomingCall(string number, string name)
        {
            AddCall("Terminator", number, new XElement(Xsi + "name", name));
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void AddCall(string personality, string number, XElement name)
        {
            lock (_calls)
                _calls.Add(new XElement(Xsi + "Call",
                    new XElement(Xsi + "callId", $"callhalf-{_calls.Count + 1}:0"),
                    new XElement(Xsi + "personality", personality),
                    new XElement(Xsi + "state", "Active"),
                    new XElement(Xsi + "remoteParty", name,
                        new XElement(Xsi + "address", number),
                        new XElement(Xsi + "callType", "Network"))));
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var calls = $"/com.broadsoft.xsi-actions/v2.0/user/{_login}/calls";
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            XElement body = null;
            response.StatusCode = 404;
            if (request.Headers["Authorization"] != _authorization)
            {
                response.StatusCode = 401;
            }
            else if (request.HttpMethod == "GET" && path.EndsWith(calls))
            {
                lock (_calls)
                    body = new XElement(Xsi + "Calls", _calls.Select(c => new XElement(Xsi + "call",
                        new XElement(c.Element(Xsi + "callId")), new XElement(Xsi + "userId", _login))));
            }
            else if (request.HttpMethod == "POST" && path.EndsWith(calls + "/new"))
            {
                AddCall("Originator", request.QueryString["address"], null);
                response.StatusCode = 201;
            }
            else if (request.HttpMethod == "GET" && path.Contains(calls + "/"))
            {
                var id = path.Substring(path.IndexOf(calls + "/") + calls.Length + 1);
                lock (_calls)
                    body = _calls.FirstOrDefault(c => (string)c.Element(Xsi + "callId") == id);
            }
            if (body != null) response.StatusCode = 200;
            var buffer = Encoding.UTF8.GetBytes(body?.ToString(SaveOptions.DisableFormatting) ?? "");
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.OutputStream.Close();
        }
    }
}
