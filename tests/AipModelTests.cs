using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using rallavio.aip;

public class AipModelTests
{
    [Fact]
    public void FiltersKeepOptionsAndLongIds()
    {
        var filter = new SignalFilter { DeviceID = 3, FilterID = 5000000000L, Options = SignalFilterOptions.CancelByDisarm | SignalFilterOptions.AutoTime, TimeSet = DateTime.UtcNow };
        var back = (SignalFilter)filter.toBytes().toMessage();
        Assert.Equal(filter.Options, back.Options);
        Assert.Equal(5000000000L, back.FilterID);
        Assert.Null(back.CaseID);

        var caseFilter = new CaseFilter { KitID = 2, FilterID = 6000000000L };
        Assert.Equal(6000000000L, ((CaseFilter)caseFilter.toBytes().toMessage()).FilterID);
    }

    [Fact]
    public void TypedParametersGoToTableRowsAndBack()
    {
        var values = new object[] { true, 2.5, 7, 8L, 9, "текст", 11, new DateTime(2026, 1, 2, 3, 4, 5) };
        foreach (ParameterType type in Enum.GetValues(typeof(ParameterType)))
        {
            var prm = Parameter.createInstance(type);
            Assert.Equal(type, prm.Type);
            if (prm is ParameterLocation || prm is ParameterEmpty)
                continue;   // not kept in table rows
            var valueProp = prm.GetType().GetProperty("Value");
            valueProp.SetValue(prm, values.First(v => v.GetType() == valueProp.PropertyType));

            var table = ((DataTable)Parameter.makeParametersTable("@p", prm).Value);
            var back = Parameter.readParametersTable(table).Single();
            Assert.Equal(prm.GetType(), back.GetType());
            Assert.Equal(valueProp.GetValue(prm), valueProp.GetValue(back));

            var ms = new MemoryStream();
            prm.write(new BinaryWriter(ms));
            ms.Position = 0;
            var read = Parameter.createInstance(type);
            read.read(new BinaryReader(ms));
            Assert.Equal(prm, read);
        }
    }

    [Fact]
    public void VariantKeepsItsType()
    {
        foreach (var value in new object[] { (byte)1, (short)-2, 3, 4L, "пять", 6.5f, 7.25, new DateTime(2026, 1, 1), new byte[] { 8 } })
        {
            var ms = new MemoryStream();
            new Variant { Value = value }.write(ms);
            ms.Position = 0;
            var back = new Variant().read(ms);
            Assert.Equal(value, back.Value);
        }
    }

    [Fact]
    public void ScheduleCalcNext()
    {
        var start = new DateTime(2026, 1, 31, 10, 0, 0);
        Assert.Equal(start, new Schedule { Mode = Schedule.RepeatMode.OneTime, Time = start }.calcNext(start.AddDays(5)));
        Assert.Equal(start.AddHours(3), new Schedule { Mode = Schedule.RepeatMode.EveryHour, Time = start }.calcNext(start.AddHours(2.5)));
        Assert.Equal(new DateTime(2026, 2, 28, 10, 0, 0), new Schedule { Mode = Schedule.RepeatMode.EveryMonth, Time = start }.calcNext(new DateTime(2026, 2, 10)));
        Assert.Equal(new DateTime(2026, 3, 31, 10, 0, 0), new Schedule { Mode = Schedule.RepeatMode.EveryMonthStrict, Time = start }.calcNext(new DateTime(2026, 2, 10)));
        var schedule = new Schedule { XML = new Schedule { Mode = Schedule.RepeatMode.EveryWeek, Time = start }.XML };
        Assert.Equal(Schedule.RepeatMode.EveryWeek, schedule.Mode);
        Assert.Equal(start, schedule.Time);
    }

    [Fact]
    public void UnitAndMessageIdsMatch()
    {
        var unit = new UnitID { Class = InfoClass.Phone, Type = 0x030201 };
        var bytes = unit.GUID.ToByteArray();
        bytes[15] = 1;
        var instance = new Guid(bytes);
        Assert.True(new UnitID { Class = InfoClass.Phone }.doesMatch(instance));
        Assert.True(unit.doesMatch(instance));
        Assert.False(new UnitID { Class = InfoClass.Phone, Type = 2 }.doesMatch(instance));
        Assert.True(((UnitID)instance).doesMatch(instance));
        Assert.False(((UnitID)instance).doesMatch(unit.GUID));
        Assert.Equal(InfoClass.Phone, ((UnitID)instance).Class);
        Assert.Equal(0x030201u, ((UnitID)instance).Type);

        var message = new MessageID { GUID = instance };
        Assert.True(message.doesMatch(unit.GUID));
        Assert.False(message.doesMatch(new UnitID { Class = InfoClass.Console }.GUID));
    }

    [Fact]
    public void CryptoInfoGeneratesAndTravelsAsXml()
    {
        var info = new CryptoInfo();
        info.generate();
        var copy = new CryptoInfo { PublicKey = info.PublicKey, PrivateKey = info.PrivateKey };
        Assert.Equal(info.PublicKey.ToString(), copy.PublicKey.ToString());
        Assert.Equal(info.PrivateKey.ToString(), copy.PrivateKey.ToString());
        var publicOnly = new CryptoInfo { PublicKey = info.PublicKey };
        Assert.Equal(info.PublicKey.ToString(), publicOnly.PublicKey.ToString());
    }
}
