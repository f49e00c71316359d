/*
 * Exercises networking and threading utilities on loopback ports and temporary folders.
 * TCPAutoClient sends, receives, reconnects and moves between main and backup servers. XtcpClient
 * and XtcpClientEx exchange XML elements, and TCPServer frames bytes through a client logic.
 * Further tests cover day-file logs, the worker threads SmartThread, BackThread and cThread, and
 * ExpirationQueue, waitAllAsync, ClockMinutes, Updater and crypto. Two tests compile a small
 * program with CSharpCodeProvider and run it under mono, because they check whole-process
 * behaviour: whether it exits, and which folder its entry assembly sits in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using rallavio;
using rallavio.utils;

public class UtilsNetThreadTests
{
    /// <summary>
    /// Reads until nBytes_ have arrived or the peer closed (Read returns 0), so a short result
    /// shows the connection ended early; each read waits up to 10 seconds.
    /// </summary>
    static byte[] readSome(NetworkStream stream_, int nBytes_)
    {
        var arbt = new byte[nBytes_];
        int n = 0;
        stream_.ReadTimeout = 10000;
        while (n < nBytes_)
        {
            int r = stream_.Read(arbt, n, nBytes_ - n);
            if (r == 0) break;
            n += r;
        }
        return arbt.Take(n).ToArray();
    }

    [Fact]
    public void TCPAutoClientSendsReceivesAndReconnects()
    {
        var listener = new TcpListener(IPAddress.Loopback, 17210);
        listener.Start();
        var received = new BlockingCollection<byte[]>();
        var client = new TCPAutoClient { Addr = IPAddress.Loopback, Port = 17210 };
        // Copies each received block into the collection and reports the whole block as consumed.
        client.WhenBytesReceived += arbt => { received.Add(arbt.ToArray()); return arbt.Length; };
        client.connect().Wait();

        var server = listener.AcceptTcpClient();
        Thread.Sleep(300);
        client.send(new byte[] { 1, 2, 3 }, 0, 3);
        Assert.Equal(new byte[] { 1, 2, 3 }, readSome(server.GetStream(), 3));
        server.GetStream().Write(new byte[] { 4, 5 }, 0, 2);
        byte[] got;
        Assert.True(received.TryTake(out got, 10000));
        Assert.Equal(new byte[] { 4, 5 }, got);

        // the listener drops the line: the client comes back by itself
        server.Close();
        // The client connects again on its own, so a second accept completes with no call on the
        // client.
        var again = listener.AcceptTcpClientAsync();
        Assert.True(again.Wait(10000));
        client.disconnect().Wait();
        listener.Stop();
        // After disconnect, send reports 0 bytes; a SerialPortAutoClient that never connected does
        // the same.
        Assert.Equal(0, client.send(new byte[] { 1 }, 0, 1).Result);
        Assert.Equal(0, new SerialPortAutoClient().send(new byte[] { 1 }, 0, 1).Result);
    }

    [Fact]
    public void TCPAutoClientFailsOverAndKeepsOneLineToMain()
    {
        var backup = new TcpListener(IPAddress.Loopback, 17212);
        backup.Start();
        // Nothing listens on main port 17211, so with Failover the client connects to the backup.
        var client = new TCPAutoClient { Addr = IPAddress.Loopback, Port = 17211, AddrBackup = IPAddress.Loopback, PortBackup = 17212, Strategy = TCPAutoClient.BackupStrategy.Failover };
        client.connect().Wait();
        Assert.True(backup.AcceptTcpClientAsync().Wait(10000));
        client.disconnect().Wait();
        backup.Stop();

        var main = new TcpListener(IPAddress.Loopback, 17213);
        main.Start();
        // Main is up here. With the Backup strategy, the 3.5-second wait checks that the client
        // keeps its one line to main and opens no second one.
        client = new TCPAutoClient { Addr = IPAddress.Loopback, Port = 17213, AddrBackup = IPAddress.Loopback, PortBackup = 17214, Strategy = TCPAutoClient.BackupStrategy.Backup };
        client.connect().Wait();
        var line = main.AcceptTcpClient();
        Thread.Sleep(3500);
        Assert.False(main.Pending());
        client.disconnect().Wait();
        main.Stop();

        // on backup while main is down; back to main when it is up, each time
        backup = new TcpListener(IPAddress.Loopback, 17214);
        backup.Start();
        // Main is stopped, so connect falls back to backup. When main starts the client moves to
        // it, and closing that line sends it to backup and then to main again.
        client.connect().Wait();
        Assert.True(backup.AcceptTcpClientAsync().Wait(10000));
        main.Start();
        var restored = main.AcceptTcpClientAsync();
        Assert.True(restored.Wait(10000));
        restored.Result.Close();
        Assert.True(backup.AcceptTcpClientAsync().Wait(10000));
        Assert.True(main.AcceptTcpClientAsync().Wait(10000));
        client.disconnect().Wait();
        main.Stop();
        backup.Stop();
    }

    [Fact]
    public void XtcpClientsExchangeXml()
    {
        // The same exchange runs once for XtcpClient and once for XtcpClientEx over a plain
        // connected socket pair.
        foreach (var ex in new[] { false, true })
        {
            var listener = new TcpListener(IPAddress.Loopback, ex ? 17221 : 17220);
            listener.Start();
            var tcpA = new TcpClient();
            tcpA.Connect(IPAddress.Loopback, ex ? 17221 : 17220);
            var tcpB = listener.AcceptTcpClient();
            IWriteOnlyQueue<XElement> outA, outB;
            IReadOnlyQueue<XElement> inA, inB;
            IDisposable a, b;
            if (ex)
            {
                var ca = new XtcpClientEx(tcpA); var cb = new XtcpClientEx(tcpB);
                outA = ca.Out; inA = ca.In; outB = cb.Out; inB = cb.In; a = ca; b = cb;
            }
            else
            {
                var ca = new XtcpClient(tcpA); var cb = new XtcpClient(tcpB);
                outA = ca.Out; inA = ca.In; outB = cb.Out; inB = cb.In; a = ca; b = cb;
            }
            outA.Enqueue(new XElement("ping", new XAttribute("n", 1)));
            outA.Enqueue(new XElement("ping", new XAttribute("n", 2)));
            // Elements come out in the order sent with their attributes intact; the non-ASCII text
            // checks that the encoding round-trips.
            Assert.Equal("1", inB.Dequeue(10000)?.Attribute("n").Value);
            Assert.Equal("2", inB.Dequeue(10000)?.Attribute("n").Value);
            outB.Enqueue(new XElement("pong", "текст"));
            Assert.Equal("текст", inA.Dequeue(10000)?.Value);
            b.Dispose();
            if (!ex)
            {
                // the peer's close is reported once, as a null
                Assert.True(inA.wait(5000));
                Assert.Null(inA.Dequeue());
            }
            a.Dispose();
            listener.Stop();
        }
    }

    public class EchoLogic : TCPServer<EchoLogic>.IClientLogic
    {
        public TCPServer<EchoLogic>.IClient Client { get; set; }

        // frame: a length byte, then that many bytes; answered back reversed
        public uint process(byte[] arbtBuffer_, uint uOffset_, uint uBytes_)
        {
            // Returning 0 means not enough bytes yet: a frame needs its length byte plus that many
            // bytes. The uBytes_ == 0 test comes first so the length byte is never read from an
            // empty buffer.
            if (uBytes_ == 0 || uBytes_ < 1 + arbtBuffer_[uOffset_])
                return 0;
            int n = arbtBuffer_[uOffset_];
            var answer = arbtBuffer_.Skip((int)uOffset_ + 1).Take(n).Reverse().ToArray();
            Client.send(answer, 0, (uint)answer.Length);
            // Consumes the length byte and the payload.
            return (uint)(n + 1);
        }
    }

    [Fact]
    public void TCPServerFramesAndAnswers()
    {
        var server = new TCPServer<EchoLogic> { Address = IPAddress.Loopback, Port = 17230 };
        server.start().Wait();
        using (var tcp = new TcpClient())
        {
            tcp.Connect(IPAddress.Loopback, 17230);
            var stream = tcp.GetStream();
            // {3,1,2} is an incomplete frame (length 3, only two bytes), so process returns 0.
            // With {3,2,9,8} appended the buffer holds 3,1,2,3 and 2,9,8, which are answered as
            // 3,2,1 and 8,9.
            stream.Write(new byte[] { 3, 1, 2 }, 0, 3);
            Thread.Sleep(200);
            stream.Write(new byte[] { 3, 2, 9, 8 }, 0, 4);
            Assert.Equal(new byte[] { 3, 2, 1, 8, 9 }, readSome(stream, 5));
        }
        server.stop().Wait();
    }

    [Fact]
    public void LogsWriteTheDayFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rallavio-log-" + Guid.NewGuid());
        // Both log classes take a static BasePath; it points at a fresh temporary folder and is
        // reset to null afterward.
        cLog.BasePath = dir;
        cDFLog.BasePath = dir;
        var log = new cLog("plain");
        var dflog = new cDFLog("dataflow");
        log.log("строка {0}", 1).Wait();
        dflog.log("строка {0}", 2).Wait();
        Assert.Contains("строка 1", File.ReadAllText(log.FilePath));
        Assert.Contains("строка 2", File.ReadAllText(dflog.FilePath));
        // The day file's name ends with the current date as yyyyMMdd.log.
        Assert.EndsWith(DateTime.Now.ToString("yyyyMMdd") + ".log", dflog.FilePath);
        cLog.BasePath = null;
        cDFLog.BasePath = null;
        Directory.Delete(dir, true);

        // a day file that cannot be written fails the log task instead of leaving it waiting
        File.WriteAllText(dir, "");
        cDFLog.BasePath = dir;
        var unwritable = new cDFLog("x");
        cDFLog.BasePath = null;
        Assert.Throws<AggregateException>(() => unwritable.log("lost").Wait(10000));
        File.Delete(dir);
    }

    [Fact]
    public void ProcessEndsWithAWorkerRunning()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rallavio-bt-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        // Both assemblies are copied next to the program so it can load them from its own folder.
        foreach (var assembly in new[] { typeof(ext).Assembly, typeof(BackThread).Assembly })
            File.Copy(assembly.Location, Path.Combine(dir, Path.GetFileName(assembly.Location)));
        // The program starts a BackThread and returns without stopping it. The process must still
        // exit within 15 seconds, showing the worker does not keep it alive; otherwise it is
        // killed before the assertion.
        var build = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters(new[] { Path.Combine(dir, "rallavio.utils.dll"), "System.Core.dll" }, Path.Combine(dir, "bt.exe")) { GenerateExecutable = true },
            "class P { static void Main() { new rallavio.utils.BackThread().start().Wait(); } }");
        Assert.Empty(build.Errors);
        var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(dir, "bt.exe")}\"") { UseShellExecute = false });
        var ended = run.WaitForExit(15000);
        if (!ended) run.Kill();
        Assert.True(ended);
        Directory.Delete(dir, true);
    }

    class RecordingThread : cThread
    {
        public List<object> Seen = new List<object>();
        /// <summary>
        /// Records each signal object in order of arrival.
        /// </summary>
        protected override void processSignal(object objSignal_) { Seen.Add(objSignal_); }
        /// <summary>
        /// Answers true to every exception, and the tests then expect the thread to keep taking
        /// work.
        /// </summary>
        protected override bool processException(Exception e_) { return true; }
    }

    class SignallingThread : SmartThread
    {
        public volatile bool Done, DoneAtStop;
        /// <summary>
        /// Queues an empty action as soon as the thread starts.
        /// </summary>
        protected override void processStart() { signal(() => { }); }
        /// <summary>
        /// Copies Done at stop time, so the test can tell whether the 500 ms action queued earlier
        /// had finished when stop ran.
        /// </summary>
        protected override void processStop() { DoneAtStop = Done; }
        protected override bool processException(Exception e_) { return true; }
    }

    [Fact]
    public void ThreadsSurviveFailuresRestartsAndStops()
    {
        var smart = new SignallingThread();
        Assert.True(smart.start().Wait(5000));
        // A throwing action must not block the queue: once it has run, nothing is left waiting.
        smart.signal(() => { throw new InvalidOperationException(); }).Wait(5000);
        Assert.Equal(0, smart.QueueLength);
        smart.signal(() => { Thread.Sleep(500); smart.Done = true; });
        smart.signal(() => { });
        Thread.Sleep(100);
        Assert.True(smart.stop().Wait(5000));
        Assert.True(smart.DoneAtStop);

        var thread = new RecordingThread();
        thread.start().Wait();
        // execute with a throwing action must return rather than hang; it runs on a pool task so a
        // hang only fails the 5-second wait.
        Assert.True(Task.Run(() => thread.execute(() => { throw new InvalidOperationException(); })).Wait(5000));
        thread.stop().Wait();
        thread.start().Wait();
        thread.signal("again");
        // execute returns after the earlier signal is processed, so Seen is complete here and
        // holds only the signal sent after the restart.
        thread.execute(() => { });
        Assert.Equal(new object[] { "again" }, thread.Seen);
        // After abort, stop still completes.
        thread.abort();
        Assert.True(thread.stop().Wait(5000));
    }

    [Fact]
    public void ThreadsRunSignalledWorkInOrderAndStop()
    {
        var order = new List<int>();
        var smart = new SmartThread();
        smart.start().Wait();
        // Each lambda captures its own i, and the list fills as 0..4 only if the actions run in
        // signal order.
        var tasks = Enumerable.Range(0, 5).Select(i => smart.signal(() => order.Add(i))).ToArray();
        Task.WaitAll(tasks);
        smart.stop().Wait();
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
        Assert.False(smart.IsRunning);

        var back = new BackThread();
        order.Clear();
        back.start().Wait();
        Task.WaitAll(Enumerable.Range(0, 5).Select(i => back.signal(() => order.Add(i))).ToArray());
        back.stop().Wait();
        // A signal after stop does not run: its task stays incomplete through 300 ms and 99 never
        // enters the list.
        var late = back.signal(() => order.Add(99));
        Assert.False(late.Wait(300));
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);

        // a failed action fails its task; the worker starts again after it stopped
        Assert.True(back.start().Wait(5000));
        var failed = back.signal(() => { throw new InvalidOperationException(); });
        // The action's exception faults its task, and Wait rethrows it as an AggregateException.
        Assert.Throws<AggregateException>(() => failed.Wait(5000));
        Assert.True(back.stop().Wait(5000));
        Assert.True(back.start().Wait(5000));
        Assert.True(back.signal(() => order.Add(5)).Wait(5000));
        back.stop().Wait();

        var thread = new RecordingThread();
        thread.start().Wait();
        thread.signal("a");
        thread.signal((object)"b");
        thread.execute(() => { });
        thread.stop().Wait();
        Assert.Equal(new object[] { "a", "b" }, thread.Seen);
        // signal returns false once the thread has stopped.
        Assert.False(thread.signal("c"));
    }

    class Expiring : ExpirationQueue<Expiring>.IExpiringItem
    {
        public DateTime ExpirationTime { get; set; }
        public event Action<Expiring> WhenExpirationChanged;
    }

    [Fact]
    public void ExpirationQueueGivesItemWhenItExpires()
    {
        var queue = new ExpirationQueue<Expiring>();
        var later = new Expiring { ExpirationTime = DateTime.UtcNow.AddSeconds(5) };
        var soon = new Expiring { ExpirationTime = DateTime.UtcNow.AddMilliseconds(700) };
        queue.add(later);
        queue.add(soon);
        // The wait does not finish within 300 ms and then yields soon, due at about 700 ms, well
        // before later's 5 seconds.
        var wait = queue.waitForExpiring();
        Assert.False(wait.Wait(300));
        Assert.True(wait.Wait(3000));
        Assert.Same(soon, wait.Result);

        // two items due at the same time both expire
        var same = DateTime.UtcNow.AddMilliseconds(100);
        queue = new ExpirationQueue<Expiring>();
        queue.add(new Expiring { ExpirationTime = same });
        queue.add(new Expiring { ExpirationTime = same });
        // After the first item is taken and removed, the second one with the same time is still
        // given, so equal times do not hide each other.
        queue.remove(queue.waitForExpiring().Result);
        Assert.NotNull(queue.waitForExpiring().Result);
    }

    [Fact]
    public void WaitHandleAsyncWaitsForAll()
    {
        var e1 = new ManualResetEvent(false);
        // e2 is already set, so the combined task depends only on e1.
        var e2 = new ManualResetEvent(true);
        var all = new WaitHandle[] { e1, e2 }.waitAllAsync();
        Assert.False(all.Wait(200));
        e1.Set();
        Assert.True(all.Wait(5000));
    }

    [Fact]
    public void ClockMinutesTicksOnTheMinute()
    {
        var tick = new TaskCompletionSource<DateTime>();
        Action handler = () => tick.TrySetResult(DateTime.Now);
        ClockMinutes.Elapsed += handler;
        // The 62-second limit covers a full minute plus slack, and the tick must come no later
        // than one second past the minute.
        Assert.True(tick.Task.Wait(62000));
        ClockMinutes.Elapsed -= handler;
        Assert.True(tick.Task.Result.Second <= 1);
    }

    [Fact]
    public void UpdaterCopiesNewerFilesOnly()
    {
        // Updater copies into the entry assembly's folder: a small program of its own is built and run there
        var root = Path.Combine(Path.GetTempPath(), "rallavio-upd-" + Guid.NewGuid());
        string target = Path.Combine(root, "app"), source = Path.Combine(root, "src");
        Directory.CreateDirectory(target);
        Directory.CreateDirectory(source);
        var rallavioDll = Path.Combine(target, "rallavio.dll");
        // The program's folder holds rallavio.dll, and the source folder gets an older file of
        // that name.
        File.Copy(typeof(ext).Assembly.Location, rallavioDll);
        var build = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters(new[] { rallavioDll, "System.Core.dll" }, Path.Combine(target, "upd.exe")) { GenerateExecutable = true },
            "class P { static void Main(string[] a) { System.Console.Write(new rallavio.utils.Updater { SourceDir = a[0] }.update().Result); } }");
        Assert.Empty(build.Errors);

        // probe.dll exists only in the source, so it must be copied. The source's rallavio.dll is
        // dated 2000, older than the one in the target, so it must not replace it.
        File.WriteAllText(Path.Combine(source, "probe.dll"), "new");
        File.WriteAllText(Path.Combine(source, "rallavio.dll"), "old");
        File.SetLastWriteTimeUtc(Path.Combine(source, "rallavio.dll"), new DateTime(2000, 1, 1));
        var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(target, "upd.exe")}\" \"{source}\"") { UseShellExecute = false, RedirectStandardOutput = true });
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();

        // update() printed True, probe.dll holds the new text, and rallavio.dll is still the
        // assembly rather than "old".
        Assert.Equal("True", output);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "probe.dll")));
        Assert.NotEqual("old", File.ReadAllText(rallavioDll));
        Directory.Delete(root, true);
    }

    [Fact]
    public void CryptoRoundTrip()
    {
        // The ciphertext differs from the text and deciphers back to it.
        var sCipher = crypto.encipher("секрет");
        Assert.NotEqual("секрет", sCipher);
        Assert.Equal("секрет", crypto.decipher(sCipher));
    }
}
