/*
 * Exercises the transport layer on loopback addresses. Channel objects listen on one address and
 * exchange framed NetworkMessages with the hosts added to them. Router objects carry messages
 * between logic units, either locally or across linked hosts. Each test gives its channels or
 * routers a port of its own on distinct 127.0.0.x addresses, so sockets from one test do not clash
 * with another's. Connections come up in the background, so the tests first probe with waitLinked
 * and then drain the probes before asserting. ListLog collects log lines, and TestUnit is a
 * minimal ILogicUnit whose queues the router fills in on add.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using rallavio.aip;
using rallavio.atp;
using rallavio.utils;

public class TransportTests
{
    /// <summary>
    /// Waits up to 10 seconds for the next message; a null left by the timeout then fails the
    /// caller's assertion.
    /// </summary>
    static NetworkMessage waitFor(IReadOnlyQueue<NetworkMessage> queue_)
    {
        return queue_.Dequeue(10000);
    }

    /// <summary>Sends probes until one arrives: the buses connect in the background.</summary>
    public static void waitLinked(Action send_, Func<bool> received_)
    {
        // Up to 60 rounds, and each received_ check in these tests waits up to 500 ms, so a link
        // gets roughly 30 seconds to come up. The send is repeated because a single one could go
        // out before the background connection exists.
        for (int i = 0; i < 60; i++)
        {
            send_();
            if (received_()) return;
        }
        throw new Xunit.Sdk.XunitException("the link did not come up");
    }

    [Fact]
    public void ChannelsExchangeMessagesWithKnownHostsOnly()
    {
        const int port = 17110;
        // Both channels share one port number on separate loopback addresses, and each is told
        // only about the other.
        var a = new Channel(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
        var b = new Channel(new IPEndPoint(IPAddress.Parse("127.0.0.3"), port));
        a.start(); b.start();
        a.addHost(new IPEndPoint(IPAddress.Parse("127.0.0.3"), port));
        b.addHost(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
        waitLinked(() => a.send(new NetworkMessage(MessageType.AESKeyRequest) { Address = IPAddress.Parse("127.0.0.3"), Data = new byte[0] }), () => b.Received.Dequeue(500) != null);
        waitLinked(() => b.send(new NetworkMessage(MessageType.AESKeyRequest) { Address = IPAddress.Parse("127.0.0.2"), Data = new byte[0] }), () => a.Received.Dequeue(500) != null);
        // Late probe copies may still arrive after the links are up; the pause and drain empty
        // both queues, so m1 below is the Plain message and not a leftover probe.
        Thread.Sleep(500);
        while (a.Received.Dequeue(0) != null || b.Received.Dequeue(0) != null) { }

        // 100000 bytes cycling through 0..255 check that a large Package arrives whole and byte
        // for byte.
        var big = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
        // send yields a task of bool, which is true here for a host that was added.
        Assert.True(a.send(new NetworkMessage(MessageType.Plain) { Address = IPAddress.Parse("127.0.0.3"), Data = new byte[] { 1, 2 } }).Result);
        a.send(new NetworkMessage(MessageType.Package) { Address = IPAddress.Parse("127.0.0.3"), Data = big }).Wait();
        b.send(new NetworkMessage(MessageType.Plain) { Address = IPAddress.Parse("127.0.0.2"), Data = new byte[] { 9 } }).Wait();

        // Messages from a to b come out in the order sent, the Plain before the Package, and
        // Address holds the sender's IP, 127.0.0.2.
        var m1 = waitFor(b.Received);
        Assert.Equal(new byte[] { 1, 2 }, m1.Data);
        Assert.Equal(IPAddress.Parse("127.0.0.2"), m1.Address);
        var m2 = waitFor(b.Received);
        Assert.Equal(MessageType.Package, m2.MessageType);
        Assert.Equal(big, m2.Data);
        Assert.Equal(new byte[] { 9 }, waitFor(a.Received).Data);

        // a host that was never added is disconnected at once
        using (var stranger = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.4"), 0)))
        {
            stranger.Connect(IPAddress.Parse("127.0.0.3"), port);
            stranger.ReceiveTimeout = 5000;
            // Read returning 0 means b closed the connection; the 5-second ReceiveTimeout makes
            // the read throw instead of hanging if it does not.
            Assert.Equal(0, stranger.GetStream().Read(new byte[1], 0, 1));
        }

        b.removeHost(IPAddress.Parse("127.0.0.2"));
        // After removeHost the same send reports false.
        Assert.False(b.send(new NetworkMessage(MessageType.Plain) { Address = IPAddress.Parse("127.0.0.2"), Data = new byte[1] }).Result);

        b.stop();
        // The pause gives stop time to close the listener, so a new connect is then refused with a
        // SocketException.
        Thread.Sleep(500);
        Assert.ThrowsAny<SocketException>(() => new TcpClient().Connect(IPAddress.Parse("127.0.0.3"), port));
        a.stop();
    }

    [Fact]
    public void BusFramesAfterStrayBytesAndOnItsOwnLines()
    {
        const int port = 17160;
        // The MessageType as a single byte, written where each frame below starts its body.
        byte plain = (byte)MessageType.Plain;
        var b = new Channel(new IPEndPoint(IPAddress.Parse("127.0.0.3"), port));
        b.start();
        b.addHost(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
        Thread.Sleep(1000);     // the channel listens and knows the host
        using (var peer = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
        {
            peer.Connect(IPAddress.Parse("127.0.0.3"), port);
            Thread.Sleep(500);  // a line reads from its start: the bus takes its data once subscribed
            // The leading 0xFF is a stray byte the channel has to skip. Each frame here is four
            // zero bytes, a count n, then n bytes made of the type byte and the data. n = 3 covers
            // plain,5,0 and n = 2 covers plain,9, so b yields data {5,0} and then {9}.
            var frames = new byte[] { 0xFF, 0, 0, 0, 0, 3, plain, 5, 0, 0, 0, 0, 0, 2, plain, 9 };
            peer.GetStream().Write(frames, 0, frames.Length);
            Assert.Equal(new byte[] { 5, 0 }, waitFor(b.Received)?.Data);
            Assert.Equal(new byte[] { 9 }, waitFor(b.Received)?.Data);
        }
        b.stop();

        // a host that answers on the line this channel opened to it
        var host = new TcpListener(IPAddress.Parse("127.0.0.5"), port + 1);
        host.Start();
        var a = new Channel(new IPEndPoint(IPAddress.Parse("127.0.0.4"), port + 1));
        a.start();
        a.addHost(new IPEndPoint(IPAddress.Parse("127.0.0.5"), port + 1));
        using (var line = host.AcceptTcpClient())
        {
            Thread.Sleep(500);
            // Same layout with n = 2: the type byte and data {7}, which a must read from the line
            // it opened itself.
            var reply = new byte[] { 0, 0, 0, 0, 2, plain, 7 };
            line.GetStream().Write(reply, 0, reply.Length);
            Assert.Equal(new byte[] { 7 }, waitFor(a.Received)?.Data);
        }
        a.stop();
        host.Stop();
    }
}

/// <summary>
/// Collects each log line as formatted text in a concurrent queue, so the test thread can count
/// lines while channel threads write them.
/// </summary>
public class ListLog : ILogger
{
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
    public Task log(string sFormat_, params object[] arParams_) { Lines.Enqueue(string.Format(sFormat_, arParams_)); return Task.FromResult(0); }
    /// <summary>
    /// A null prefix concatenates as an empty string, so the line is just the exception message.
    /// </summary>
    public Task log(Exception exc_, string sPrefix_ = null) { Lines.Enqueue(sPrefix_ + exc_.Message); return Task.FromResult(0); }
}

public class ChannelRestartTests
{
    [Fact]
    public void ChannelRestartsOnceAfterAnExceptionAndKeepsItsHosts()
    {
        const int port = 17150;
        var logA = new ListLog();
        // Only a gets the ListLog, so every counted start line comes from a.
        var a = new Channel(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port)) { Log = logA };
        var b = new Channel(new IPEndPoint(IPAddress.Parse("127.0.0.3"), port));
        a.start(); b.start();
        a.addHost(new IPEndPoint(IPAddress.Parse("127.0.0.3"), port));
        b.addHost(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));

        a.addHost(null);    // an exception inside a channel action
        // Counts log lines ending with the channel's start text: one for the first start, one for
        // the restart.
        Func<int> starts = () => logA.Lines.Count(l => l.EndsWith("запущен"));
        // Polls up to 20 seconds for the second start. The extra 3 seconds then let any further
        // restart show up, and the count must still be exactly 2.
        for (int i = 0; i < 200 && starts() < 2; i++) Thread.Sleep(100);
        Thread.Sleep(3000);
        Assert.Equal(2, starts());

        // both hosts are served again, the first message after the restart included
        b.send(new NetworkMessage(MessageType.Plain) { Address = IPAddress.Parse("127.0.0.2"), Data = new byte[] { 5 } }).Wait();
        a.send(new NetworkMessage(MessageType.Plain) { Address = IPAddress.Parse("127.0.0.3"), Data = new byte[] { 6 } }).Wait();
        // Delivery in both directions shows that the hosts added before the failure are still
        // known after the restart.
        Assert.Equal(new byte[] { 5 }, a.Received.Dequeue(10000)?.Data);
        Assert.Equal(new byte[] { 6 }, b.Received.Dequeue(10000)?.Data);
        a.stop(); b.stop();
    }
}

public class TestUnit : ILogicUnit
{
    /// <summary>
    /// Builds an ID from class and type, then writes the instance number into the last GUID byte so
    /// two units of the same class and type still differ.
    /// </summary>
    public TestUnit(InfoClass class_, uint type_, int instance_)
    {
        var bytes = new UnitID { Class = class_, Type = type_ }.GUID.ToByteArray();
        bytes[15] = (byte)instance_;
        ID = new UnitID { GUID = new Guid(bytes) };
    }
    public UnitID ID { get; }
    public IReadOnlyQueue<Message> Incoming { get; set; }
    public IWriteOnlyQueue<Message> Outgoing { get; set; }
    public IReadOnlyQueue<Failure> NotDelivered { get; set; }
    /// <summary>
    /// Outgoing is null until assigned; in these tests Router.add fills it, so send works only
    /// after the unit is added.
    /// </summary>
    public void send(Message msg_, UnitID target_) { msg_.Target = target_; Outgoing.Enqueue(msg_); }
}

public class RouterTests
{
    /// <summary>
    /// Two loopback addresses act as two hosts; each router places its units on one of them.
    /// </summary>
    static readonly IPAddress A = IPAddress.Parse("127.0.0.2"), B = IPAddress.Parse("127.0.0.3");

    [Fact]
    public void LocalUnitsExchangeAndUnknownTargetIsNoRoute()
    {
        // Both units sit on A under one router, so delivery between them stays local.
        var router = new Router(17120, false);
        var u1 = new TestUnit(InfoClass.Console, 1, 1);
        var u2 = new TestUnit(InfoClass.Console, 2, 1);
        router.add(u1, A);
        router.add(u2, A);

        u1.send(new Ping(), u2.ID);
        Assert.IsType<Ping>(u2.Incoming.Dequeue(5000));
        u2.send(new SimpleMessage("back"), u1.ID);
        Assert.Equal("back", ((SimpleMessage)u1.Incoming.Dequeue(5000)).Content);

        // No unit of class Phone, type 9 is registered, so the router returns the message to the
        // sender's NotDelivered queue with NoRoute.
        u1.send(new Ping(), new UnitID { Class = InfoClass.Phone, Type = 9 });
        Assert.Equal(FailureReason.NoRoute, u1.NotDelivered.Dequeue(5000).Reason);

        var outgoing = u2.Outgoing;
        // After removal the router no longer lists u2, and a message for it fails with NoRoute
        // like any unknown target.
        router.remove(u2);
        Assert.DoesNotContain(u2, router.Units);
        u1.send(new Ping(), u2.ID);
        Assert.Equal(FailureReason.NoRoute, u1.NotDelivered.Dequeue(5000).Reason);
    }

    [Fact]
    public void TwoHostsLinkedBothWays()
    {
        const int port = 17130;
        var ra = new Router(port, false);
        var rb = new Router(port, false);
        var ua = new TestUnit(InfoClass.Console, 1, 1);
        var ub = new TestUnit(InfoClass.Console, 2, 2);
        ra.add(ua, A);
        rb.add(ub, B);
        // Each router gets a Link from its local unit to the remote one, placed on the remote
        // host's address, so traffic between ua and ub crosses between A and B.
        ra.add(new Link(ua.ID, ub.ID), B);
        rb.add(new Link(ub.ID, ua.ID), A);
        TransportTests.waitLinked(() => ua.send(new Ping(), ub.ID), () => ub.Incoming.Dequeue(500) != null);
        TransportTests.waitLinked(() => ub.send(new Ping(), ua.ID), () => ua.Incoming.Dequeue(500) != null);
        Thread.Sleep(500);
        while (ua.Incoming.Dequeue(0) != null || ub.Incoming.Dequeue(0) != null) { }

        ua.send(new SimpleMessage("hello"), ub.ID);
        var got = (SimpleMessage)ub.Incoming.Dequeue(10000);
        Assert.Equal("hello", got.Content);
        // ReplyToID carries the received message's ID back, and the last check shows it survives
        // the trip to the other router.
        var reply = new SimpleMessage("reply") { ReplyToID = got.ID };
        ub.send(reply, ua.ID);
        var back = (SimpleMessage)ua.Incoming.Dequeue(10000);
        Assert.Equal("reply", back.Content);
        Assert.Equal(got.ID.GUID, back.ReplyToID.GUID);
    }

    [Fact]
    public void AnnounceReachesOtherRouter()
    {
        const int port = 17140;
        var ra = new Router(port, false);
        var rb = new Router(port, false);
        ra.add(new TestUnit(InfoClass.Console, 1, 1), A);
        rb.add(new TestUnit(InfoClass.Console, 2, 1), B);
        var received = new TaskCompletionSource<Announce>();
        rb.WhenAnnounceReceived += a => received.TrySetResult(a);

        // ra sends its Announce to B's endpoint, and rb raises WhenAnnounceReceived; TrySetResult
        // keeps only the first if several arrive.
        ra.AnnounceEndPoint = new IPEndPoint(B, port);
        var target = new UnitID { Class = InfoClass.Console, Type = 2 };
        ra.Announce = new Announce { Message = new Ping { Target = target } };
        Assert.True(received.Task.Wait(10000));
        ra.Announce = null;
        // HostIP reports A, the address ra's unit was added on.
        Assert.Equal(A, received.Task.Result.HostIP);
        Assert.Equal(target, received.Task.Result.Message.Target);
    }
}
