/*
 * Queries WMI and the ComputerInfo helper for hardware and OS descriptions used in analytics, and
 * classifies the processor's firmware virtualization setting. Each WMI query joins one entry per
 * returned object with " | ". A ManagementException on an object is logged and the loop continues.
 */
using System;
using System.Management;
using Microsoft.VisualBasic.Devices;
using System.Collections.Generic;

namespace RemixOSPlayer
{
    class SystemInfo
    {
        /// <summary>
        /// Disabled and NotIntel make the runner ask its OnVtNotEnabled handler before continuing;
        /// Enabled and Unknown go straight on.
        /// </summary>
        public enum VtBiosStatus
        {
            Enabled,

            Disabled,

            NotIntel,

            Unknown
        };

        public static string GetRAM()
        {
            ulong mem = new ComputerInfo().TotalPhysicalMemory;
            // Integer-divides bytes down to whole MB, then doubles, rounds and halves to get the
            // nearest half gigabyte. For example, 6,000,000,000 bytes is 5722 MB, or 11.18
            // half-gigabytes, which rounds to 11 and is shown as 5.5G.
            return string.Format("{0}G", Math.Round(mem / 1024 / 1024 * 2.0 / 1024) / 2);
        }

        public static string GetCPU()
        {
            List<string> retList = new List<string>();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Processor");

            foreach (ManagementObject print in searcher.Get())
            {
                try
                {
                    if (print["Caption"] != null)
                    {
                        // Each processor becomes an entry like "<Name> 4 Cores"; two processor
                        // objects give two entries joined by " | ".
                        retList.Add(print["Name"].ToString() + " " + print["NumberOfCores"].ToString() + " Cores");
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Error(e.ToString());
                }
            }

            return String.Join(" | ", retList.ToArray());
        }

        public static string GetOS()
        {
            List<string> retList = new List<string>();

            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("select * from Win32_OperatingSystem");

            foreach (ManagementObject print in searcher.Get())
            {
                string str = "";
                try
                {
                    if (print["Caption"] != null)
                    {
                        str = str + print["Caption"].ToString() + " ";
                    }
                    if (print["OSArchitecture"] != null)
                    {
                        str = str + print["OSArchitecture"].ToString();
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Error(e.ToString());
                }
                // An object whose properties are null, or whose read failed, still adds an entry,
                // which may be empty or partial.
                retList.Add(str);
            }
            return String.Join(" | ", retList.ToArray());
        }

        public static string GetGPU()
        {
            List<string> retList = new List<string>();

            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("select * from Win32_VideoController");

            foreach (ManagementObject print in searcher.Get())
            {
                try
                {
                    if (print["Name"] != null)
                    {
                        retList.Add(print["Name"].ToString());
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Error(e.ToString());
                }
            }
            return String.Join(" | ", retList.ToArray());
        }

        public static string GetDotNetVersion()
        {
            return Environment.Version.ToString();
        }

        /// <summary>
        /// Decides from the first processor object only. A manufacturer containing the checked
        /// vendor name gives Enabled when VirtualizationFirmwareEnabled reads as True, and Disabled
        /// otherwise; any other manufacturer gives NotIntel.
        /// </summary>
        public static VtBiosStatus getVtBiosStatus()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Processor");

            foreach (ManagementObject print in searcher.Get())
            {
                try
                {
                    if (print["Manufacturer"] != null && print["Manufacturer"].ToString().ToLower().Contains("intel"))
                    {
                        if (print["VirtualizationFirmwareEnabled"] != null &&
                            print["VirtualizationFirmwareEnabled"].ToString().Contains("True"))
                        {
                            return VtBiosStatus.Enabled;
                        }
                        else
                        {
                            return VtBiosStatus.Disabled;
                        }
                    }
                    else
                    {
                        return VtBiosStatus.NotIntel;
                    }
                }
                catch (ManagementException e)
                {
                    Logger.Debug(e.ToString());
                    // A WMI failure reports Unknown, which the runner lets through without
                    // prompting.
                    return VtBiosStatus.Unknown;
                }
            }

            // Reached only when the query returns no processor objects.
            return VtBiosStatus.Disabled;
        }
    }
}
