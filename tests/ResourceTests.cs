/*
 * Checks the client's internal ResourceManager against what the machine itself reports. The
 * manager is created and called by reflection, with 60000 and a cancellation source that the
 * finally block cancels. Each query passes a Resource naming the wanted parameters and gets back
 * one Resource per instance. The expected values come from /proc/meminfo, DriveInfo and
 * NetworkInterface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using Xunit;
using rallavio.unitman;

public class ResourceTests
{
    /// <summary>
    /// true makes GetType throw if the type cannot be loaded.
    /// </summary>
    static readonly Type ResourceManagerType = Type.GetType("rallavio.unitman.client.ResourceManager, UnitManClient", true);

    static Resource request(Resources name_, params ResourceParameters[] params_)
    {
        return new Resource(params_.Select(p => new ResourceParameter { Name = p })) { Name = name_ };
    }

    /// <summary>
    /// Takes the number in the second column, so a line "MemTotal:  16316412 kB" gives 16316412.
    /// </summary>
    static ulong memInfo(string sKey_) => ulong.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(sKey_ + ":")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);

    [Fact]
    public void ResourcesCarryThisMachinesValues()
    {
        var cancel = new CancellationTokenSource();
        // Calls the public instance constructor taking 60000 and the cancellation source.
        var manager = Activator.CreateInstance(ResourceManagerType, BindingFlags.Public | BindingFlags.Instance, null, new object[] { 60000, cancel }, null);
        Func<Resource, List<Resource>> get = r => (List<Resource>)ResourceManagerType.GetMethod("GetResourceInfo").Invoke(manager, new object[] { r });
        try
        {
            var os = get(request(Resources.OS, ResourceParameters.OsVersion)).Single();
            Assert.Equal(Environment.OSVersion.Version.ToString(), os.Parameters[0].Value);

            var ram = request(Resources.RAM, ResourceParameters.MemLimit, ResourceParameters.MemAvailable, ResourceParameters.MemAvailablePercent);
            var first = get(ram).Single();
            // Values come back in the order requested: limit, available, percent.
            Assert.Equal(memInfo("MemTotal"), first.Parameters[0].Value);
            Assert.InRange((double)first.Parameters[2].Value, 0.0, 100.0);
            // dynamic values follow the machine: a quarter of a gigabyte taken moves the available memory
            var taken = new byte[256 << 20];
            for (int i = 0; i < taken.Length; i += 4096) taken[i] = 1;
            var second = get(ram).Single();
            // Available memory must fall by more than 100000 between the two readings.
            Assert.True((ulong)first.Parameters[1].Value - (ulong)second.Parameters[1].Value > 100000, $"{first.Parameters[1].Value} -> {second.Parameters[1].Value}");
            // Keeps the array alive until after the second reading.
            GC.KeepAlive(taken);

            var disks = get(request(Resources.HDD, ResourceParameters.DriveCaption, ResourceParameters.Size, ResourceParameters.FreeSpace));
            var fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).ToList();
            // Instances must be the fixed drives' names in DriveInfo order; size and free space
            // are checked for the first drive only.
            Assert.Equal(fixedDrives.Select(d => d.Name), disks.Select(d => d.Instance));
            Assert.Equal((ulong)fixedDrives[0].TotalSize, disks[0].Parameters[1].Value);
            Assert.True((ulong)disks[0].Parameters[2].Value > 0);

            var nets = get(request(Resources.Network, ResourceParameters.Description, ResourceParameters.IPv4Address));
            var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
            Assert.Equal(up.Select(n => n.Description), nets.Select(n => n.Instance));
            foreach (var net in nets)
                Assert.Equal(up.Single(n => n.Description == net.Instance).GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).Where(a => !a.Contains(":")), (string[])net.Parameters[1].Value);

            // nothing for what the machine does not have
            Assert.Empty(get(request(Resources.Software, ResourceParameters.ServiceName)));
        }
        finally
        {
            // Cancelled whether or not an assertion fails.
            cancel.Cancel();
        }
    }
}
