/*
 * Checks that LightSpeedAPI's Connect reports one connect, that each request to the callback
 * address with a phoneNumber reaches OnNotify in order, and that after Dispose the address no
 * longer answers.
 */
using System.Collections.Generic;
using System.Net;
using CloudPhoneSystems.Classes;
using Entities.CallCenter.Classes;
using Xunit;

// LightSpeed and RingCentral both listen on port 8080.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudPhoneSystems.Tests
{
    public class LightSpeedTests
    {
        private const string Url = "http://localhost:8080/callback/";

        [Fact]
        public void ConnectNotifiesEachRequestsNumberUntilDisposed()
        {
            var connects = 0;
            var calls = new List<CallData>();
            var phone = new LightSpeedAPI { OnConnect = () => connects++, OnNotify = calls.Add };
            phone.Connect("", "", "", "", false);
            Assert.Equal(1, connects);
            Assert.True(phone.Connected);

            using (var web = new WebClient())
            {
                web.DownloadString(Url + "?phoneNumber=5550101");
                web.DownloadString(Url + "?phoneNumber=5550102");
                Assert.Equal(new[] { "5550101", "5550102" }, calls.ConvertAll(c => c.PhoneNumber));

                phone.Dispose();
                // The test expects nothing to answer on port 8080 after Dispose, so the request
                // fails with WebException instead of notifying.
                Assert.Throws<WebException>(() => web.DownloadString(Url + "?phoneNumber=5550103"));
            }
        }
    }
}
