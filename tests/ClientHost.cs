/*
 * Sets up a throwaway test bed in a new temporary folder. The server folder holds server.xml,
 * units.xml, resources.xml and the files the server hands out. The client folder holds copied
 * binaries and a settings file. The server runs under mono and the client under mono-service, and
 * the stdout and stderr lines of both go into one shared list. WaitFor scans that list forward
 * with a read cursor, so each matched line is used up once, and Unread returns what is left. Tests
 * write units and resources before Start and can rewrite units.xml while both run; Dispose stops
 * the client, then the server, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;
using rallavio;
using rallavio.aip;
using rallavio.unitman;

/// <summary>
/// UnitManClient as its users run it (mono-service, in a folder of its own with its settings file)
/// beside the stand-in server, on loopback; the server's printout is collected.
/// </summary>
public sealed class ClientHost : IDisposable
{
    /// <summary>
    /// Tests use this GUID for the client's own unit entry in units.xml.
    /// </summary>
    public static readonly Guid ClientGuid = new Guid("00000102-0000-0000-0000-000000000501");
    /// <summary>
    /// A new GUID per instance gives each host a folder of its own.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "unitman-" + Guid.NewGuid());
    public string ServerDir => Path.Combine(Root, "server");
    public string ClientDir => Path.Combine(Root, "client");
    public string SettingsPath => Path.Combine(ClientDir, "UnitManClient.settings.xml");
    readonly int _nPort;
    /// <summary>
    /// Holds every output line of both processes in arrival order; access is guarded by locking the
    /// list itself.
    /// </summary>
    readonly List<string> _lines = new List<string>();
    /// <summary>
    /// Index of the first line WaitFor has not yet passed over.
    /// </summary>
    int _nRead;
    Process _server, _client;

    public ClientHost(int nPort_, string sAnnounceTarget_ = "")
    {
        _nPort = nPort_;
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(ServerDir, "files"));
        Directory.CreateDirectory(ClientDir);
        // Copies the product assemblies and the client executable from the test's output folder
        // into the client folder, skipping any name containing "tests" that the rallavio*.dll
        // pattern would also match.
        foreach (var file in Directory.GetFiles(bin, "rallavio*.dll").Concat(new[] { "aip.dll", "System.Threading.Tasks.Dataflow.dll", "System.Management.dll", "UnitManClient.exe" }.Select(f => Path.Combine(bin, f))))
            if (!Path.GetFileName(file).Contains("tests"))
                File.Copy(file, Path.Combine(ClientDir, Path.GetFileName(file)));
        // The server's files folder supplies both the sample unit and a copy of the client
        // executable.
        File.Copy(Path.Combine(bin, "SampleUnit.dll"), Path.Combine(ServerDir, "files", "SampleUnit.dll"));
        File.Copy(Path.Combine(bin, "UnitManClient.exe"), Path.Combine(ServerDir, "files", "UnitManClient.exe"));
        // The server listens on nPort_ + 1 and expects the client on nPort_, so 17400 gives 17401
        // for the server; AnnounceTarget is written as given, empty by default.
        new XElement("ServerSettings", new XAttribute("Address", "127.0.0.1"), new XAttribute("Port", nPort_ + 1),
            new XAttribute("ClientAddress", "127.0.0.1"), new XAttribute("ClientPort", nPort_), new XAttribute("AnnounceTarget", sAnnounceTarget_))
            .Save(Path.Combine(ServerDir, "server.xml"));
        // Default resources.xml asks only for the OS version; tests may overwrite it before Start.
        Resources(new Resource(new[] { new ResourceParameter { Name = ResourceParameters.OsVersion } }) { Name = rallavio.unitman.Resources.OS });
        WriteSettings();
    }

    public static UnitInfo Sample(int nInstance_, UnitModes mode_ = UnitModes.Active, string sPeer_ = null)
    {
        var unit = new UnitInfo { Type = 100, Class = InfoClass.AIPTester, Name = "Sample" + nInstance_, GUID = SampleGuid(nInstance_), Mode = mode_, UnitFileId = 1, AssemblyType = RallavioAssemblyTypes.User,
            ConfigStr = sPeer_ == null ? null : new XElement("Config", new XAttribute("Peer", sPeer_)).ToString() };
        unit.Files.Add(new UnitFileInfo { Id = 1, Name = "SampleUnit.dll", FileVersion = new Version(1, 0, 0, 0), AssemblyType = RallavioAssemblyTypes.User });
        return unit;
    }

    /// <summary>
    /// The instance fills the last GUID group as 12 hex digits: 1 gives a last group of
    /// 000000000001, 10 gives 00000000000a.
    /// </summary>
    public static Guid SampleGuid(int nInstance_) => new Guid($"000064c8-0000-0000-0000-{nInstance_:x12}");

    public void Units(params UnitInfo[] units_)
    {
        var path = Path.Combine(ServerDir, "units.xml");
        using (var stream = File.Create(path))
            new XmlSerializer(typeof(List<UnitInfo>)).Serialize(stream, units_.ToList());
        // Stamps the write time only after the stream is closed and serialization has finished.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
    }

    public void Resources(params Resource[] resources_)
    {
        using (var stream = File.Create(Path.Combine(ServerDir, "resources.xml")))
            new XmlSerializer(typeof(List<Resource>)).Serialize(stream, resources_.ToList());
    }

    public void WriteSettings(bool bSuppressDowngrade_ = false)
    {
        // The client listens on _nPort, reaches the server on _nPort + 1 and writes a trace log;
        // the whole file is replaced, so anything the client saved there earlier, such as unit
        // GUIDs or IsOrphan, is lost.
        new XElement("UnitManClient", new XElement("AIPport", _nPort), new XElement("ServerAddress", "127.0.0.1"), new XElement("ServerPort", _nPort + 1),
            new XElement("StartDelay", 100), new XElement("SuppressDowngrade", bSuppressDowngrade_ ? "true" : "false"), new XElement("TraceLog", "true")).Save(SettingsPath);
    }

    /// <summary>
    /// Reloaded from disk on every access, so it shows what the client last saved.
    /// </summary>
    public XElement Settings => XElement.Load(SettingsPath);

    Process start(string sFile_, string sArgs_, string sDir_)
    {
        var process = Process.Start(new ProcessStartInfo(sFile_, sArgs_) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = sDir_ });
        // The handlers run on other threads, hence the lock; a null Data marks the end of a stream
        // and is not stored.
        DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public void StartServer()
    {
        // The server gets its folder as its only argument and also runs in it.
        _server = start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnitManServer.exe")}\" \"{ServerDir}\"", ServerDir);
    }

    /// <summary>The server, and once it runs, the client.</summary>
    public void Start()
    {
        StartServer();
        // The client starts only after the server has printed its startup line, so the server is
        // already running when the client first tries to connect.
        WaitFor(10, "stand-in server");
        StartClient();
    }

    public void StopServer()
    {
        // Waits after the kill so a following StartServer does not overlap the old process.
        if (_server != null && !_server.HasExited) { _server.Kill(); _server.WaitForExit(); }
    }

    public void StartClient()
    {
        // OnStop ends the process before mono-service removes its lock file
        File.Delete(Path.Combine(Root, "client.lock"));
        // --no-daemon keeps mono-service in the foreground so its output can be read, -l names the
        // lock file and -d the working folder.
        _client = start("mono-service", $"--no-daemon -l:\"{Path.Combine(Root, "client.lock")}\" -d:\"{ClientDir}\" UnitManClient.exe", ClientDir);
    }

    /// <summary>Stops the service as the system does: SIGTERM.</summary>
    public void StopClient()
    {
        if (_client == null || _client.HasExited) return;
        // The kill command is waited for first, then the service gets up to 30 seconds to exit, or
        // the test fails.
        Process.Start("kill", "-TERM " + _client.Id).WaitForExit();
        Assert.True(_client.WaitForExit(30000), "the service did not stop");
    }

    /// <summary>The next printed line (after the last one found) that contains all the parts.</summary>
    public string WaitFor(int nSeconds_, params string[] parts_)
    {
        // Polls every 100 ms from _nRead; a match moves _nRead past it, and lines scanned without
        // a match are passed over for good, so later calls only see later lines.
        var until = DateTime.UtcNow.AddSeconds(nSeconds_);
        while (DateTime.UtcNow < until)
        {
            lock (_lines)
                for (; _nRead < _lines.Count; _nRead++)
                    if (parts_.All(p => _lines[_nRead].Contains(p)))
                        return _lines[_nRead++];
            Thread.Sleep(100);
        }
        // On timeout the failure lists every line collected so far.
        lock (_lines)
            throw new Xunit.Sdk.XunitException($"no line with {string.Join(" + ", parts_)}:\n" + string.Join("\n", _lines));
    }

    /// <summary>The printed lines not yet looked at.</summary>
    public string[] Unread()
    {
        // Reads from the cursor without moving it.
        lock (_lines) return _lines.Skip(_nRead).ToArray();
    }

    /// <summary>
    /// Joins every UnitManClient* file in the client's Log folder; Directory.GetFiles throws if
    /// that folder does not exist yet.
    /// </summary>
    public string ClientLog => string.Join("\n", Directory.GetFiles(Path.Combine(ClientDir, "Log"), "UnitManClient*").Select(File.ReadAllText));

    public string UnitLog(Guid unit_)
    {
        // No matching file gives an empty string, and more than one makes SingleOrDefault throw.
        var file = Directory.GetFiles(Path.Combine(ClientDir, "Log"), "*Unit_" + unit_ + "_*").SingleOrDefault();
        return file == null ? "" : File.ReadAllText(file);
    }

    public void WaitForUnitLog(Guid unit_, string sText_, int nSeconds_ = 20, int nTimes_ = 1)
    {
        var until = DateTime.UtcNow.AddSeconds(nSeconds_);
        // Counts every log line containing the text, including lines written before the call, and
        // rereads the whole file on each 100 ms pass.
        while (UnitLog(unit_).Split('\n').Count(l => l.Contains(sText_)) < nTimes_)
        {
            if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException($"unit {unit_} did not log '{sText_}':\n{UnitLog(unit_)}\n{ClientLog}");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // A failed stop of the client is ignored so the server is still stopped and the folder
        // still removed.
        try { StopClient(); } catch { }
        StopServer();
        try { Directory.Delete(Root, true); } catch { }
    }
}
