/*
 * Exercises the rallavio utility helpers with xUnit facts: byte-array and dictionary extensions,
 * XML attribute parsing, plural word forms, binary stream round trips, enum descriptions, a result
 * wrapper that catches exceptions, a blocking queue, IPv4 subnet matching and a node tree. Each
 * fact builds its own inputs and shares no fields with the others. Parallel test execution is
 * turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using rallavio;
using rallavio.utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UtilsTests
{
    [Fact]
    public void ExtBufferAndDictionaryHelpers()
    {
        // Appending to a null buffer yields a new array holding only the first 3 bytes of the
        // source.
        Assert.Equal(new byte[] { 1, 2, 3 }, ((byte[])null).append(new byte[] { 1, 2, 3, 4 }, 3));
        Assert.Equal(new byte[] { 7, 0 }, new byte[] { 7 }.append(1));
        // An offset equal to the length gives an empty array, not an exception.
        Assert.Empty(new byte[] { 1, 2 }.mid(2));
        Assert.Equal(new byte[] { 2, 3 }, new byte[] { 1, 2, 3, 4 }.mid(1, 2));
        // The expected result 3 shows that the zero at index 0 is skipped, so the search starts at
        // index 1.
        Assert.Equal(3, new byte[] { 0, 1, 1, 0, 1 }.indexOf(0, 1, 4));
        // The expected {3, 4, 9} keeps the last two old bytes and adds one byte of the new data.
        Assert.Equal(new byte[] { 3, 4, 9 }, new byte[] { 1, 2, 3, 4 }.ringAppend(new byte[] { 9, 8 }, 2, 1));
        Assert.Equal(5, new Dictionary<string, int> { { "a", 5 } }.tryGetValue("a"));
        Assert.Equal(-1, new Dictionary<string, int>().tryGetValue("b", -1));
        Assert.Equal(8080, ext.attrValue(XElement.Parse("<x port='8080' e=''/>"), "port", 0));
        // An empty attribute falls back to the given default of 3 instead of failing to parse.
        Assert.Equal(3, ext.attrValue(XElement.Parse("<x port='8080' e=''/>"), "e", 3));
        Assert.Equal(ext.hash("abc"), ext.hash("abc"));
        Assert.NotEqual(ext.hash("abc"), ext.hash("abd"));
        // The description must include the inner exception's message, not only the outer one.
        Assert.Contains("inner", new Exception("outer", new Exception("inner")).getDescription());
    }

    [Fact]
    public void NumtextPluralForms()
    {
        // 1 and 21 take the singular form and 2 and 122 the few-form. 11, 111 and 112 take the
        // many-form because the teens override the last digit.
        var expected = new Dictionary<int, string> { { 1, "день" }, { 2, "дня" }, { 5, "дней" }, { 11, "дней" }, { 21, "день" }, { 111, "дней" }, { 112, "дней" }, { 122, "дня" } };
        foreach (var kv in expected)
            Assert.Equal(kv.Value, numtext.days(kv.Key));
    }

    [Fact]
    public void StreamRoundTrip()
    {
        var table = new DataTable("t");
        table.Columns.Add("n", typeof(int));
        table.Columns.Add("s", typeof(string));
        table.Rows.Add(1, "один");
        var guid = Guid.NewGuid();
        var time = new DateTime(2026, 12, 14, 3, 4, 5, DateTimeKind.Utc);
        var ms = new MemoryStream();
        ms.writePacked(300ul);
        ms.writePackedSigned(-5);
        ms.write("строка");
        ms.write(time);
        ms.write(guid);
        ms.write(table);
        // Writes leave Position at the end, so the stream is rewound, and reads follow the write
        // order.
        ms.Position = 0;
        Assert.Equal(300ul, ms.readPacked());
        Assert.Equal(-5, ms.readPackedSigned());
        Assert.Equal("строка", ms.readString());
        Assert.Equal(time, ms.readDateTime());
        Assert.Equal(guid, ms.readGuid());
        // Trickle hands out at most one byte per Read, so readGuid must keep reading until all 16
        // bytes arrive.
        var trickle = new Trickle();
        trickle.write(guid);
        trickle.Position = 0;
        Assert.Equal(guid, trickle.readGuid());
        var back = ms.readDataTable();
        Assert.Equal("один", back.Rows[0]["s"]);

        // an empty object cell writes nothing; a Guid comes whole from a stream that gives a byte a read
        var mixed = new DataTable("m");
        mixed.Columns.Add("o", typeof(object));
        mixed.Columns.Add("n", typeof(int));
        // The int after the empty cell must still read back as 5, so the columns stay aligned.
        mixed.Rows.Add(DBNull.Value, 5);
        ms = new MemoryStream();
        ms.write(mixed);
        // The values are set as ints under Decimal and Float types and must come back equal to the
        // boxed ints 7 and 2.
        ms.write(new[] { new SqlParameter("@d", SqlDbType.Decimal) { Value = 7 }, new SqlParameter("@f", SqlDbType.Float) { Value = 2 } });
        ms.Position = 0;
        Assert.Equal(5, ms.readDataTable().Rows[0]["n"]);
        Assert.Equal(new object[] { 7, 2 }, ms.readSqlParameters().Select(p => p.Value).ToArray());
    }

    class Trickle : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1)); }
    }

    [Fact]
    public void EnumDescriptionAndDBResultWithCatch()
    {
        Assert.Equal("Нет доступа", ResultCode.NoAccess.findDescription());
        // The thrown exception becomes a failed result carrying its message instead of
        // propagating.
        var res = DBResultExt.WithCatch<int>(() => { throw new InvalidOperationException("boom"); });
        Assert.False(res.IsOK);
        Assert.Contains("boom", res.ErrorMessage);
        Assert.Equal(4, DBResultExt.WithCatch(() => 4).Result);
    }

    [Fact]
    public void SafeQueueAcrossThreads()
    {
        var queue = new SafeQueue<string>();
        // The 100 ms delay makes Dequeue block before the item is enqueued.
        var reader = Task.Run(() => queue.Dequeue(5000));
        Task.Delay(100).Wait();
        queue.Enqueue("x");
        Assert.Equal("x", reader.Result);
        // A timed-out Dequeue on an empty queue returns null.
        Assert.Null(queue.Dequeue(50));
    }

    [Fact]
    public void IPv4FilterAndTree()
    {
        // The /24 prefix compares only the first three octets.
        var filter = new cIPv4filter("10.1.2.0/24");
        Assert.True(filter.match(IPAddress.Parse("10.1.2.77")));
        Assert.False(filter.match(IPAddress.Parse("10.1.3.1")));

        var root = new tTreeNode<string>("root");
        var a = root.add("a");
        root.add("b");
        Assert.Equal(new[] { "a", "b" }, root.Children.ToArray());
        a.remove();
        Assert.Equal(new[] { "b" }, root.Children.ToArray());

        var c = root.add("c");
        c.add("c1");
        c.add("c2");
        Assert.Same(root, c.addSibling("d").Parent);
        // Removing c moves its children c1 and c2 into root, after the existing children.
        c.remove();
        Assert.Equal(new[] { "b", "d", "c1", "c2" }, root.Children.ToArray());
    }
}
