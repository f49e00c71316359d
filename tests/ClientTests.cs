using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using rallavio.unitman;

public class ClientTests
{
    [Fact]
    public void ServiceLoadsAndStartsItsAssignedUnitAndStopsItOnSigterm()
    {
        using (var host = new ClientHost(17400))
        {
            host.Units(ClientHost.Sample(1));
            host.StartServer();
            host.WaitFor(10, "stand-in server");
            host.StartClient();

            Assert.Matches("Connect from [0-9A-F]{40}:17400", host.WaitFor(20, "Connect from"));
            host.WaitFor(10, "NeedFiles");
            host.WaitFor(15, "unit Sample1", "Started");
            host.WaitFor(15, "unit Sample1", "Started");
            host.WaitForUnitLog(ClientHost.SampleGuid(1), "started");
            Assert.True(File.Exists(Path.Combine(host.ClientDir, "User", "SampleUnit.dll")));
            Assert.Contains(ClientHost.SampleGuid(1).ToString(), host.Settings.ToString());

            host.StopClient();
            host.WaitFor(10, "unit Sample1", "Unloaded");
            host.WaitForUnitLog(ClientHost.SampleGuid(1), "stopped");
        }
    }
}
