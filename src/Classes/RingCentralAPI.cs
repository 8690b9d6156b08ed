/*
 * Connects through the SDK with a browser sign-in whose reply comes back to a local listener.
 * Connect starts a WebServer on REDIRECT_URI and opens the authorize page. Response takes the code
 * from the callback, authenticates, calls Subscribe and then stops the listener. Subscribe
 * registers message-store and presence filters, wiring handlers that raise OnConnect and OnError,
 * or, in test mode, handlers that only show message boxes. RingOut posts a ring-out request, and
 * Dispose removes the subscription and the listener.
 */
using System;
using System.Windows.Forms;
using RingCentral;
using Newtonsoft.Json;
using RingCentral.Http;
using RingCentral.Subscription;
using SystemShared.SimpleWebServer;
using Common;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using CloudPhoneSystems.Interfaces;
using Entities.CallCenter.Classes;

namespace CloudPhoneSystems.Classes
{
	public partial class RingCentralAPI:ICloudPhoneSystem
	{
		#region Variables

		/// <summary>
		/// Created once per instance; its Platform holds the session that Response sets up and that
		/// RingOut and Subscribe use.
		/// </summary>
		private SDK _sdk;
		private bool _testConnection;
		private string _login;
		private string _directNumber;
		private WebServer _ws;
		private const string REDIRECT_URI = @"http://localhost:8080/callback/";
		private string _notificationLog;
		private string _callConnectedLog;
		private string _authenticatedLog;
		private SubscriptionService _subscription;
        #endregion

        #region Properties 
        public Control Parent { get; set; }
		public ConnectDelegate OnConnect { get; set; }
		public ErrorDelegate OnError { get; set; }
		public NotifyDelegate OnNotify { get; set; }
        private bool _connected;
        public bool Connected => _connected;
        private List<string> _activeCallIds;
        #endregion

        #region Constructor
        public RingCentralAPI()
		{
			_sdk = new SDK("YOUR_APP_KEY",
				"YOUR_APP_SECRET",
				"https://platform.ringcentral.com/",
				"IMS4", "1");
		    _activeCallIds = new List<string>();
		}
		#endregion

		#region Public Methods
		public void Connect(string login, string password, string extension, string directNumber, bool testConnection)
		{
			_testConnection=testConnection;
			_login = login;
			_directNumber = directNumber;

			try
			{
				// create the webserver instance
				if (_ws != null)
				{
					// A listening server is stopped and then run again below, so a repeated
					// Connect restarts the same listener.
					if(_ws.IsListening)
					{
						_ws.Stop();
					}
				}
				else
				{
					// Reached when no server exists, including after Response has dropped the last
					// one.
					_ws = new WebServer(Response, REDIRECT_URI);
				}
				// The listener must run before the browser opens so that the redirect to the
				// callback address has something to answer it; the authorize link then has
				// "//restapi" collapsed to "/restapi".
				_ws.Run();
				// open a browser to start authenticating
				Process.Start(_sdk.Platform.AuthorizeUri(REDIRECT_URI, "CALLBACK").Replace("//restapi", "/restapi"));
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
				var code = request.QueryString["code"];
				// Exchanges the code from the redirect for a session; a throw here or in Subscribe
				// goes to the catch.
				_sdk.Platform.Authenticate(code, REDIRECT_URI);
				Subscribe();
			}
			catch
			{
				// Outside test mode, the failure goes through ErrorEvent, which clears Connected
				// and raises OnError; the message box shows in both modes.
				if (!_testConnection)
					ErrorEvent(this, null);
				MessageBox.Show("Connection Failed - invalid credentials");
			}
			// Stopped and dropped after each callback, success or failure, so only one callback is
			// handled per Connect.
			_ws.Stop();
			_ws = null;
			return string.Empty;
		}

		public void Subscribe()
		{
			var sub = _sdk.CreateSubscription();
			sub.EventFilters.Add("/restapi/v1.0/account/~/extension/~/message-store");
			sub.EventFilters.Add("/restapi/v1.0/account/~/extension/~/presence?detailedTelephonyState=true");

			// Test mode attaches only connect and error handlers that show a message box, so no
			// notification is handled and OnConnect is not raised.
			if (_testConnection)
			{
				sub.ConnectEvent += TestConnectEvent;
				sub.ErrorEvent += TestErrorEvent;
			}
			else
			{
				sub.ConnectEvent += ConnectEvent;
				sub.NotificationEvent += NotificationEvent;
				sub.ErrorEvent += ErrorEvent;
			}

			// A previous live subscription is removed before the new one registers, so repeated
			// sign-ins do not stack subscriptions.
			if (_subscription != null && _subscription.Alive())
				_subscription.Remove();

			sub.Register();
			// Stored only after Register returns; if Register throws, _subscription still holds
			// the previous object.
			_subscription = sub;
		}
        #endregion

        #region Event Methods

        private void TestConnectEvent(object sender, SubscriptionEventArgs args)
		{
			MessageBox.Show("Test Connection Succeeded");
		}

		private void TestErrorEvent(object sender, SubscriptionEventArgs args)
		{
			MessageBox.Show("Test Connection Failed");
		}

		private void ConnectEvent(object sender, SubscriptionEventArgs args)
		{
			// Without an OnConnect handler, this returns before Connected is set.
			if (OnConnect == null) return;
		    _connected = true;
            if (Parent != null)
			{
				Common.Methods.InvokeMethod(new MethodInvoker(() => { OnConnect(); }), Parent);
			}
			else
			{
				OnConnect();
			}

		}

		private void ErrorEvent(object sender, SubscriptionEventArgs args)
		{
			// Cleared before the handler check, so Connected goes false even when no OnError
			// handler is set.
			_connected = false;
			if(OnError==null) return;
			if(Parent!=null)
			{
				Common.Methods.InvokeMethod(new MethodInvoker(() => { OnError(); }), Parent);
			}
			else
			{
				OnError();
			}
		}

		public void RingOut(string phoneNumber)
		{
			// The call rings from _directNumber to phoneNumber, with _login sent as the caller ID.
			var ringOutData = new
			{
				from = new { phoneNumber = _directNumber },
				to = new { phoneNumber = phoneNumber },
				callerId = new { phoneNumber = _login },
				playPrompt = true,
			};
			string ringOutPayload = JsonConvert.SerializeObject(ringOutData);
			Request request = new Request("restapi/v1.0/account/~/extension/~/ringout", ringOutPayload);
			// Sent with the platform's current session, so it needs a completed sign-in.
			_sdk.Platform.Post(request);
		}
		#endregion

	    public void Dispose()
	    {
	        // The subscription is removed before the listener is stopped; both are nulled so a
	        // second Dispose does nothing.
	        if (_subscription != null)
	        {
	            _subscription.Remove();
	            _subscription = null;
	        }
	        if (_ws != null)
	        {
	            _ws.Stop();
	            _ws = null;
	        }
	    }
	}
}
