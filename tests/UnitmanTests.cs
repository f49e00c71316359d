/*
 * Tests the unit-manager data model and the logic-unit base class. A LogicUnit takes its ID from
 * LogicUnitInformationAttribute. UnitInfo lists with files, links and resources must round-trip
 * through XmlSerializer and through SimpleMessage bytes. Helpers on Resource, HostID, AddressLink
 * and the resource attribute types are checked as well. PlugInBase supplies plain overrides so
 * test units can be built; PlugIn carries the attribute and NoAttributePlugIn does not.
 * sampleUnits builds the fixture shared by the two round-trip tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;
using rallavio;
using rallavio.aip;
using rallavio.alu;
using rallavio.unitman;
using rallavio.unitman.message;
using rallavio.utils;

/// <summary>
/// Overrides with auto-properties and a start and stop that return completed tasks, so derived test
/// units differ only in their attribute.
/// </summary>
public abstract class PlugInBase : LogicUnit
{
    protected PlugInBase() { }
    protected PlugInBase(LogicUnitInformationAttribute attr_) : base(attr_) { }
    public override XElement Config { get; set; }
    public override IDictionary<string, object> Resources { get; set; }
    public override IReadOnlyQueue<Message> Incoming { get; set; }
    public override IWriteOnlyQueue<Message> Outgoing { get; set; }
    public override IReadOnlyQueue<Failure> NotDelivered { get; set; }
    public override Task start() { return Task.FromResult(0); }
    public override Task stop() { return Task.FromResult(0); }
}

/// <summary>
/// This attribute's Class and Type become the unit's ID, as the first test checks.
/// </summary>
[LogicUnitInformation(Class = InfoClass.Phone, Type = 0x0105, Name = "PlugIn")]
public class PlugIn : PlugInBase { }

public class NoAttributePlugIn : PlugInBase
{
    /// <summary>
    /// The test expects this constructor to throw InvalidOperationException, since the type carries
    /// no attribute; the other constructor takes the attribute as an argument instead.
    /// </summary>
    public NoAttributePlugIn() { }
    public NoAttributePlugIn(LogicUnitInformationAttribute attr_) : base(attr_) { }
}

public class UnitmanTests
{
    /// <summary>
    /// The GUID ends in 0102, which comes back as UnitInfo.Id 0x0102 after serialization.
    /// </summary>
    static readonly Guid UnitGuid = new Guid("000064c8-0000-0000-0000-000000000102");

    [Fact]
    public void LogicUnitTakesItsIdFromTheAttribute()
    {
        var unit = new PlugIn();
        Assert.Equal(InfoClass.Phone, unit.ID.Class);
        Assert.Equal(0x0105u, unit.ID.Type);
        // Setting InstanceID keeps the ID's class and type, and the first group of the given GUID
        // reads back as zeros.
        unit.InstanceID = new Guid("ffffffff-1111-2222-3333-444455556666");
        Assert.Equal(InfoClass.Phone, unit.ID.Class);
        Assert.Equal(0x0105u, unit.ID.Type);
        Assert.Equal(new Guid("00000000-1111-2222-3333-444455556666"), unit.InstanceID);

        var dir = Path.Combine(Path.GetTempPath(), "rallavio-alu-" + Guid.NewGuid());
        // BasePath is static, so it is reset right after the write to keep later logs out of this
        // temporary folder.
        cDFLog.BasePath = dir;
        unit.log("строка {0}", 1).Wait();
        cDFLog.BasePath = null;
        // The unit writes into a Log subfolder, in a file whose name starts with the type name,
        // "Unit_" and the ID.
        var file = Directory.GetFiles(Path.Combine(dir, "Log")).Single();
        Assert.StartsWith("PlugIn.Unit_" + unit.ID, Path.GetFileName(file));
        Assert.Contains("строка 1", File.ReadAllText(file));
        Directory.Delete(dir, true);

        Assert.Throws<InvalidOperationException>(() => new NoAttributePlugIn());
        var given = new NoAttributePlugIn(new LogicUnitInformationAttribute { Class = InfoClass.Tool, Type = 100 });
        Assert.Equal(InfoClass.Tool, given.ID.Class);
    }

    static List<UnitInfo> sampleUnits()
    {
        // Mode, file, link and resource each get a non-default value so the round trips can show
        // them surviving. ConfigStr holds XML text that comes back as the Config element.
        var unit = new UnitInfo { Type = 100, Class = InfoClass.Tool, Name = "Sample", GUID = UnitGuid, Mode = UnitModes.Stop, UnitFileId = 1, AssemblyType = RallavioAssemblyTypes.User, ConfigStr = "<Config Peer='x' />" };
        unit.Files.Add(new UnitFileInfo { Id = 1, Name = "SampleUnit.dll", FileVersion = new Version(1, 2, 3, 4), AssemblyType = RallavioAssemblyTypes.User, Data = new byte[] { 1, 2 } });
        unit.Links.Add(new AddressLink { Address = IPAddress.Parse("127.0.0.1"), Priority = 2, Source = UnitGuid, Target = new UnitID { Class = InfoClass.Unitman, Type = 4 } });
        // A Network resource on instance eth0 with one UnitIP parameter; it becomes the key
        // "Network[eth0]:UnitIP" in ResourceParameters.
        var resource = new Resource { Name = Resources.Network, Instance = "eth0" };
        resource.Parameters.Add(new ResourceParameter { Name = ResourceParameters.UnitIP, Value = "127.0.0.1" });
        unit.Resources.Add(resource);
        return new List<UnitInfo> { unit };
    }

    [Fact]
    public void UnitsSurviveXmlSerializer()
    {
        var serializer = new XmlSerializer(typeof(List<UnitInfo>));
        var writer = new StringWriter();
        serializer.Serialize(writer, sampleUnits());
        var back = ((List<UnitInfo>)serializer.Deserialize(new StringReader(writer.ToString()))).Single();

        Assert.Equal(0x0102, back.Id);
        Assert.Equal(UnitGuid, back.GUID);
        Assert.Equal(UnitModes.Stop, back.Mode);
        Assert.Equal(InfoClass.Tool, back.Class);
        Assert.Equal("x", back.Config.Attribute("Peer").Value);
        Assert.Equal(new Version(1, 2, 3, 4), back.Files[0].FileVersion);
        Assert.Equal(RallavioAssemblyTypes.User, back.Files[0].AssemblyType);
        Assert.Equal(new byte[] { 1, 2 }, back.Files[0].Data);
        Assert.Equal(IPAddress.Loopback, back.Links[0].Address);
        Assert.Equal(new UnitID { Class = InfoClass.Unitman, Type = 4 }, back.Links[0].Target);
        Assert.Equal("127.0.0.1", back.ResourceParameters["Network[eth0]:UnitIP"]);

        // a file not yet given a version
        var file = new UnitFileInfo { Name = "new.dll" };
        // Serializing must not throw while FileVersion is unset, and two unversioned files of the
        // same name compare equal.
        new XmlSerializer(typeof(UnitFileInfo)).Serialize(new StringWriter(), file);
        Assert.Equal(0, file.CompareTo(new UnitFileInfo { Name = "new.dll" }));
    }

    [Fact]
    public void UnitmanMessagesSurviveSimpleMessage()
    {
        var host = new HostID { Fingerprint = "ABC", Port = 7000 };
        // The message is wrapped in a SimpleMessage, turned into bytes and back, then unwrapped,
        // so the whole chain must keep the type, the host and the units.
        var toServer = (ToServerMessage)((SimpleMessage)new SimpleMessage(new ToServerMessage(UnitmanMessages.UnitsState, sampleUnits(), host)).toBytes().toMessage()).Content;
        Assert.Equal(UnitmanMessages.UnitsState, toServer.MsgType);
        Assert.Equal(host, toServer.Host);
        Assert.Equal("Sample", ((List<UnitInfo>)toServer.Content)[0].Name);
        Assert.Equal("x", ((List<UnitInfo>)toServer.Content)[0].Config.Attribute("Peer").Value);

        // IsDynamic is the flag under test; it has to survive the byte round trip.
        var resources = new List<Resource> { new Resource(new[] { new ResourceParameter { Name = ResourceParameters.MemLimit, IsDynamic = true } }) { Name = Resources.RAM } };
        var toClient = (ToClientMessage)((SimpleMessage)new SimpleMessage(new ToClientMessage(UnitmanMessages.Resources, resources)).toBytes().toMessage()).Content;
        var resource = ((List<Resource>)toClient.Content).Single();
        Assert.Equal(Resources.RAM, resource.Name);
        Assert.True(resource.Parameters.Single().IsDynamic);
    }

    [Fact]
    public void ResourceHostAndLinkHelpers()
    {
        var resource = new Resource(new[] { new ResourceParameter { Name = ResourceParameters.Size }, new ResourceParameter { Name = ResourceParameters.FreeSpace } }) { Name = Resources.HDD, Instance = "/" };
        // Clone copies the parameters as new objects rather than sharing them.
        var copy = resource.Clone();
        Assert.Equal(2, copy.Parameters.Count);
        Assert.NotSame(resource.Parameters[0], copy.Parameters[0]);
        // The filtered overload keeps only the given parameters, while Name and Instance carry
        // over.
        var part = resource.Clone(resource.Parameters.Where(p => p.Name == ResourceParameters.Size));
        Assert.Equal(ResourceParameters.Size, part.Parameters.Single().Name);
        Assert.Equal("/", part.Instance);

        var a = new HostID { Fingerprint = "A", Port = 9 };
        Assert.True(a == new HostID { Fingerprint = "A", Port = 9 });
        Assert.True(a != new HostID { Fingerprint = "A", Port = 10 });
        // The lower port compares as greater, and any HostID compares greater than null.
        Assert.True(a.CompareTo(new HostID { Fingerprint = "A", Port = 10 }) > 0);
        Assert.Equal(1, a.CompareTo((HostID)null));

        // aipLink turns the AddressLink into a link whose Source is the GUID as a UnitID and whose
        // Priority is kept.
        var link = new AddressLink { Source = UnitGuid, Target = new UnitID { Class = InfoClass.Unitman, Type = 4 }, Priority = 3 }.aipLink;
        Assert.Equal((UnitID)UnitGuid, link.Source);
        Assert.Equal(3, link.Priority);
    }

    [Fact]
    public void AttributeHelpersServeMembersAndAliases()
    {
        // Members of Resources and ResourceParameters carry attributes read through static Get
        // helpers; HDD and Partition share one performance source.
        Assert.Equal("Win32_LogicalDisk", SourceAttribute.Get(Resources.HDD).WmiSource);
        Assert.Equal(SourceAttribute.Get(Resources.Partition).WmiPerfSource, SourceAttribute.Get(Resources.HDD).WmiPerfSource);
        Assert.Equal("Caption", SourceAttribute.Get(ResourceParameters.DriveCaption).WmiSource);
        Assert.Equal(SourceTypes.wmiperf, SourceAttribute.Get(ResourceParameters.PartitionReadBytes).Source);
        Assert.Equal(ParameterUnits.Byte, ParameterUnitAttribute.GetUnit(ResourceParameters.Size));
        Assert.Equal(ParameterUnits.KByte, ParameterUnitAttribute.GetUnit(ResourceParameters.MemLimit));
        Assert.Equal(ParameterUnits.None, ParameterUnitAttribute.GetUnit(ResourceParameters.DriveCaption));
        Assert.True(ResourceUsageAttribute.Get(ResourceParameters.DeviceId).CanBeAssignedToUnit);
        Assert.True(ResourceUsageAttribute.Get(Resources.UPS).IsManual);
        // HDD has no usage attribute to return, so Get gives null.
        Assert.Null(ResourceUsageAttribute.Get(Resources.HDD));
        // every parameter that the client reads names where its value comes from
        foreach (ResourceParameters p in new[] { ResourceParameters.OsVersion, ResourceParameters.CpuProcName, ResourceParameters.FrameworkVersion, ResourceParameters.ServiceName, ResourceParameters.UnitIP, ResourceParameters.CpuCoreFrequencyActualGHz })
            Assert.NotNull(SourceAttribute.Get(p));
    }
}
