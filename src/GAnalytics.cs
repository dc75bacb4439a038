/*
 * Sends analytics events without making the caller wait. SendGaEvent queues work on the thread
 * pool. There, buildMetric fills a Parameters object with fixed machine and app details, the
 * event's category, action, label and value are added, and the object goes to JAHelper.Send. The
 * client id is read once in the constructor from SerialNumber.Get and reused for every event.
 */
using RemixOSPlayer.Utilities;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace RemixOSPlayer
{
    class GAnalytics
    {
        private const String GA_TRACKING_ID = "UA-00000000-0";

        private string mClientID = "";

        private bool isMetricBuilt = false;

        private JAHelper.Parameters cachedParameters;

        public GAnalytics()
        {
            mClientID = SerialNumber.Get();
        }

        /// <summary>
        /// Returns at once without waiting for the send, so events queued close together may be
        /// sent in any order.
        /// </summary>
        public void SendGaEvent(string category, string action, String label = "", String value = "")
        {
            ThreadPool.QueueUserWorkItem((state) => {
                sendGaEventInternal(category, action, label, value);
            });
            
        }

        private void sendGaEventInternal(string category, string action, String label = "", String value = "")
        {
            JAHelper.Parameters metric = buildMetric();
            metric.category = category;
            metric.action = action;
            metric.label = label;
            metric.value = value;
            JAHelper.Send(metric);
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        private JAHelper.Parameters buildMetric()
        {
            if (isMetricBuilt)
            {
                return cachedParameters;
            }

            cachedParameters = new JAHelper.Parameters();
            cachedParameters.sendga = true;
            cachedParameters.trackingid = GA_TRACKING_ID;
            cachedParameters.clientid = mClientID;

            cachedParameters.os = SystemInfo.GetOS();
            cachedParameters.cpu = SystemInfo.GetCPU();
            cachedParameters.gpu = SystemInfo.GetGPU();
            cachedParameters.ram = SystemInfo.GetRAM();

            cachedParameters.dotnetversion = SystemInfo.GetDotNetVersion();

            Assembly assem = Assembly.GetExecutingAssembly();
            cachedParameters.appversion = assem.GetName().Version.ToString();

            AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute) (Attribute.GetCustomAttribute(assem, typeof (AssemblyTitleAttribute), false));
            cachedParameters.appid = titleAttribute.Title;

            return cachedParameters;
        }
    }
}
