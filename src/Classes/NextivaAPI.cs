/*
 * Watches a user's calls on a remote Xsi server by polling and reports new active calls through
 * OnNotify. Connect adds the domain suffix to the login, probes numbered servers until one
 * answers, which fixes the shared base URL in CreateHttpRequest, raises OnConnect and starts a
 * background loop. Each cycle lists the user's calls and stamps each listed ActiveCall with that
 * cycle's GUID. It then fetches details for calls not yet notified and drops calls the cycle did
 * not list. ActiveCalls is the state shared between these steps, and Dispose ends the loop by
 * clearing _sendHeartbeats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using CloudPhoneSystems.Classes.Nextiva;
using CloudPhoneSystems.Interfaces;
using Common;
using Entities.CallCenter.Classes;
using Entities.Classes;

namespace CloudPhoneSystems.Classes
{
    /// <summary>
    /// NotificationSent stops further detail requests for the call; TrackingUID holds the GUID of
    /// the last poll that listed it.
    /// </summary>
    public class ActiveCall
    {
        public string ID { get; set; }
        public bool NotificationSent { get; set; }
        public Guid TrackingUID { get; set; }
    }

    public class NextivaAPI : ICloudPhoneSystem
    {
        #region Variables

        private bool _connected;
        private string _channelSetId;
        private string _login;
        private string _password;
        /// <summary>
        /// Serves both as the heartbeat pause in milliseconds (five seconds) and as the Expires
        /// value of a channel request.
        /// </summary>
        private const int _expires = 5000;
        private string _notificationLog;
        private string _callConnectedLog;
        private string _authenticatedLog;
        #endregion

        #region Properties

        /// <summary>
        /// Calls seen by recent polls; AddActiveCall keeps their IDs unique.
        /// </summary>
        private IList<ActiveCall> ActiveCalls { get; set; }
        public Control Parent { get; set; }
        public ConnectDelegate OnConnect { get; set; }
        public ErrorDelegate OnError { get; set; }
        public NotifyDelegate OnNotify { get; set; }

        public bool Connected
        {
            get { return _connected; }
        }

        #endregion

        #region Constructor

        public NextivaAPI()
        {
            ActiveCalls = new List<ActiveCall>();
        }

        #endregion

        #region Public Methods

        public void Connect(string login, string password, string extension, string directNumber, bool testConnection)
        {
            _login = login;
            _password = password;
            // The check ignores case, so a login that already holds the suffix in any case is left
            // as it is.
            if (!_login.ToLower().Contains("@nextiva.com"))
                _login += "@nextiva.com";
            // Without an OnConnect handler, Connect does nothing more: no server probe, no
            // connected flag and no polling.
            if (OnConnect == null) return;
            // Probes servers 3 through 9. On success the base URL stays set for all later
            // requests; when none answers, Connect ends silently with Connected false.
            if (!FindActiveServer(3)) return;//no serer was found
            try
            {
                if (Parent != null)
                {
                    Common.Methods.InvokeMethod(new MethodInvoker(() => { OnConnect(); }), Parent);
                }
                else
                {
                    OnConnect();
                }
                // Set only after OnConnect returns; if the handler throws, the message box shows,
                // Connected stays false and polling never starts.
                _connected = true;
                StartSendingHeartbeat();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Shared by the poll loop and Dispose; once it is false, the loop leaves after its current
        /// sleep.
        /// </summary>
        private bool _sendHeartbeats = true;
        /// <summary>
        /// Runs the poll loop on a pool thread until Dispose or a failed heartbeat clears _sendHeartbeats.
        /// </summary>
        private async void StartSendingHeartbeat()
        {
            // The loop runs on a pool thread, so Connect returns at once, and handlers raised from
            // polling run on that thread unless they go through Parent.
            await Task.Run(async () =>
            {
                while (_sendHeartbeats)
                {
                    SendHeartbeat();
                    // The pause follows each poll, so polls start every five seconds plus however
                    // long each poll takes.
                    System.Threading.Thread.Sleep(_expires);
                }
            });
        }

        private void SendHeartbeat()
        {
            try
            {
                GetActiveCalls();
            }
            catch (Exception e)
            {
                // A throw from the poll ends the loop for good, and only the trace line records
                // it.
                _sendHeartbeats = false;
                System.Diagnostics.Trace.WriteLine($"Error with hearbeat {e.Message}");
            }
        }

        public void Subscribe()
        {
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Each call makes a new channel set ID from a fresh GUID.
        /// </summary>
        private static CreateChannelRequest GetChannelData()
        {
            return new CreateChannelRequest()
            {
                ChannelSetId = Guid.NewGuid().ToString(),
                Priority = 1,
                Weight = 50,
                Expires = _expires
            };
        }

        /// <summary>
        /// Uses _channelSetId as it stands at the time of the call; the other fields are fixed.
        /// </summary>
        private SubscriptionRequestData CreateSubscriptionRequest()
        {
            return new SubscriptionRequestData()
            {
                TargetIdType = "User",
                Event = "Advanced Call",
                Expires = 10000,
                ChannelSetId = _channelSetId,
                ApplicationId = "TelneniaIMS"
            };
        }

        public void RingOut(string phoneNumber)
        {
            var num = Entities.Methods.RemovePhoneFormatting(phoneNumber);
            try
            {

                // The POST to calls/new asks the server to place a call from this user to num; the
                // using block disposes the response.
                using (var response = CreateHttpRequest.WithPostMethod($"com.broadsoft.xsi-actions/v2.0/user/{_login}/calls/new?address={num}", _login, _password).GetResponse() as HttpWebResponse)
                {
                    // Only 201 Created counts as success; other statuses, and the error statuses
                    // that GetResponse raises as WebException, end in the message box below.
                    if (response != null && response.StatusCode != HttpStatusCode.Created)
                    {
                        throw new Exception("Unable to ring out");
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        public void GetCallDetails(ActiveCall activeCall)
        {
            try
            {
                // Fetches one call's details by the ID that GetActiveCalls took from the call
                // list.
                using (var response = (HttpWebResponse)CreateHttpRequest.WithGetMethod($"com.broadsoft.xsi-actions/v2.0/user/{_login}/calls/{activeCall.ID}?allowDetatched=false", _login, _password).GetResponse())
                {
                    if (response != null && response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception("Unable to retrieve call details");
                    }
                    using (var stream = response.GetResponseStream())
                    {
                        var responseBuffer = new byte[8192];
                        var str = new StringBuilder();
                        if (stream != null)
                        {
                            // Read in 8192-byte parts to the end, then decoded as a whole.
                            int responseBufferLength;
                            var bytes = new MemoryStream();
                            while ((responseBufferLength = stream.Read(responseBuffer, 0, responseBuffer.Length)) > 0)
                                bytes.Write(responseBuffer, 0, responseBufferLength);
                            str.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                            var responseXml = new XmlDocument();
                            responseXml.LoadXml(str.ToString());
                            // A call that is not yet Active returns without setting
                            // NotificationSent, so later polls query it again while it stays
                            // listed.
                            if (responseXml.GetElementsByTagName("state").Item(0).InnerText != "Active")
                            {
                                return;
                            }
                            var personality = responseXml.GetElementsByTagName("personality");
                            var remoteParties = responseXml.GetElementsByTagName("remoteParty");
                            var callType = responseXml.GetElementsByTagName("callType");
                            var callId = responseXml.GetElementsByTagName("callId");
                            // Only Network calls whose callId contains ":0" go on; an ID such as
                            // "callhalf-7:1" returns here, and that call is queried again on the
                            // next poll.
                            if (callType.Item(0).InnerText != "Network" || !callId.Item(0).InnerText.Contains(":0")) return;//can't work with these types of calls
                            foreach (XmlNode remoteParty in remoteParties)
                            {
                                // A handler removed in the middle of the loop stops it before
                                // NotificationSent is set.
                                if (OnNotify == null) return;
                                var callData = new CallData
                                {
                                    CallDirection = personality.Item(0).InnerText == "Terminator" ? CallDirection.Inbound :
                                        (personality.Item(0).InnerText == "Originator" ? CallDirection.Outbound : CallDirection.Unknown),
                                    CallerName = remoteParty.GetChildByName("name") == null ? string.Empty : remoteParty.GetChildByName("name").InnerText,
                                    PhoneNumber = remoteParty.GetChildByName("address").InnerText
                                };

                                // Numbers of five or fewer characters after trimming raise
                                // nothing: "1234" is skipped, while "5551234" is reported.
                                if (!string.IsNullOrWhiteSpace(callData.PhoneNumber) && callData.PhoneNumber.Trim().Length > 5)
                                {
                                    if (Parent != null)
                                    {
                                        Common.Methods.InvokeMethod(new MethodInvoker(() =>
                                        {
                                            OnNotify(callData);
                                        }), Parent);
                                    }
                                    else
                                    {
                                        OnNotify(callData);
                                    }
                                }
                                // Set for every remote party, reported or not, so a call that
                                // passed the checks above is not queried again.
                                activeCall.NotificationSent = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors here, such as a missing state, callType or callId element, are only
                // traced, so the call is retried on the next poll.
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Probes server numbers from serverNumber upward until one answers; returns false at 10
        /// without trying it.
        /// </summary>
        private bool FindActiveServer(int serverNumber)
        {
            // Starting from 3, this allows seven attempts, servers 3 to 9.
            if (serverNumber >= 10) return false;
            try
            {
                CreateHttpRequest.SetUrl(serverNumber);
                // Closed at once, or it holds one of the few connections allowed to the server.
                CreateHttpRequest.WithGetMethod($"com.broadsoft.xsi-actions/v2.0/user/{_login}/calls", _login, _password).GetResponse().Close();
                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                // Each failure recurses with the next number; if 3 and 4 fail and 5 answers, the
                // base URL is left pointing at server 5.
                return FindActiveServer(serverNumber + 1);
            }
        }

        public void GetActiveCalls()
        {
            try
            {
                var http = CreateHttpRequest.WithGetMethod($"com.broadsoft.xsi-actions/v2.0/user/{_login}/calls", _login, _password);
                // A new GUID marks every call this poll lists, and CleanupActiveCalls later uses
                // it to find the calls that have gone.
                var trackingUID = Guid.NewGuid();
                using (var response = http.GetResponse() as HttpWebResponse)
                {
                    if (response != null && response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception("Unable to retrieve call list");
                    }
                    using (var stream = response.GetResponseStream())
                    {
                        var responseBuffer = new byte[8192];
                        var str = new StringBuilder();
                        if (stream != null)
                        {
                            int responseBufferLength;
                            var bytes = new MemoryStream();
                            while ((responseBufferLength = stream.Read(responseBuffer, 0, responseBuffer.Length)) > 0)
                                bytes.Write(responseBuffer, 0, responseBufferLength);
                            str.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                            var responseXml = new XmlDocument();
                            // FixXmlFormatting puts the declaration first, because LoadXml rejects
                            // a declaration that is not at the very start.
                            responseXml.LoadXml(FixXmlFormatting(str.ToString()));
                            foreach (XmlNode call in responseXml.GetElementsByTagName("call"))
                            {
                                // A call node is kept when any of its text contains the login.
                                if (call.InnerText.Contains(_login))//should be one per item
                                {
                                    // The first child's text is taken as the call ID and later
                                    // fills the details URL.
                                    AddActiveCall(call.FirstChild.InnerText, trackingUID);
                                }
                            }
                        }
                    }
                    System.Diagnostics.Trace.WriteLine(ActiveCalls.Count);
                }

                // Runs after the response is disposed; when the listing fails, the catch skips
                // this step, so no call is dropped on a failed poll.
                UpdateActiveCalls(trackingUID);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Removes each copy of this exact declaration and puts one at the start, so a body with
        /// whitespace before its declaration becomes one that starts with it, and a body without a
        /// declaration gains one.
        /// </summary>
        public string FixXmlFormatting(string xml)
        {
            var target = @"<?xml version=""1.0"" encoding=""UTF-8""?>";
            return xml.Replace(target, "").Insert(0, target);
        }

        private void AddActiveCall(string id, Guid trackingUID)
        {
            // A repeated ID only takes the new GUID and keeps its NotificationSent value, so a
            // notified call is not reported again.
            if (ActiveCalls.Any(a => a.ID == id))
            {
                ActiveCalls.FirstOrDefault(c => c.ID == id).TrackingUID = trackingUID;
                return;
            }
            ActiveCalls.Add(new ActiveCall { ID = id, TrackingUID = trackingUID, NotificationSent = false });
        }

        private void CleanupActiveCalls(Guid trackingUID)
        {
            // ToList copies the matches first, because removing from the list while the Where
            // query enumerates it would throw.
            foreach (var activeCall in ActiveCalls.Where(a => a.TrackingUID != trackingUID).ToList())
            {
                ActiveCalls.Remove(activeCall);
            }
        }

        private void UpdateActiveCalls(Guid trackingUID)
        {
            // Only unnotified calls are queried, each with its own GET request on every poll.
            foreach (var activeCall in ActiveCalls.Where(a => !a.NotificationSent))
            {
                GetCallDetails(activeCall);
            }

            // Runs after the detail requests and removes every call whose GUID is not this poll's,
            // such as a call listed by the last poll but not by this one.
            CleanupActiveCalls(trackingUID);
        }

        public void Dispose()
        {
            // Only stops polling; the loop sees the flag after its current sleep.
            _sendHeartbeats = false;
        }
        #endregion
    }
}
