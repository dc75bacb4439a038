using System;
using System.Collections.Specialized;
using System.Net;

namespace RemixOSPlayer.Utilities
{
    class JAHelper
    {
        private const String GA_URL = "http://www.google-analytics.com/collect";

        public class Parameters
        {
            public bool sendga;
            public string trackingid;
            public string clientid;
            public string os;
            public string cpu;
            public string gpu;
            public string ram;
            public string dotnetversion;
            public string appversion;
            public string appid;
            public string category;
            public string action;
            public string label;
            public string value;
        }

        public static void Send(Parameters parameters)
        {
            if (!parameters.sendga)
            {
                return;
            }

            NameValueCollection hit = new NameValueCollection
            {
                { "v", "1" },
                { "tid", parameters.trackingid },
                { "cid", parameters.clientid },
                { "t", "event" },
                { "ec", parameters.category },
                { "ea", parameters.action },
                { "el", parameters.label }
            };
            if (!String.IsNullOrEmpty(parameters.value))
            {
                hit.Add("ev", parameters.value);
            }
            hit.Add("an", parameters.appid);
            hit.Add("aid", parameters.appid);
            hit.Add("av", parameters.appversion);
            hit.Add("cd1", parameters.os);
            hit.Add("cd2", parameters.cpu);
            hit.Add("cd3", parameters.gpu);
            hit.Add("cd4", parameters.ram);
            hit.Add("cd5", parameters.dotnetversion);

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.UploadValues(GA_URL, hit);
                }
            }
            catch (Exception e)
            {
                Logger.Error("GA send failed: " + e.Message);
            }
        }
    }
}
