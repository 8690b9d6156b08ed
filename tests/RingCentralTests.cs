/*
 * Drives RingCentralAPI against the in-process SDK stub: SignIn answers the OAuth callback on port
 * 8080 to connect, then Platform.IncomingCall and RingOut push presence notifications, and the
 * tests count what reaches OnNotify or OnError. The stub delivers notifications synchronously, so
 * calls can be checked right after each step.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using CloudPhoneSystems.Classes;
using Entities.CallCenter.Classes;
using RingCentral;
using Xunit;

namespace CloudPhoneSystems.Tests
{
    public class RingCentralTests
    {
        /// <summary>
        /// Connect's sign-in page cannot open here, so its box holds a background thread while the
        /// callback is requested as the browser would after sign-in.
        /// </summary>
        private static RingCentralAPI SignIn(List<CallData> calls)
        {
            var connected = new ManualResetEventSlim();
            var phone = new RingCentralAPI { OnConnect = connected.Set, OnNotify = calls.Add };
            var connect = new Thread(() => phone.Connect("5550100", "", "", "5550100", false)) { IsBackground = true };
            connect.SetApartmentState(ApartmentState.STA);
            connect.Start();
            // Up to 50 tries 200 ms apart, about 10 s, because the callback listener may not be up
            // yet; a failed request is retried until OnConnect sets the event.
            for (var i = 0; i < 50 && !connected.IsSet; i++)
            {
                // Any non-empty code signs in with the stub.
                try { new WebClient().DownloadString("http://localhost:8080/callback/?code=abc"); }
                catch (WebException) { }
                connected.Wait(200);
            }
            Assert.True(connected.IsSet);
            Assert.True(phone.Connected);
            return phone;
        }

        [Fact]
        public void SignInNotifiesEachNewCallOnceUntilDisposed()
        {
            var calls = new List<CallData>();
            var phone = SignIn(calls);
            Platform.IncomingCall("5550111", "Ann Caller");
            var call = Assert.Single(calls);
            Assert.Equal(CallDirection.Inbound, call.CallDirection);
            Assert.Equal("5550111", call.PhoneNumber);
            Assert.Equal("Ann Caller", call.CallerName);

            // The next notification lists the first call again.
            Platform.IncomingCall("5550112", "Bob Caller");
            // Only Bob's call is new, so two calls in all.
            Assert.Equal(new[] { "5550111", "5550112" }, calls.ConvertAll(c => c.PhoneNumber));

            // Signing in again replaces the subscription, so Dispose still ends every one.
            phone.Subscribe();
            phone.Dispose();
            Platform.IncomingCall("5550113", "Cy Caller");
            // No live subscription remains, so Cy's call adds nothing.
            Assert.Equal(2, calls.Count);
        }

        [Fact]
        public void RingOutPlacesAnOutboundCall()
        {
            var calls = new List<CallData>();
            var phone = SignIn(calls);
            phone.RingOut("5550199");
            var call = Assert.Single(calls);
            // An outbound call reports its to number as PhoneNumber.
            Assert.Equal(CallDirection.Outbound, call.CallDirection);
            Assert.Equal("5550199", call.PhoneNumber);
            phone.Dispose();
        }

        [Fact]
        public void SubscribeBeforeSignInRaisesOnError()
        {
            var errors = 0;
            // Nothing has signed in, so the stub's Register raises ErrorEvent instead of adding a
            // subscription.
            new RingCentralAPI { OnError = () => errors++ }.Subscribe();
            Assert.Equal(1, errors);
        }

        [Fact]
        public void HandlersRunOnTheParentsUiThread()
        {
            Form form = null;
            var uiThread = 0;
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                uiThread = Thread.CurrentThread.ManagedThreadId;
                form = new Form();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The form must be shown, so that its handle exists and InvokeRequired holds on other
            // threads, before Subscribe raises the error.
            Assert.True(shown.Wait(10000));

            var handlerThread = 0;
            var ran = new ManualResetEventSlim();
            var phone = new RingCentralAPI { Parent = form, OnError = () => { handlerThread = Thread.CurrentThread.ManagedThreadId; ran.Set(); } };
            phone.Subscribe();
            Assert.True(ran.Wait(10000), "ran");
            // The handler must run on the form's thread, not on the test thread that called
            // Subscribe.
            Assert.Equal(uiThread, handlerThread);
            // ExitThread is run on the UI thread to end Application.Run, so that the thread can be
            // joined.
            form.BeginInvoke(new MethodInvoker(Application.ExitThread));
            Assert.True(ui.Join(10000), "join");
        }
    }
}
