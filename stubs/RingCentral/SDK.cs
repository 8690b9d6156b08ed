// Stand-in for the RingCentral SDK and the platform behind it: sign-in, ring-out and
// presence subscriptions run in process, with no network.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RingCentral.Http;
using RingCentral.Subscription;

namespace RingCentral
{
    public class SDK
    {
        /// <summary>
        /// appSecret, appName and appVersion are ignored in this stub, while the real SDK sends the
        /// app secret with its token requests.
        /// </summary>
        public SDK(string appKey, string appSecret, string serverUrl, string appName, string appVersion)
        {
            Platform = new Platform(appKey, serverUrl);
        }

        public Platform Platform { get; }

        public SubscriptionService CreateSubscription()
        {
            return new SubscriptionService(Platform);
        }
    }

    public class Platform
    {
        internal const string PresenceFilter = "/restapi/v1.0/account/~/extension/~/presence?detailedTelephonyState=true";
        private static readonly List<Platform> Platforms = new List<Platform>();
        private readonly string _appKey;
        private readonly string _serverUrl;
        private readonly List<JObject> _activeCalls = new List<JObject>();
        private int _lastCallId;
        internal readonly List<SubscriptionService> LiveSubscriptions = new List<SubscriptionService>();
        internal bool SignedIn { get; private set; }

        internal Platform(string appKey, string serverUrl)
        {
            _appKey = appKey;
            _serverUrl = serverUrl;
            lock (Platforms) Platforms.Add(this);
        }

        public string AuthorizeUri(string redirectUri, string state)
        {
            return _serverUrl + "/restapi/oauth/authorize?response_type=code&client_id=" + Uri.EscapeDataString(_appKey)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + Uri.EscapeDataString(state);
        }

        public void Authenticate(string code, string redirectUri)
        {
            // Any non-empty code signs in here and redirectUri is ignored, while the real platform
            // exchanges the code with the server for a token and fails on a code the server did
            // not issue.
            if (string.IsNullOrEmpty(code)) throw new Exception("Authorization code is missing");
            SignedIn = true;
        }

        public void Post(Request request)
        {
            if (!SignedIn) throw new Exception("Not signed in");
            // Only ring-out requests are accepted and nothing goes over the network, while the
            // real Post sends any request to the server.
            if (!request.Url.EndsWith("/ringout")) throw new Exception("Unknown address " + request.Url);
            var body = JObject.Parse(request.Json);
            StartCall("Outbound", (string)body["from"]["phoneNumber"], "", (string)body["to"]["phoneNumber"], "");
        }

        /// <summary>
        /// The other end of the phone network: an incoming call to every platform.
        /// </summary>
        public static void IncomingCall(string from, string fromName)
        {
            Platform[] platforms;
            lock (Platforms) platforms = Platforms.ToArray();
            foreach (var platform in platforms)
                platform.StartCall("Inbound", from, fromName, "", "");
        }

        private void StartCall(string direction, string from, string fromName, string to, string toName)
        {
            string message;
            SubscriptionService[] subscriptions;
            lock (this)
            {
                _activeCalls.Add(JObject.FromObject(new
                {
                    id = (++_lastCallId).ToString(),
                    direction, from, fromName, to, toName,
                    telephonyStatus = "Ringing"
                }));
                message = JsonConvert.SerializeObject(new
                {
                    @event = PresenceFilter,
                    body = new { telephonyStatus = "Ringing", activeCalls = _activeCalls }
                });
                subscriptions = LiveSubscriptions.Where(s => s.EventFilters.Contains(PresenceFilter)).ToArray();
            }
            foreach (var subscription in subscriptions)
                subscription.Deliver(message);
        }
    }
}

namespace RingCentral.Http
{
    public class Request
    {
        public Request(string url, string json)
        {
            Url = url;
            Json = json;
        }

        public string Url { get; }
        public string Json { get; }
    }
}

namespace RingCentral.Subscription
{
    public class SubscriptionEventArgs : EventArgs
    {
        public SubscriptionEventArgs(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The notification as JSON text, or a description of the event.
        /// </summary>
        public string Message { get; }
    }

    public class SubscriptionService
    {
        private readonly Platform _platform;

        internal SubscriptionService(Platform platform)
        {
            _platform = platform;
        }

        public List<string> EventFilters { get; } = new List<string>();
        public event EventHandler<SubscriptionEventArgs> ConnectEvent;
        public event EventHandler<SubscriptionEventArgs> NotificationEvent;
        public event EventHandler<SubscriptionEventArgs> ErrorEvent;

        public bool Alive()
        {
            lock (_platform) return _platform.LiveSubscriptions.Contains(this);
        }

        public void Register()
        {
            if (!_platform.SignedIn)
            {
                ErrorEvent?.Invoke(this, new SubscriptionEventArgs("Not signed in"));
                return;
            }
            lock (_platform) _platform.LiveSubscriptions.Add(this);
            ConnectEvent?.Invoke(this, new SubscriptionEventArgs("Connected"));
        }

        public void Remove()
        {
            lock (_platform) _platform.LiveSubscriptions.Remove(this);
        }

        internal void Deliver(string message)
        {
            NotificationEvent?.Invoke(this, new SubscriptionEventArgs(message));
        }
    }
}
