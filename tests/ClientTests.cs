/*
 * End-to-end scenarios, each on its own pair of ports, that run a real client beside the server
 * through ClientHost. Each one judges behaviour by the lines the server prints, the logs the
 * sample unit writes and the client's settings file. Tests change units.xml or resources.xml while
 * the processes run and wait for the matching reaction. Because WaitFor uses up lines in order,
 * each wait must name a line printed after the previous match. The cases are first start and
 * SIGTERM stop, mode changes, file versions with downgrade suppression, running without a server,
 * dynamic units, linked units, announcements, resource reporting and the client's own unit.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using rallavio.unitman;
using System.Collections.Generic;

public class ClientTests
{
    [Fact]
    public void ServiceLoadsAndStartsItsAssignedUnitAndStopsItOnSigterm()
    {
        using (var host = new ClientHost(17400))
        {
            host.Units(ClientHost.Sample(1));
            host.Start();

            // The client shows up as 40 uppercase hex digits followed by its own listening port.
            Assert.Matches("Connect from [0-9A-F]{40}:17400", host.WaitFor(20, "Connect from"));
            host.WaitFor(10, "NeedFiles");
            // WaitFor resumes after the previous match, so the second call needs another, later
            // Started line for Sample1.
            host.WaitFor(15, "unit Sample1", "Started");
            host.WaitFor(15, "unit Sample1", "Started");
            host.WaitForUnitLog(ClientHost.SampleGuid(1), "started");
            // Fetched user files land in the client's User folder.
            Assert.True(File.Exists(Path.Combine(host.ClientDir, "User", "SampleUnit.dll")));
            // The client records its assigned unit's GUID in its settings file.
            Assert.Contains(ClientHost.SampleGuid(1).ToString(), host.Settings.ToString());

            // After SIGTERM the server must report the unit unloaded and the unit must log its
            // stop.
            host.StopClient();
            host.WaitFor(10, "unit Sample1", "Unloaded");
            host.WaitForUnitLog(ClientHost.SampleGuid(1), "stopped");
        }
    }
}

public class ClientJobTests
{
    static readonly Guid S1 = ClientHost.SampleGuid(1), S2 = ClientHost.SampleGuid(2);

    /// <summary>
    /// Writes the given units, or Sample1 alone when none are given, starts both processes and
    /// waits up to 30 s for Sample1 to start, so every caller's list must include Sample1.
    /// </summary>
    static ClientHost started(int nPort_, string sAnnounceTarget_ = "", params UnitInfo[] units_)
    {
        var host = new ClientHost(nPort_, sAnnounceTarget_);
        host.Units(units_.Length == 0 ? new[] { ClientHost.Sample(1) } : units_);
        host.Start();
        host.WaitFor(30, "unit Sample1", "Started");
        return host;
    }

    [Fact]
    public void ModeChangesStopUnloadAndDrop()
    {
        using (var host = started(17410))
        {
            host.WaitForUnitLog(S1, "started");
            // Mode Stop keeps the unit loaded but stopped.
            host.Units(ClientHost.Sample(1, UnitModes.Stop));
            host.WaitFor(15, "unit Sample1", "Loaded");
            host.WaitForUnitLog(S1, "stopped");

            // Deactivate unloads the unit.
            host.Units(ClientHost.Sample(1, UnitModes.Deactivate));
            host.WaitFor(15, "unit Sample1", "Unloaded");

            // A list without Sample1 starts Sample2 and drops Sample1's GUID from the client's
            // settings.
            host.Units(ClientHost.Sample(2));
            host.WaitFor(15, "unit Sample2", "Started");
            Assert.DoesNotContain(S1.ToString(), host.Settings.ToString());
        }
    }

    [Fact]
    public void NewerFileIsFetchedOlderIsNotWithSuppressDowngrade()
    {
        using (var host = new ClientHost(17420))
        {
            // Written before Start so the client reads SuppressDowngrade as true from its first
            // load.
            host.WriteSettings(bSuppressDowngrade_: true);
            host.Units(ClientHost.Sample(1));
            host.Start();
            host.WaitFor(30, "unit Sample1", "Started");

            // a newer build of the unit file on the server
            var newer = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = Path.Combine(host.ServerDir, "files", "SampleUnit.dll") },
                "[assembly: System.Reflection.AssemblyVersion(\"1.0.0.1\")]");
            // The compiled assembly replaces SampleUnit.dll in the server's files folder and
            // carries version 1.0.0.1.
            Assert.Empty(newer.Errors);
            var unit = ClientHost.Sample(1);
            // Listing a version above the one the client holds makes it request the file again.
            unit.Files[0].FileVersion = new Version(1, 0, 0, 1);
            host.Units(unit);
            host.WaitFor(15, "NeedFiles");
            host.WaitFor(15, "unit Sample1", "Started");
            Assert.Equal(new Version(1, 0, 0, 1), System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(host.ClientDir, "User", "SampleUnit.dll")).Version);

            // an older one is not asked for
            host.Units(ClientHost.Sample(1));
            host.WaitFor(15, "units.xml changed");
            host.WaitFor(15, "unit Sample1", "Started");
            System.Threading.Thread.Sleep(2000);
            Assert.DoesNotContain(host.Unread(), l => l.Contains("NeedFiles"));
        }
    }

    [Fact]
    public void OrphanStartsUnitsFromSettingsUntilTheServerAnswers()
    {
        using (var host = started(17430))
        {
            host.WaitForUnitLog(S1, "started");
            host.StopClient();
            host.StopServer();

            // With no server to answer, the client starts the units kept in its settings; the unit
            // log needs a second "started" line because the first came before the restart.
            host.StartClient();
            host.WaitForUnitLog(S1, "started", 30, 2);
            // IsOrphan in the settings marks this serverless state and must return to false once
            // the server answers.
            Assert.Equal("true", host.Settings.Element("IsOrphan").Value);

            host.StartServer();
            host.WaitFor(30, "Connect from");
            host.WaitFor(30, "unit Sample1", "Started");
            Assert.Equal("false", host.Settings.Element("IsOrphan").Value);
        }
    }

    [Fact]
    public void DynamicUnitAnswerGoesBackOnceStarted()
    {
        var unit = ClientHost.Sample(1);
        unit.IsDynamic = true;
        using (var host = new ClientHost(17440))
        {
            host.Units(unit);
            host.Start();
            // held while the unit waits for its file, sent on once it has started
            host.WaitFor(30, "unit Sample1", "Assigned");
            // The order of the waits requires the ResultResponse for the unit's GUID after
            // Assigned and before Started.
            host.WaitFor(15, "ResultResponse Id=" + S1);
            host.WaitFor(15, "unit Sample1", "Started");
        }
    }

    [Fact]
    public void LinkedUnitsExchangeMessages()
    {
        // Each unit names the other as Peer in its config and links from itself to the other, so
        // each sends to the other.
        var one = ClientHost.Sample(1, UnitModes.Active, S2.ToString());
        var two = ClientHost.Sample(2, UnitModes.Active, S1.ToString());
        one.Links.Add(new AddressLink { Source = S1, Target = S2 });
        two.Links.Add(new AddressLink { Source = S2, Target = S1 });
        using (var host = started(17450, "", one, two))
        {
            // the peer's message and the peer's answer
            host.WaitForUnitLog(S1, "got SimpleMessage from " + S2, nTimes_: 2);
            // The count of two covers the message and its answer, since the answer line also
            // contains the plain text; this wait confirms that one of them is the answer.
            host.WaitForUnitLog(S1, "got SimpleMessage from " + S2 + " (answer)");
            host.WaitForUnitLog(S2, "got SimpleMessage from " + S1, nTimes_: 2);
            host.WaitForUnitLog(S2, "got SimpleMessage from " + S1 + " (answer)");
        }
    }

    [Fact]
    public void AnnounceReachesTheUnit()
    {
        // The server is set to announce to S1, and the unit must log the announcement coming from
        // loopback.
        using (var host = started(17460, S1.ToString()))
            host.WaitForUnitLog(S1, "announce Ping from 127.0.0.1", 30);
    }

    [Fact]
    public void ResourcesGoStaticAtOnceDynamicEveryMinute()
    {
        using (var host = new ClientHost(17480))
        {
            // OS version and memory limit are static parameters, while available memory is marked
            // dynamic.
            host.Resources(
                new Resource(new[] { new ResourceParameter { Name = ResourceParameters.OsVersion } }) { Name = Resources.OS },
                new Resource(new[] { new ResourceParameter { Name = ResourceParameters.MemLimit }, new ResourceParameter { Name = ResourceParameters.MemAvailable, IsDynamic = true } }) { Name = Resources.RAM });
            host.Units(ClientHost.Sample(1));
            host.Start();
            // The token after "Connect from" holds the fingerprint together with the port.
            var fingerprint = host.WaitFor(20, "Connect from").Split(' ')[3];
            Assert.NotEqual(rallavio.ext.hash("") + ":17480", fingerprint);

            host.WaitFor(10, "sendResources");
            // Mono names an enum value by its first name: Version for OsVersion, RAMphSize for MemLimit
            host.WaitFor(5, "OS[", "Version = " + Environment.OSVersion.Version);
            Assert.Matches(@"RAM\[\] (RAMphSize|MemLimit) = [1-9]\d+$", host.WaitFor(5, "RAM[]"));
            // Dynamic values are sent again later, so a second sendResources within 75 s must
            // carry available memory.
            host.WaitFor(75, "sendResources");
            Assert.Matches(@"RAM\[\] (RAMphFree|MemAvailable) = [1-9]\d+$", host.WaitFor(5, "RAM[]"));

            host.StopClient();
            host.StartClient();
            // The fingerprint must be the same after a client restart.
            Assert.Equal(fingerprint, host.WaitFor(20, "Connect from").Split(' ')[3]);
        }
    }

    [Fact]
    public void ServerAssignsTheClientsOwnUnit()
    {
        // An entry for the client itself, a system file whose version equals the running
        // executable's.
        var own = new UnitInfo { Type = 1, Class = rallavio.aip.InfoClass.Unitman, Name = "UnitManClient", GUID = ClientHost.ClientGuid, Mode = UnitModes.Active, UnitFileId = 7, AssemblyType = rallavio.RallavioAssemblyTypes.System };
        own.Files.Add(new UnitFileInfo { Id = 7, Name = "UnitManClient.exe", AssemblyType = rallavio.RallavioAssemblyTypes.System,
            FileVersion = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnitManClient.exe")).Version });
        using (var host = started(17470, "", ClientHost.Sample(1), own))
        {
            host.WaitFor(15, "unit UnitManClient", "Started");
            host.WaitFor(15, "unit UnitManClient", "Started");
            // Once its own unit has started, the client must not reconnect or request files.
            Assert.DoesNotContain(host.Unread(), l => l.Contains("Connect from") || l.Contains("NeedFiles"));
            // No unit log file is created for the client's own unit.
            Assert.Empty(Directory.GetFiles(Path.Combine(host.ClientDir, "Log"), "*Unit_" + ClientHost.ClientGuid + "*"));
        }
    }
}
