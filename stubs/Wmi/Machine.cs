// Stand-in for WMI: this machine's values for the WMI classes that UnitManClient asks for, read from /proc,
// DriveInfo, NetworkInterface, Process and Environment. Rates ("...Persec", load percentages) are measured over
// a quarter of a second at each query.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace System.Management
{
    internal static class Machine
    {
        private const int _cnSampleMs = 250;

        private static readonly Dictionary<string, Func<IEnumerable<IDictionary<string, object>>>> _dicClasses =
            new Dictionary<string, Func<IEnumerable<IDictionary<string, object>>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Win32_Processor"] = processors,
                ["Win32_OperatingSystem"] = operatingSystem,
                ["Win32_PerfFormattedData_PerfOS_Memory"] = memory,
                ["Win32_LogicalDisk"] = logicalDisks,
                ["Win32_PerfFormattedData_PerfDisk_PhysicalDisk"] = physicalDisks,
                ["Win32_NetworkAdapterConfiguration"] = adapters,
                ["Win32_PerfFormattedData_Tcpip_NetworkInterface"] = interfaceRates,
                ["Win32_PerfFormattedData_PerfProc_Process"] = processes,
            };

        public static IEnumerable<IDictionary<string, object>> Instances(string sClass_)
        {
            Func<IEnumerable<IDictionary<string, object>>> instances;
            return _dicClasses.TryGetValue(sClass_, out instances) ? instances().ToList() : Enumerable.Empty<IDictionary<string, object>>();
        }

        /// <summary>Two readings a sample apart.</summary>
        private static Tuple<T, T> sample<T>(Func<T> read_)
        {
            var before = read_();
            Thread.Sleep(_cnSampleMs);
            return Tuple.Create(before, read_());
        }

        /// <summary>/proc/meminfo in kB.</summary>
        private static Dictionary<string, ulong> memInfo()
        {
            return File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':')).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => ulong.Parse(p[1].Trim().Split(' ')[0]));
        }

        private static IEnumerable<IDictionary<string, object>> operatingSystem()
        {
            var mem = memInfo();
            var release = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=")) : null;
            var caption = release?.Substring("PRETTY_NAME=".Length).Trim('"') ?? Environment.OSVersion.ToString();
            // Name equals Caption in this stub; in WMI, Win32_OperatingSystem.Name also carries
            // the Windows folder and boot partition, separated by "|".
            yield return new Dictionary<string, object>
            {
                ["Name"] = caption,
                ["Caption"] = caption,
                ["Version"] = Environment.OSVersion.Version.ToString(),
                ["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                ["TotalVisibleMemorySize"] = mem["MemTotal"],
                ["FreePhysicalMemory"] = mem["MemAvailable"],
                ["TotalVirtualMemorySize"] = mem["MemTotal"] + mem["SwapTotal"],
                ["FreeVirtualMemory"] = mem["MemAvailable"] + mem["SwapFree"],
            };
        }

        private static IEnumerable<IDictionary<string, object>> memory()
        {
            // The page cache stands for the standby cache.
            yield return new Dictionary<string, object> { ["StandbyCacheNormalPriorityBytes"] = memInfo()["Cached"] * 1024 };
        }

        private static IEnumerable<IDictionary<string, object>> processors()
        {
            var cpus = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Split('\n').Select(l => l.Split(':')).Where(p => p.Length == 2).GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim()))
                .ToList();
            var maxFreq = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
            var load = cpuLoad();
            foreach (var socket in cpus.GroupBy(c => c.ContainsKey("physical id") ? c["physical id"] : "0"))
            {
                var cpu = socket.First();
                var values = new Dictionary<string, object>
                {
                    ["DeviceID"] = "CPU" + socket.Key,
                    ["Name"] = cpu.ContainsKey("model name") ? cpu["model name"] : null,
                    ["NumberOfCores"] = cpu.ContainsKey("cpu cores") ? uint.Parse(cpu["cpu cores"]) : (uint)socket.Count(),
                    ["LoadPercentage"] = load,
                };
                if (cpu.ContainsKey("cpu MHz"))
                    values["CurrentClockSpeed"] = (uint)double.Parse(cpu["cpu MHz"], Globalization.CultureInfo.InvariantCulture);
                if (File.Exists(maxFreq))
                    values["MaxClockSpeed"] = uint.Parse(File.ReadAllText(maxFreq).Trim()) / 1000;
                yield return values;
            }
        }

        /// <summary>Busy share of all CPUs over the sample, from /proc/stat.</summary>
        private static ushort cpuLoad()
        {
            Func<ulong[]> read = () => File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
            var readings = sample(read);
            ulong[] before = readings.Item1, after = readings.Item2;
            double total = after.Zip(before, (a, b) => (double)(a - b)).Sum(), idle = (after[3] - before[3]) + (after.Length > 4 ? after[4] - before[4] : 0);
            return (ushort)(total == 0 ? 0 : Math.Round(100 * (1 - idle / total)));
        }

        private static IEnumerable<DriveInfo> fixedDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady);
        }

        private static IEnumerable<IDictionary<string, object>> logicalDisks()
        {
            return fixedDrives().Select(d => (IDictionary<string, object>)new Dictionary<string, object>
            {
                // Description holds the file-system format here, whereas WMI gives a fixed disk
                // the Description "Local Fixed Disk" and puts the format in FileSystem, which this
                // stub does not provide.
                ["DeviceID"] = d.Name,
                ["Caption"] = d.Name,
                ["Name"] = d.Name,
                ["Description"] = d.DriveFormat,
                ["DriveType"] = 3u,
                ["Size"] = (ulong)d.TotalSize,
                ["FreeSpace"] = (ulong)d.TotalFreeSpace,
            });
        }

        /// <summary>
        /// Per fixed drive, named "N mountpoint" as the physical disk instances are; rates from /proc/diskstats of the
        /// device that /proc/self/mountinfo names for the mount point.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> physicalDisks()
        {
            // WMI lists a "_Total" physical-disk instance, and this stub gives none; instead it
            // gives one instance per fixed drive, so two mounts of one device give two instances.
            var drives = fixedDrives().ToList();
            var devices = File.ReadAllLines("/proc/self/mountinfo").Select(l => l.Split(' ')).GroupBy(p => p[4]).ToDictionary(g => g.Key, g => g.Last()[2]);
            Func<Dictionary<string, ulong[]>> read = () => File.ReadAllLines("/proc/diskstats").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .GroupBy(p => p[0] + ":" + p[1]).ToDictionary(g => g.Key, g => g.First().Skip(3).Select(ulong.Parse).ToArray());
            var readings = sample(read);
            Dictionary<string, ulong[]> before = readings.Item1, after = readings.Item2;
            double seconds = _cnSampleMs / 1000.0;
            for (int i = 0; i < drives.Count; i++)
            {
                var values = new Dictionary<string, object> { ["Name"] = $"{i} {drives[i].Name}" };
                string device;
                if (devices.TryGetValue(drives[i].Name.TrimEnd('/').Length == 0 ? "/" : drives[i].Name.TrimEnd('/'), out device) && before.ContainsKey(device) && after.ContainsKey(device))
                {
                    // fields: reads, merged, sectors read, ms reading, writes, merged, sectors written, ms writing
                    var delta = after[device].Zip(before[device], (a, b) => a - b).ToArray();
                    values["DiskReadBytesPersec"] = (ulong)(delta[2] * 512 / seconds);
                    values["DiskWriteBytesPersec"] = (ulong)(delta[6] * 512 / seconds);
                    values["PercentDiskReadTime"] = (ulong)Math.Min(100, delta[3] / 10.0 / seconds);
                    values["PercentDiskWriteTime"] = (ulong)Math.Min(100, delta[7] / 10.0 / seconds);
                }
                yield return values;
            }
        }

        private static IEnumerable<NetworkInterface> enabledInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetIPProperties().UnicastAddresses.Any());
        }

        private static IEnumerable<IDictionary<string, object>> adapters()
        {
            // Only adapters that are up, not loopback and with a unicast address are listed, each
            // with IPEnabled true, whereas WMI lists every adapter configuration, including
            // IPEnabled false. PhysicalAddress.ToString() gives hex with no separators, where WMI
            // writes colon-separated pairs.
            return enabledInterfaces().Select(n => (IDictionary<string, object>)new Dictionary<string, object>
            {
                ["Description"] = n.Description,
                ["Caption"] = n.Name,
                ["IPEnabled"] = true,
                ["MACAddress"] = n.GetPhysicalAddress().ToString(),
                ["IPAddress"] = n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString().Split('%')[0]).ToArray(),
            });
        }

        /// <summary>Byte rates from the interface counters (/proc/net/dev); bandwidth in bits per second.</summary>
        private static IEnumerable<IDictionary<string, object>> interfaceRates()
        {
            var nics = enabledInterfaces().ToList();
            var readings = sample(() => nics.Select(n => n.GetIPv4Statistics()).Select(s => new[] { s.BytesReceived, s.BytesSent }).ToList());
            double seconds = _cnSampleMs / 1000.0;
            for (int i = 0; i < nics.Count; i++)
            {
                long[] before = readings.Item1[i], after = readings.Item2[i];
                ulong received = (ulong)((after[0] - before[0]) / seconds), sent = (ulong)((after[1] - before[1]) / seconds);
                yield return new Dictionary<string, object>
                {
                    ["Name"] = nics[i].Description,
                    ["BytesReceivedPersec"] = received,
                    ["BytesSentPersec"] = sent,
                    ["BytesTotalPersec"] = received + sent,
                    ["CurrentBandwidth"] = (ulong)Math.Max(0, nics[i].Speed),
                };
            }
        }

        private static IEnumerable<IDictionary<string, object>> processes()
        {
            // Each process appears under its bare name, so two processes of one program share a
            // Name; WMI adds "#1", "#2" to such names and also lists "_Total" and "Idle", which
            // this stub leaves out.
            foreach (var process in Process.GetProcesses())
            {
                Dictionary<string, object> values = null;
                try
                {
                    values = new Dictionary<string, object>
                    {
                        ["Name"] = process.ProcessName,
                        ["IDProcess"] = (uint)process.Id,
                        ["PrivateBytes"] = (ulong)process.PrivateMemorySize64,
                        ["WorkingSet"] = (ulong)process.WorkingSet64,
                    };
                }
                catch (Exception)
                {
                    // a process that ended or cannot be read is left out
                }
                if (values != null)
                    yield return values;
            }
        }
    }
}
