// Stand-in for Windows' System.Management (WMI) on Linux: only the members that SystemInfo calls.
// Win32_Processor answers from /proc/cpuinfo (or the file named by STUB_CPUINFO), Win32_OperatingSystem
// from /etc/os-release, Win32_VideoController from the PCI display devices in /sys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) {}
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) {}
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner)
            {
                this.inner = inner;
            }

            public ManagementBaseObject Current
            {
                get { return inner.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            string[] words = queryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            className = words[Array.FindIndex(words, w => w.Equals("from", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public ManagementObjectCollection Get()
        {
            switch (className)
            {
                case "Win32_Processor": return new ManagementObjectCollection(Processors());
                case "Win32_OperatingSystem": return new ManagementObjectCollection(OperatingSystems());
                case "Win32_VideoController": return new ManagementObjectCollection(VideoControllers());
                default: throw new ManagementException("Invalid class " + className);
            }
        }

        // One object per physical CPU: cpuinfo lists each logical CPU as a block of "key : value" lines.
        private static List<ManagementObject> Processors()
        {
            string path = Environment.GetEnvironmentVariable("STUB_CPUINFO") ?? "/proc/cpuinfo";
            var byPhysicalId = new Dictionary<string, ManagementObject>();
            foreach (string block in File.ReadAllText(path).Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var cpu = block.Split('\n').Where(l => l.Contains(":")).ToDictionary(
                    l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim());
                string id = Field(cpu, "physical id", "0");
                if (byPhysicalId.ContainsKey(id))
                {
                    continue;
                }
                string[] flags = Field(cpu, "flags", "").Split(' ');
                byPhysicalId[id] = new ManagementObject(new Dictionary<string, object>
                {
                    { "Name", Field(cpu, "model name", "") },
                    { "Caption", string.Format("Family {0} Model {1} Stepping {2}", Field(cpu, "cpu family", "0"), Field(cpu, "model", "0"), Field(cpu, "stepping", "0")) },
                    { "NumberOfCores", uint.Parse(Field(cpu, "cpu cores", "1")) },
                    { "Manufacturer", Field(cpu, "vendor_id", "") },
                    { "VirtualizationFirmwareEnabled", flags.Contains("vmx") || flags.Contains("svm") }
                });
            }
            return byPhysicalId.Values.ToList();
        }

        private static string Field(Dictionary<string, string> fields, string name, string fallback)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : fallback;
        }

        private static List<ManagementObject> OperatingSystems()
        {
            string caption = File.ReadAllLines("/etc/os-release").Where(l => l.StartsWith("PRETTY_NAME="))
                .Select(l => l.Substring("PRETTY_NAME=".Length).Trim('"')).FirstOrDefault() ?? "Linux";
            return new List<ManagementObject>
            {
                new ManagementObject(new Dictionary<string, object>
                {
                    { "Caption", caption },
                    { "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit" }
                })
            };
        }

        // PCI class 0x03xxxx is a display controller.
        private static List<ManagementObject> VideoControllers()
        {
            const string pci = "/sys/bus/pci/devices";
            if (!Directory.Exists(pci))
            {
                return new List<ManagementObject>();
            }
            return Directory.GetDirectories(pci)
                .Where(d => File.ReadAllText(Path.Combine(d, "class")).StartsWith("0x03"))
                .Select(d => new ManagementObject(new Dictionary<string, object>
                {
                    { "Name", string.Format("PCI display controller {0}:{1}",
                        File.ReadAllText(Path.Combine(d, "vendor")).Trim(), File.ReadAllText(Path.Combine(d, "device")).Trim()) }
                }))
                .ToList();
        }
    }
}
