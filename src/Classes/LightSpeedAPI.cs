/*
 * Turns HTTP requests to a local callback listener into call notifications. Connect starts a
 * WebServer on REDIRECT_URI with Response as its handler, marks the object connected and raises
 * OnConnect. Each request that arrives later has its phoneNumber query value wrapped in CallData
 * and passed to OnNotify, on Parent's thread when Parent is set. Subscribe and RingOut do nothing,
 * and Dispose stops and drops the listener so that a later Connect builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using CloudPhoneSystems.Interfaces;
using Entities.CallCenter.Classes;
using SystemShared.SimpleWebServer;

namespace CloudPhoneSystems.Classes
{
    public class LightSpeedAPI:ICloudPhoneSystem
    {
        private bool _testConnection;
        private string _login;
        private string _directNumber;
        private WebServer _ws;
        private const string REDIRECT_URI = @"http://localhost:8080/callback/";
        private string _notificationLog;
        private string _callConnectedLog;
        private string _authenticatedLog;
        
        private List<string> _activeCallIds;
        public Control Parent { get; set; }
        public ConnectDelegate OnConnect { get; set; }
        public ErrorDelegate OnError { get; set; }
        public NotifyDelegate OnNotify { get; set; }
        private bool _connected;
        public bool Connected => _connected;

        public LightSpeedAPI()
        {
            _activeCallIds = new List<string>();
        }
        public void Connect(string login, string password, string extension, string directNumber, bool testConnection)
        {
            _testConnection=testConnection;
            _login = login;
            _directNumber = directNumber;

            try
            {
                // create the webserver instance
                if (_ws != null && _ws.IsListening) return;
                // Reached only when no listener is running, because a listening server makes the
                // line above return before OnConnect is raised again; a WebServer left stopped is
                // replaced here.
                _ws = new WebServer(Response, REDIRECT_URI);
                _ws.Run();
                _connected = true;
                OnConnect();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private string Response(HttpListenerRequest request)
        {
            try
            {
                // A request without phoneNumber still notifies, with a null PhoneNumber; for
                // example, ?phoneNumber=5551234567 gives CallData with PhoneNumber "5551234567".
                var phoneNumber = request.QueryString["phoneNumber"];
                var callData = new CallData
                {
                    PhoneNumber = phoneNumber
                };
                if (Parent != null)
                {
                    // BeginInvoke queues OnNotify on the thread that owns Parent and returns at
                    // once, so the listener does not wait for the handler.
                    Parent.BeginInvoke(new MethodInvoker(() =>
                    {
                        OnNotify(callData);
                    }));
                }
                else
                {
                    OnNotify(callData);
                }
            }
            catch { }
            // Any failure in building or raising the notification is swallowed, and the caller
            // always gets an empty reply body.
            return string.Empty;
        }

        public void Subscribe()
        {
        }

        public void RingOut(string phoneNumber) { }

        public void Dispose()
        {
            // The null check lets Dispose run twice, or before Connect, without effect.
            if (_ws != null)
            {
                _ws.Stop();
                _ws = null;
            }
        }
    }
}
