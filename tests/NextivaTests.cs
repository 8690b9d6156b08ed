/*
 * Runs NextivaAPI against an in-process XsiServer whose address is the NextivaServerUrl setting
 * with # replaced by 5. Each test connects, feeds calls through the server and waits on _calls, a
 * blocking queue that OnNotify fills from the polling, with Next giving up after 6.5 s. Dispose
 * stops the phone before the server, so polling ends before its server goes away.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Threading;
using CloudPhoneSystems.Classes;
using Entities.CallCenter.Classes;
using NextivaXsi;
using Xunit;

namespace CloudPhoneSystems.Tests
{
    public class NextivaTests : IDisposable
    {
        private const string Password = "secret";
        // Server number 5, so that the silent numbers 3 and 4 are probed first.
        private readonly XsiServer _server = new XsiServer(
            ConfigurationManager.AppSettings["NextivaServerUrl"].Replace("#", "5"), "agent@nextiva.com", Password);
        private readonly BlockingCollection<CallData> _calls = new BlockingCollection<CallData>();
        private NextivaAPI _phone;

        public void Dispose()
        {
            _phone?.Dispose();
            _server.Stop();
        }

        private bool Connect(string password)
        {
            var connects = 0;
            _phone = new NextivaAPI { OnConnect = () => connects++, OnNotify = _calls.Add };
            // Off xunit's context, which would wait for the polling (an async void) to end.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            _phone.Connect("agent", password, "", "5550100", false);
            SynchronizationContext.SetSynchronizationContext(context);
            // True only if OnConnect ran exactly once during Connect and Connected was set; a
            // wrong password must leave both unset.
            return connects == 1 && _phone.Connected;
        }

        /// <summary>
        /// Whether a notification arrives within a little more than one 5 s poll.
        /// </summary>
        private bool Next(out CallData call) => _calls.TryTake(out call, 6500);

        [Fact]
        public void ConnectNotifiesEachIncomingCallOnceUntilDisposed()
        {
            Assert.True(Connect(Password));
            _server.IncomingCall("1234", "Front Desk"); // an extension: not reported
            _server.IncomingCall("5550111", "Ann Caller");
            Assert.True(Next(out var call));
            Assert.Equal(CallDirection.Inbound, call.CallDirection);
            Assert.Equal("5550111", call.PhoneNumber);
            Assert.Equal("Ann Caller", call.CallerName);
            Assert.False(Next(out _)); // the next poll lists the same calls

            _phone.Dispose();
            _server.IncomingCall("5550112", "Bob Caller");
            // A call added after Dispose must not arrive, showing that polling stopped.
            Assert.False(Next(out _));
        }

        [Fact]
        public void ACallListOver8KbIsReadWhole()
        {
            // About 85 bytes a call in the list.
            for (var i = 0; i < 100; i++)
                _server.IncomingCall((5550200 + i).ToString(), "Caller");
            // The 100 calls exist before Connect, so the first poll's list is about 8,500 bytes,
            // over 8 KB, and every one of the 100 must still come through.
            Assert.True(Connect(Password));
            for (var i = 0; i < 100; i++)
                Assert.True(Next(out _));
        }

        [Fact]
        public void RingOutPlacesTheDigitsAsAnOutboundCall()
        {
            Assert.True(Connect(Password));
            _phone.RingOut("(555) 010-7788");
            Assert.True(Next(out var call));
            Assert.Equal(CallDirection.Outbound, call.CallDirection);
            // RingOut is expected to send only the digits, so the server's Originator call carries
            // 5550107788 and comes back through polling as Outbound.
            Assert.Equal("5550107788", call.PhoneNumber);
        }

        [Fact]
        public void WrongPasswordNeverConnects()
        {
            // The server answers 401 to a wrong Authorization header, so Connect must raise no
            // OnConnect.
            Assert.False(Connect("wrong"));
        }
    }
}
