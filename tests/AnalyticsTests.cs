using System;
using System.Collections.Generic;
using System.Linq;
using RemixOSPlayer.Utilities;
using Xunit;

namespace RemixOSPlayer.Tests
{
    public class AnalyticsTests
    {
        private static Dictionary<string, string> Fields(string form)
        {
            return form.Split('&').Select(f => f.Split('=')).ToDictionary(
                f => f[0], f => Uri.UnescapeDataString(f[1].Replace('+', ' ')));
        }

        // Waits for the hit of the event with this category; events of earlier tests' threads may come in between.
        private static Dictionary<string, string> Hit(TestServer server, string category)
        {
            Tuple<string, string> request;
            while (server.Requests.TryTake(out request, 20000))
            {
                Dictionary<string, string> fields = Fields(request.Item2);
                if (fields["ec"] == category)
                {
                    Assert.Equal("http://www.google-analytics.com/collect", request.Item1);
                    return fields;
                }
            }
            throw new TimeoutException("no hit for " + category);
        }

        [Fact]
        public void SendGaEvent_PostsAnEventHit_WithValueOnlyWhenGiven()
        {
            using (TestServer server = new TestServer(url => TestServer.Reply(200, "")))
            {
                GAnalytics ganalytics = new GAnalytics();
                ganalytics.SendGaEvent("Boot_Info", "Boot", "completed", "3");
                Dictionary<string, string> hit = Hit(server, "Boot_Info");
                Assert.Equal("1", hit["v"]);
                Assert.Equal("event", hit["t"]);
                Assert.Equal("UA-00000000-0", hit["tid"]);
                Assert.Equal(SerialNumber.Get(), hit["cid"]);
                Assert.Equal("Boot", hit["ea"]);
                Assert.Equal("completed", hit["el"]);
                Assert.Equal("3", hit["ev"]);
                Assert.Equal("RemixOSPlayer", hit["aid"]);
                Assert.Equal("1.0.0.0", hit["av"]);
                Assert.Contains("Cores", hit["cd2"]);

                ganalytics.SendGaEvent("Rating", "Score", "5");
                Assert.False(Hit(server, "Rating").ContainsKey("ev"));
            }
        }
    }
}
