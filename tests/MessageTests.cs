/*
 * Round-trips every concrete Message type in the messages assembly through toBytes and toMessage,
 * and through clone where the type has a parameterless constructor. sample picks a non-default
 * value for each property type, and create builds the message bare or with a new MessageID. fill
 * sets settable properties and public fields, adds one element to the collections it can reach and
 * then forces the combinations the formats require. assertSame compares property by property,
 * recursing into nested messages, comparing collections element by element as strings and
 * comparing XML, schedules and variants by ToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;
using rallavio.aip;

public class MessageTests
{
    static readonly DateTime Time = new DateTime(2026, 12, 14, 3, 4, 5, DateTimeKind.Utc);

    /// <summary>A value of each kind that the messages hold, none of them the default.</summary>
    static object sample(Type type_)
    {
        var type = Nullable.GetUnderlyingType(type_) ?? type_;
        // Takes the last declared value so it differs from the usual zero default; an enum with no
        // values falls back to 1.
        if (type.IsEnum) return Enum.GetValues(type).Cast<object>().LastOrDefault() ?? Enum.ToObject(type, 1);
        if (type == typeof(int)) return 7;
        if (type == typeof(long)) return 5000000000L;
        if (type == typeof(uint)) return 9u;
        if (type == typeof(bool)) return true;
        // Non-ASCII text checks that string encoding survives the round trip.
        if (type == typeof(string)) return "текст";
        if (type == typeof(DateTime)) return Time;
        if (type == typeof(TimeSpan)) return TimeSpan.FromSeconds(90);
        if (type == typeof(Guid)) return new Guid("01020304-0506-0708-090a-0b0c0d0e0f10");
        if (type == typeof(byte[])) return new byte[] { 1, 2, 3 };
        if (type == typeof(object)) return "content";
        if (type == typeof(XElement)) return new XElement("m", new XAttribute("a", 1));
        if (type == typeof(Schedule)) return new Schedule { Mode = Schedule.RepeatMode.EveryDay, Time = Time };
        if (type == typeof(Variant)) return new Variant { Value = 42 };
        if (type == typeof(Parameter)) return new ParameterText { Value = "p", Type = ParameterType.Phone };
        // Nested messages are built and filled the same way.
        if (typeof(Message).IsAssignableFrom(type)) return fill(create(type));
        // null marks an unsupported type, which fill then leaves as it is.
        return null;
    }

    static Message create(Type type_)
    {
        // Types without a parameterless constructor are built with a fresh MessageID.
        return type_.GetConstructor(Type.EmptyTypes) != null
            ? (Message)Activator.CreateInstance(type_)
            : (Message)Activator.CreateInstance(type_, new MessageID { GUID = Guid.NewGuid() });
    }

    static Message fill(Message msg_)
    {
        // Skips the base Message members and Data, which the test checks separately, as well as
        // indexers.
        foreach (var prop in msg_.GetType().GetProperties().Where(p => p.DeclaringType != typeof(Message) && p.Name != "Data" && p.GetIndexParameters().Length == 0))
        {
            var type = prop.PropertyType;
            // Settable properties of a known type get a value; generic collections that already
            // exist get one element; everything else keeps its default.
            if (prop.GetSetMethod() != null && sample(type) != null)
                prop.SetValue(msg_, sample(type));
            else if (type.IsGenericType && prop.GetValue(msg_) != null)
            {
                var args = type.GetGenericArguments();
                var coll = prop.GetValue(msg_);
                // Dictionaries keyed by ParameterType get Phone as the key rather than the last
                // enum value.
                if (args.Length == 2)
                    ((IDictionary)coll).Add(args[0] == typeof(ParameterType) ? ParameterType.Phone : sample(args[0]), sample(args[1]));
                else
                    coll.GetType().GetMethod("Add").Invoke(coll, new[] { sample(args[0]) });
            }
        }
        // Public fields of any supported type are set as well.
        foreach (var field in msg_.GetType().GetFields().Where(f => sample(f.FieldType) != null))
            field.SetValue(msg_, sample(field.FieldType));
        // the rules of the formats: a postponement carries no signal, a request no values, a case
        // names its signals by index, and the dump flag is local
        if (msg_ is CaseCommand) { ((CaseCommand)msg_).Operation = CaseOperation.Postpone; ((CaseCommand)msg_).SignalID = null; }
        if (msg_ is DeviceVars) ((DeviceVars)msg_).IsRequest = false;
        if (msg_ is Case) ((Case)msg_).OpenSignal = ((Case)msg_).CloseSignal = ((Case)msg_).MainSignal = ((Case)msg_).Signals[0];
        if (msg_ is Signal) ((Signal)msg_).DumpSerialization = false;
        // a TTL means TTL mode; a device-level filter has no kit
        if (msg_ is SignalFilter) ((SignalFilter)msg_).Options = SignalFilterOptions.AutoTime | SignalFilterOptions.TTLMode;
        if (msg_ is CaseFilter) ((CaseFilter)msg_).KitID = 0;
        // Target and ReplyToID belong to Message and are set here because the property loop skips
        // Message's own members.
        msg_.Target = new UnitID { Class = InfoClass.Console, Type = 3 };
        msg_.ReplyToID = new MessageID { GUID = Guid.NewGuid() };
        return msg_;
    }

    static void assertSame(object a_, object b_, string sWhere_)
    {
        foreach (var prop in a_.GetType().GetProperties().Where(p => p.DeclaringType != typeof(Message) && p.Name != "Data" && p.GetIndexParameters().Length == 0))
        {
            object va = prop.GetValue(a_), vb = prop.GetValue(b_);
            // Nested messages compare recursively, and the path names the failing property.
            if (va is Message) assertSame(va, vb, sWhere_ + "." + prop.Name);
            else if (va is IEnumerable && !(va is string)) Assert.True(((IEnumerable)va).Cast<object>().Select(o => o?.ToString()).SequenceEqual(((IEnumerable)vb).Cast<object>().Select(o => o?.ToString())), sWhere_ + "." + prop.Name);
            else if (va is XElement || va is Schedule || va is Variant) Assert.Equal(va.ToString(), vb?.ToString());
            else Assert.True(Equals(va, vb), $"{sWhere_}.{prop.Name}: {va} != {vb}");
        }
    }

    public static IEnumerable<object[]> MessageTypes =>
        typeof(Message).Assembly.GetTypes().Where(t => typeof(Message).IsAssignableFrom(t) && !t.IsAbstract).Select(t => new object[] { t.Name });

    [Theory]
    [MemberData(nameof(MessageTypes))]
    public void EveryMessageSurvivesBytesAndClone(string sType_)
    {
        // Looks the type up by its simple name, so two types sharing that name would make Single
        // throw.
        var type = typeof(Message).Assembly.GetTypes().Single(t => t.Name == sType_);
        var msg = fill(create(type));
        var back = msg.toBytes().toMessage();
        Assert.IsType(type, back);
        Assert.Equal(msg.ID.GUID, back.ID.GUID);
        Assert.Equal(msg.Target, back.Target);
        Assert.Equal(msg.ReplyToID.GUID, back.ReplyToID.GUID);
        assertSame(msg, back, sType_);
        Assert.Equal(msg.Data, back.Data);
        // Clone is checked only for types with a parameterless constructor.
        if (type.GetConstructor(Type.EmptyTypes) != null)
            assertSame(msg, msg.clone(), sType_ + " clone");
    }
}
