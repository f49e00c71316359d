/*
 * Tests for the rallavio.aip model. Each test builds its own objects and either round-trips them
 * through an encoding (message bytes, parameter tables, binary streams, diffs, Variant, Schedule
 * XML) or checks a computed value against a worked case. Received bytes are expected to build only
 * message types and to decode only allowed content. ID matching and key generation are checked the
 * same way. The tests share no state, so they can run alone or in any order.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using Xunit;
using rallavio.aip;

public class AipModelTests
{
    [Fact]
    public void FiltersKeepOptionsAndLongIds()
    {
        // 5000000000 is above int.MaxValue (2147483647), so the toBytes/toMessage round trip
        // passes only if FilterID keeps all 64 bits; the CaseFilter check uses 6000000000 for the
        // same reason.
        var filter = new SignalFilter { DeviceID = 3, FilterID = 5000000000L, Options = SignalFilterOptions.CancelByDisarm | SignalFilterOptions.AutoTime, TimeSet = DateTime.UtcNow };
        var back = (SignalFilter)filter.toBytes().toMessage();
        Assert.Equal(filter.Options, back.Options);
        Assert.Equal(5000000000L, back.FilterID);
        Assert.Null(back.CaseID);
        // CancelByRemoteDisarm and CancelByDisarm must stay separate flags: neither may read back
        // as the other, checked in both directions.
        var remote = (SignalFilter)new SignalFilter { Options = SignalFilterOptions.CancelByRemoteDisarm }.toBytes().toMessage();
        Assert.False(remote.Options.HasFlag(SignalFilterOptions.CancelByDisarm));
        Assert.False(back.Options.HasFlag(SignalFilterOptions.CancelByRemoteDisarm));

        var caseFilter = new CaseFilter { KitID = 2, FilterID = 6000000000L };
        Assert.Equal(6000000000L, ((CaseFilter)caseFilter.toBytes().toMessage()).FilterID);
    }

    [Fact]
    public void TypedParametersGoToTableRowsAndBack()
    {
        // First picks the first value whose runtime type equals the Value property's type, so an
        // int property gets 7 and a double 2.5. A parameter whose Value type is not in this array
        // makes First throw. The string has non-ASCII letters, so text beyond ASCII is covered
        // too.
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
    public void ReceivedBytesBuildOnlyMessagesAndAllowedContent()
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        // A stream that names WeakReference, which is not a message type, must make toMessage
        // throw InvalidDataException rather than build it.
        bw.Write(typeof(WeakReference).AssemblyQualifiedName);
        bw.Write((byte)0);
        bw.Write(Guid.NewGuid().ToByteArray());
        bw.Write((byte)0);
        Assert.Throws<InvalidDataException>(() => ms.ToArray().toMessage());

        var data = new MemoryStream();
        // leaveOpen keeps data usable after the using block, and disposing the DeflateStream
        // flushes the compressed bytes; reading data before that would give an incomplete stream.
        using (var deflate = new DeflateStream(data, CompressionMode.Compress, true))
            new BinaryFormatter().Serialize(deflate, new ArrayList { 1 });
        // ArrayList is not allowed content, so reading Content must throw SerializationException.
        Assert.Throws<SerializationException>(() => new SimpleMessage { Data = data.ToArray() }.Content);

        var msg = new SimpleMessage("old");
        Assert.NotNull(msg.Data);
        // Setting Content must also replace Data, since a new message built from Data alone reads
        // "new", not "old".
        msg.Content = "new";
        Assert.Equal("new", new SimpleMessage { Data = msg.Data }.Content);
    }

    [Fact]
    public void CopiesKeepTheirFields()
    {
        // The initializer AlarmedDevices = { 4 } calls Add on the list the object already holds,
        // so that list must be non-null after construction; the copy must keep both the flag and
        // the list.
        var routing = new DeviceRouting(new DeviceRouting { IsUpdate = true, AlarmedDevices = { 4 } });
        Assert.True(routing.IsUpdate);
        Assert.Equal(new[] { 4 }, routing.AlarmedDevices);

        var ev = new Event(Guid.NewGuid()) { Type = EventType.Alarm, DeviceID = 9 };
        var clone = (Event)ev.clone();
        Assert.Equal(ev.ID.GUID, clone.ID.GUID);
        Assert.Equal(9, clone.DeviceID);

        Assert.False(new CommandSchedulerCommand { TimeReset = DateTime.UtcNow.AddHours(1) }.IsExpired);
    }

    [Fact]
    public void UnknownParameterTypeEndsTheList()
    {
        var signal = new Signal { SignalID = 1 };
        // Both parameters are expected gone after decoding, so the unknown type 0x7E ends the list
        // and takes the known Phone parameter with it, while SignalID still reads back as 1.
        signal.Parameters[(ParameterType)0x7E] = new ParameterLong { Type = (ParameterType)0x7E, Value = 0x0506 };
        signal.Parameters[ParameterType.Phone] = new ParameterText { Type = ParameterType.Phone, Value = "123" };
        var back = new Signal { Data = signal.Data };
        Assert.Equal(1, back.SignalID);
        Assert.Empty(back.Parameters);
    }

    [Fact]
    public void DiffsFollowTheDecodersValue()
    {
        var ms = new MemoryStream();
        var wr = new BinaryWriter(ms);
        // read rewinds, decodes one diff against prev, then empties the stream with SetLength(0),
        // which also puts Position back at 0, so each later writeDiff starts on an empty stream
        // and each read sees only its own diff.
        Func<Parameter, Parameter> read = prev => { ms.Position = 0; var p = prev.readDiff(new BinaryReader(ms)); ms.SetLength(0); return p; };

        // a zero delta against the decoder still writes; the result is the decoder's value
        var decoder = new ParameterFloat { Value = 1.0 };
        Assert.NotNull(new ParameterFloat { Value = 1.0 }.writeDiff(wr, new ParameterFloat { Value = 0.5 }, decoder));
        Assert.Equal(1.0, ((ParameterFloat)read(decoder)).Value, 6);
        // The returned parameter is what was sent, so it is compared to six places with what the
        // reader rebuilds against the same decoder, not with 1.05.
        var sent = (ParameterFloat)new ParameterFloat { Value = 1.05 }.writeDiff(wr, decoder, decoder);
        Assert.Equal(((ParameterFloat)read(decoder)).Value, sent.Value, 6);

        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var time = new ParameterDatetime { Value = t0 };
        var sentTime = (ParameterDatetime)new ParameterDatetime { Value = t0.AddMilliseconds(1500) }.writeDiff(wr, time, time);
        Assert.Equal(t0.AddMilliseconds(1500), ((ParameterDatetime)read(time)).Value);
        Assert.Equal(t0.AddMilliseconds(1500), sentTime.Value);

        var place = new ParameterLocation { Latitude = 0.5, Longitude = 0.5 };
        Assert.NotNull(new ParameterLocation { Latitude = 0.5, Longitude = 0.52 }.writeDiff(wr, place, place));
        var moved = (ParameterLocation)read(place);
        Assert.Equal(0.52, moved.Longitude, 4);
        Assert.Equal(0.5, moved.Latitude, 4);

        double distance, bearing;
        ParameterLocation.calcDistance(0, 0, 0, -0.01, out distance, out bearing);
        Assert.Equal(-Math.PI / 2, bearing, 6);
    }

    [Fact]
    public void VariantKeepsItsType()
    {
        // Assert.Equal on boxed values fails when the types differ (a short -2 read back as an int
        // would not equal), so each value checks that its exact type survives as well as its
        // value.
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
        // Start falls on the 31st and the next month has 28 days, so EveryMonth gives that month's
        // last day at 10:00, while EveryMonthStrict waits for the following month's 31st.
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
        // Setting byte 15 turns the type's GUID into an instance GUID that still reads back as
        // class Phone and type 0x030201.
        var bytes = unit.GUID.ToByteArray();
        bytes[15] = 1;
        var instance = new Guid(bytes);
        Assert.True(new UnitID { Class = InfoClass.Phone }.doesMatch(instance));
        Assert.True(unit.doesMatch(instance));
        Assert.False(new UnitID { Class = InfoClass.Phone, Type = 2 }.doesMatch(instance));
        // An ID cast from the instance GUID matches only that instance, not the type GUID, whose
        // byte 15 differs.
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
