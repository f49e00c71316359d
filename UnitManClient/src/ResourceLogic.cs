/*
 * Collects hardware and software descriptions of the host and reports them to the server.
 * ResourceLogic runs on a SmartThread. On start it signals Connect, which builds an identifier
 * from OS, CPU, disk, network, framework and service data and connects the unit, and then
 * Monitoring, which repeats on a Program.MonitoringDelay timer. When the server requests
 * resources, ResourcesRequested splits them into static parameters, sent once, and dynamic ones,
 * remembered for later Monitoring passes. ResourceManager answers each query from WMI, the
 * registry, short benchmarks or its own background CPU sampler, and Normalize formats values with
 * scaled units.
 */
using rallavio;
using rallavio.unitman;
using rallavio.unitman.message;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace rallavio.unitman.client
{
    class ResourceLogic : utils.SmartThread
    {
        /// <summary>
        /// Static, so every ResourceLogic shares it. Cancelling it in processStop ends the
        /// Monitoring reschedule chain, and it is also handed to the ResourceManager sampler task.
        /// Once cancelled it stays cancelled.
        /// </summary>
        static readonly CancellationTokenSource _token = new CancellationTokenSource();
        /// <summary>
        /// Null until the first resource request, and Monitoring sends nothing while it is null. It
        /// holds a deferred LINQ query over the requested list, so each Monitoring pass re-runs it
        /// and makes fresh clones that carry only the dynamic parameters.
        /// </summary>
        IEnumerable<Resource> _resourcesMonitoring;

        /// <summary>
        /// The Program.MonitoringDelay window (60 s) makes the sampler keep at most 60 one-second CPU
        /// readings per queue, so the reported loads are one-minute averages.
        /// </summary>
        readonly ResourceManager _resourceManager = new ResourceManager(Program.MonitoringDelay, _token);
        public ResourceLogic() : base(false, true)
        {
            // Forwards each resource request from the unit through signal to ResourcesRequested.
            Program.Unit.WhenResourcesRequested += x => signal<IEnumerable<Resource>>(ResourcesRequested, x);
        }

        protected override void processStart()
        {
            // Connect is signalled before Monitoring. Unless a request has already arrived,
            // _resourcesMonitoring is still null, so the first Monitoring pass only schedules the
            // next one.
            Task.Factory.StartNew(() =>
            {
                signal(Connect);
                signal(Monitoring);
            }, TaskCreationOptions.PreferFairness);
        }
        protected override void processStop()
        {
            // Cancelling the shared token cancels the pending Task.Delay and its continuation in
            // Monitoring, so no further pass is scheduled.
            _token.Cancel();
        }
        protected override bool processException(Exception exc_)
        {
            // Waits until the exception has been logged before returning true to the base thread.
            Program.CatchException(exc_).Wait();
            return true;
        }
        /// <summary>
        /// формирует сообщение с описанием статических ресурсов
        /// </summary>
        /// <param name="resources_"></param>
        void ResourcesRequested(IEnumerable<Resource> resources_)
        {
            Program.LogMethod();

            try
            {
                // A resource with both kinds of parameters ends up in both sets. For example, one
                // static and two dynamic parameters give a static clone holding the one and a
                // monitored clone holding the two. A resource with no parameters ends up in
                // neither.
                List<Resource> dtoResources = new List<Resource>();

                // статические ресурсы - ресурсы без динамических параметров
                // динамические - состоящие целиком из динамических параметров

                // статические = resources минус динамические
                var resStatic = from r in resources_
                                where r.Parameters.Any(p => !p.IsDynamic)
                                select r.Clone(from p in r.Parameters where !p.IsDynamic select p);
                // динамические = resources минус статические

                _resourcesMonitoring = from r in resources_
                                       where r.Parameters.Any(p => p.IsDynamic)
                                       select r.Clone(from p in r.Parameters where p.IsDynamic select p);

                // Only resources with at least one static parameter are queried here. Each one may
                // expand to several entries, such as one per disk, adapter, core or service, and
                // manual resources or failures add nothing.
                foreach (var r in resStatic)
                    dtoResources.AddRange(_resourceManager.GetResourceInfo(r));

                Program.Log("отправка статических ресурсов");
                Program.Unit.SendServer(UnitmanMessages.sendResources, dtoResources);
            }
            catch (Exception exc_)
            {
                // The exception is logged without waiting, and since it is thrown before the send,
                // no list goes out for this request.
                Program.CatchException(exc_);
            }
        }
        void Monitoring()
        {
            // Nothing is sent until the server has named the dynamic parameters it wants.
            if (_resourcesMonitoring != null)
            {
                try
                {
                    List<Resource> dtoResources = new List<Resource>();

                    // Enumerating the deferred query here means CPU loads are read from the
                    // sampler queues at this moment.
                    foreach (var r in _resourcesMonitoring)
                        dtoResources.AddRange(_resourceManager.GetResourceInfo(r));
                    Program.Log("отправка динамических ресурсов");
                    Program.Unit.SendServer(UnitmanMessages.sendResources, dtoResources);
                }
                catch (Exception exc)
                {
                    Program.CatchException(exc);
                }

            }
            // Reschedules itself after MonitoringDelay milliseconds whether or not the send
            // succeeded. The continuation uses the same token, so cancellation stops the chain.
            // The task is not awaited.
            var t = Task.Delay(Program.MonitoringDelay, _token.Token).ContinueWith(x => signal(Monitoring), _token.Token);
        }

        /// <summary>
        /// If collecting or hashing throws, the error is only logged, and Program.Unit.Connect is
        /// not called.
        /// </summary>
        void Connect()
        {
            Program.LogMethod();
            try
            {
                List<Resource> resources = new List<Resource>();

                // Each probe asks for one identifying parameter of one resource kind. A single
                // probe may return several entries, for example one per logical disk or per CPU
                // instance.
                resources.Add(SingleParameterResource(Resources.OS, ResourceParameters.OsVersion));
                resources.Add(SingleParameterResource(Resources.CPU, ResourceParameters.CpuProcName));
                resources.Add(SingleParameterResource(Resources.HDD, ResourceParameters.DriveCaption));
                resources.Add(SingleParameterResource(Resources.Network, ResourceParameters.Description));
                resources.Add(SingleParameterResource(Resources.NetFramework, ResourceParameters.FrameworkVersion));
                resources.Add(SingleParameterResource(Resources.Software, ResourceParameters.ServiceName));

                // Concatenates the first parameter value of every returned entry, in order, and
                // hashes the result into Apid. For example, entries with values X and Y hash the
                // string XY. A null entry adds nothing. Apid is assigned before Connect is called.
                Program.Unit.Apid = rallavio.ext.hash(resources.SelectMany(r => _resourceManager.GetResourceInfo(r)).Aggregate("", (seq, next) => seq += next == null ? "" : $"{next.Parameters[0].Value}"));
                Program.Unit.Connect();
            }
            catch (Exception exc)
            {
                Program.CatchException(exc);
            }

        }
        /// <summary>
        /// Builds a resource carrying one parameter that has only its Name set; GetResourceInfo
        /// fills in the value later.
        /// </summary>
        Resource SingleParameterResource(Resources resName, ResourceParameters parName)
        {
            return new Resource(new ResourceParameter[]
            {
                new ResourceParameter() { Name = parName },
            })
            { Name = resName };
        }
    }

    /// <summary>
    /// Answers a query for a Resource template with filled clones of it. It also keeps a rolling
    /// window of one-per-second CPU readings for each logical processor and for the current
    /// process, which GetResourceInfo and FillParameters read under _cpuLocker.
    /// </summary>
    class ResourceManager
    {
        /// <summary>
        /// One queue of percent readings per Processor Information counter instance, keyed by
        /// instance name. The keys are fixed at construction; only the queue contents change.
        /// </summary>
        Dictionary<string, Queue<float>> _dicCPUs = new Dictionary<string, Queue<float>>();
        /// <summary>
        /// Readings of this process's CPU use, already divided by the processor count.
        /// </summary>
        Queue<float> _processCpu = new Queue<float>();
        object _cpuLocker = new object();
        public ResourceManager(int nMonitorInterval_, CancellationTokenSource token_ = null)
        {
            // Instances are added in sorted name order. Aggregate instances that the category
            // reports, such as _Total, get queues too.
            foreach (string instance in new PerformanceCounterCategory("Processor Information").GetInstanceNames().OrderBy(s => s))
            {
                _dicCPUs.Add(instance, new Queue<float>());
            }
            Task.Factory.StartNew(o =>
            {
                int nCounterDelay = 1000;
                Dictionary<string, PerformanceCounter> dicCPUcounters = _dicCPUs.Keys.ToDictionary(inst => inst, inst => new PerformanceCounter("Processor Information", "% Processor Time", inst, true));
                PerformanceCounter processCounter = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName, true);

                // The first NextValue of a rate counter has no earlier sample to compare against,
                // so these calls only prime the counters. The one-second sleep gives the first
                // real reading a full interval.
                dicCPUcounters.Values.ToList().ForEach(c => c.NextValue());
                processCounter.NextValue();

                Thread.Sleep(nCounterDelay);

                while (true)
                {
                    lock (_cpuLocker)
                    {
                        _dicCPUs.Values.ToList().ForEach(c =>
                        {
                            // Each queue is trimmed below nMonitorInterval_/1000 before adding, so
                            // it holds at most that many readings. For example, an interval of
                            // 5000 ms keeps the last 5 one-second readings.
                            while (c.Count >= nMonitorInterval_ / nCounterDelay)
                                c.Dequeue();
                        });

                        while (_processCpu.Count >= nMonitorInterval_ / nCounterDelay)
                            _processCpu.Dequeue();

                        _dicCPUs.Keys.ToList().ForEach(c => _dicCPUs[c].Enqueue(dicCPUcounters[c].NextValue()));
                        // The Process counter adds up time across all cores, so dividing by
                        // Environment.ProcessorCount turns it into a share of the whole machine.
                        // For example, 200 on 8 processors is stored as 25.
                        _processCpu.Enqueue(processCounter.NextValue() / Environment.ProcessorCount);
                    }
                    Thread.Sleep(nCounterDelay);
                }
            }, token_.Token);
        }

        /// <summary>
        /// Получает одно описание ресурса в зависимости от типа ресурса
        /// </summary>
        /// <param name="resource_"></param>
        /// <returns>Если ресурс не найден, возвращает пустой список</returns>
        public List<Resource> GetResourceInfo(Resource resource_)
        {
            // Any exception below discards everything gathered so far and returns an empty list,
            // the same result as a manual resource.
            try
            {
                // Every branch adds clones of resource_, never resource_ itself, with Instance and
                // parameter values filled in.
                List<Resource> res = new List<Resource>();
                // если ресурс - ручной, не обрабатываем его
                if (ResourceUsageAttribute.Get<Resources>(resource_.Name) != null &&
                    ResourceUsageAttribute.Get<Resources>(resource_.Name).IsManual)
                    return res;

                // если ресурс - SQL Server
                if (resource_.Name == Resources.Software)
                {
                    // Each SQL Server installation has a child namespace here whose name begins
                    // with ComputerManagement, and every such namespace is queried.
                    string scope = @"root\Microsoft\SqlServer";

                    var objs = new ManagementClass(new ManagementScope(scope), new ManagementPath("__namespace"), null).GetInstances();
                    foreach (var o in objs)
                    {
                        if (o["Name"].ToString().StartsWith("ComputerManagement"))
                        {
                            // Only rows with SQLServiceType 1 are read. Each row carries one
                            // property of one service.
                            using (var searcher = new ManagementObjectSearcher(scope + @"\" + o["Name"].ToString(), "select * from SqlServiceAdvancedProperty where SQLServiceType = 1"))
                            {
                                var search = searcher.Get();

                                if (search.Count > 0)
                                {
                                    Resource current = resource_.Clone();

                                    string serviceName = string.Empty;
                                    foreach (var obj in search)
                                    {
                                        // Rows are grouped by ServiceName in arrival order: a
                                        // change of name closes the current clone and starts a new
                                        // one. For example, rows for services A, A, B give two
                                        // resources, while rows A, B, A give three.
                                        if (!string.IsNullOrEmpty(serviceName) && obj["ServiceName"].ToString() != serviceName)
                                        {
                                            res.Add(current);
                                            current = resource_.Clone();
                                        }
                                        current.Instance = serviceName = obj["ServiceName"].ToString();

                                        // A row fills the template parameter whose WmiSource
                                        // matches its PropertyName, ignoring case, and rows with
                                        // no match change nothing. PropertyValueType 0 takes
                                        // PropertyStrValue; any other type takes PropertyNumValue.
                                        var par = current.Parameters.FirstOrDefault(p => string.Compare(SourceAttribute.Get<ResourceParameters>(p.Name).WmiSource, obj["PropertyName"].ToString(), true) == 0);
                                        if (par != null)
                                            par.Value = (uint)obj["PropertyValueType"] == 0 ? obj["PropertyStrValue"] : obj["PropertyNumValue"];
                                    }
                                    // The last group is added after the loop.
                                    res.Add(current);
                                }
                            }
                        }
                    }
                }
                else if (resource_.Name == Resources.Framework)
                {
                    // Each subkey under NDP whose name starts with v is one framework line. Keys
                    // whose default value is deprecated are skipped.
                    RegistryKey regNetFramework = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
                    foreach (string subKeyFw in regNetFramework.GetSubKeyNames())
                    {
                        if (subKeyFw.StartsWith("v", StringComparison.InvariantCultureIgnoreCase) &&
                            subKeyFw.Length > 1 && (string)regNetFramework.OpenSubKey(subKeyFw).GetValue(string.Empty) != "deprecated")
                        {
                            Version ver1;
                            // A Version value directly on the key gives one entry named after the
                            // key. Otherwise, each child key with a parseable Version gives one
                            // entry named key and child, for example v4 Full.
                            if (Version.TryParse((string)regNetFramework.OpenSubKey(subKeyFw).GetValue("Version"), out ver1))
                            {
                                res.Add(FillFrameworkParameters(resource_, subKeyFw, ver1));
                            }
                            else
                            {
                                RegistryKey subRegVer = regNetFramework.OpenSubKey(subKeyFw);
                                foreach (string subKeyVer in subRegVer.GetSubKeyNames())
                                {
                                    if (Version.TryParse((string)subRegVer.OpenSubKey(subKeyVer).GetValue("Version"), out ver1))
                                    {
                                        res.Add(FillFrameworkParameters(resource_, subKeyFw + " " + subKeyVer, ver1));
                                    }
                                }
                            }
                        }
                    }
                }
                else if (resource_.Name == Resources.CPU)
                {
                    // One clone per processor instance known to the sampler.
                    foreach (string instance in _dicCPUs.Keys)
                    {
                        Resource current = resource_.Clone();
                        current.Instance = instance;
                        foreach (var par in current.Parameters)
                        {
                            switch (par.Name)
                            {
                                case ResourceParameters.CpuCoreLoadPercent:
                                    lock (_cpuLocker)
                                    {
                                        // Averages the instance's queued readings under the lock.
                                        // For example, readings 10, 20 and 60 give 30, and an
                                        // empty queue gives 0.
                                        par.Value = _dicCPUs[instance].Count == 0 ? 0f : (_dicCPUs[instance].Sum(c => c)) / _dicCPUs[instance].Count;
                                    }
                                    break;
                                case ResourceParameters.CpuProcName:
                                    par.Value = instance;
                                    break;
                                default:
                                    break;
                            }
                        }
                        res.Add(current);
                    }
                }
                else
                {
                    Resource current = resource_.Clone();

                    // Process-sourced parameters are filled with no WMI object. FillParameters
                    // logs any one it cannot fill and moves on.
                    FillParameters(null, current.Parameters.Where(p => SourceAttribute.Get<ResourceParameters>(p.Name).Source == SourceTypes.process));

                    // When every parameter is process-sourced, no WMI query is made and the single
                    // clone is returned.
                    if (current.Parameters.Any(p => SourceAttribute.Get<ResourceParameters>(p.Name).Source != SourceTypes.process))
                    {
                        // Narrows the WMI query: this process's name for AppMemory, DriveType 3
                        // for HDD, IP-enabled adapters for Network, and a name prefix for
                        // Framework. Other kinds query the whole class.
                        string whereCondition = string.Empty;
                        switch (current.Name)
                        {
                            case Resources.AppMemory:
                                whereCondition = $"where Name='{Process.GetCurrentProcess().ProcessName}'";
                                break;
                            case Resources.HDD:
                                whereCondition = "where DriveType=3";
                                break;
                            case Resources.Network:
                                whereCondition = "where IPEnabled=True";
                                break;
                            case Resources.Framework:
                                whereCondition = "where Name like 'Microsoft .Net%'";
                                break;
                        }

                        // Each resource kind names both a WMI class and a separate WMI performance
                        // class for its performance data.
                        string perfClass = SourceAttribute.Get<Resources>(resource_.Name).WmiPerfSource;
                        using (var searcher = new ManagementObjectSearcher($"select * from {SourceAttribute.Get<Resources>(resource_.Name).WmiSource} {whereCondition}"))
                        {
                            foreach (var obj in searcher.Get())
                            {
                                // Each WMI object gets its own clone, which already carries the
                                // process-sourced values.
                                Resource curr = current.Clone();

                                FillParameters(obj, curr.Parameters.Where(p => SourceAttribute.Get<ResourceParameters>(p.Name).Source == SourceTypes.wmi));
                                if (curr.Parameters.Any(p => SourceAttribute.Get<ResourceParameters>(p.Name).Source == SourceTypes.wmiperf))
                                {
                                    // The performance row is matched by name suffix: the adapter
                                    // description for Network, the drive caption otherwise, and no
                                    // filter for RAM. Only the first matching row is used.
                                    var wmiPerfCondVal = curr.Name == Resources.Network ? obj[SourceAttribute.Get<ResourceParameters>(ResourceParameters.Description).WmiSource] : obj[SourceAttribute.Get<ResourceParameters>(ResourceParameters.DriveCaption).WmiSource];
                                    string wmiPerfCondition = curr.Name == Resources.RAM ? string.Empty : $"where Name like '%{wmiPerfCondVal}'";
                                    using (ManagementObjectSearcher wmiPerfSearcher = new ManagementObjectSearcher($"select * from {perfClass} {wmiPerfCondition}"))
                                    {
                                        var wmiPerfObjects = wmiPerfSearcher.Get().GetEnumerator();
                                        if (wmiPerfObjects.MoveNext())
                                            FillParameters(wmiPerfObjects.Current, curr.Parameters.Where(p => SourceAttribute.Get<ResourceParameters>(p.Name).Source == SourceTypes.wmiperf));
                                    }
                                }
                                // заполняем bench
                                foreach (var par in curr.Parameters.Where(p => SourceAttribute.Get<ResourceParameters>(p.Name).Source == SourceTypes.bench))
                                {
                                    // Only the HDD benchmark needs a target, which is the object's
                                    // device id; other kinds pass null.
                                    object dest = null;
                                    switch (curr.Name)
                                    {
                                        case Resources.HDD:
                                            dest = GetWMIValue(obj, ResourceParameters.DeviceId);
                                            break;
                                    }
                                    par.Value = GetBenchmarkValue(curr.Name, dest);
                                }

                                // заполняем instance
                                object instance = null;
                                // The entry's Instance is set from a distinguishing WMI property.
                                // Kinds not listed here keep the template's Instance.
                                switch (curr.Name)
                                {
                                    case Resources.OS:
                                        instance = GetWMIValue(obj, ResourceParameters.CpuProcName);
                                        break;
                                    case Resources.Network:
                                        instance = GetWMIValue(obj, ResourceParameters.Description);
                                        break;
                                    case Resources.HDD:
                                        instance = GetWMIValue(obj, ResourceParameters.DriveCaption);
                                        break;
                                    case Resources.Software:
                                        instance = GetWMIValue(obj, ResourceParameters.ServiceName);
                                        break;
                                    default:
                                        break;
                                }
                                if (instance != null)
                                    curr.Instance = instance.ToString();

                                // Adapters whose instance name contains virtual, in any letter
                                // case, are left out of the result.
                                if (curr.Name == Resources.Network && curr.Instance != null && curr.Instance.ToUpper().Contains("VIRTUAL"))
                                    continue;

                                res.Add(curr);
                            }
                        }
                    }
                    else
                        res.Add(current);
                }
                return res;
            }
            catch (Exception)
            {
                // если что-то пошло не так
                return new List<Resource>();
            }
        }

        /// <summary>
        /// Sets each parameter from source_, converting some of them. The three percent cases
        /// report the used share: for example, 2 available of 8 gives 100 - 25 = 75. A failure on
        /// one parameter is logged and leaves its value unchanged, and the remaining parameters are
        /// still filled.
        /// </summary>
        private void FillParameters(ManagementBaseObject source_, IEnumerable<ResourceParameter> pars_)
        {
            foreach (var p in pars_)
            {
                try
                {
                    switch (p.Name)
                    {
                        case ResourceParameters.MemAvailablePercent:
                            p.Value = 100 - Convert.ToDouble(GetWMIValue(source_, ResourceParameters.MemAvailable)) * 100.0 / Convert.ToDouble(GetWMIValue(source_, ResourceParameters.MemLimit));
                            break;
                        case ResourceParameters.SwapAvailablePercent:
                            p.Value = 100 - Convert.ToDouble(GetWMIValue(source_, ResourceParameters.SwapAvailable)) * 100.0 / Convert.ToDouble(GetWMIValue(source_, ResourceParameters.SwapLimit));
                            break;
                        case ResourceParameters.ProcActivity:
                            // Each of the three values must be a boxed UInt64 for its cast to
                            // succeed; otherwise this parameter fails and is logged.
                            p.Value = (UInt64)GetWMIValue(source_, ResourceParameters.Lock) +
                                      (UInt64)GetWMIValue(source_, ResourceParameters.Local) +
                                      (UInt64)GetWMIValue(source_, ResourceParameters.Listen);
                            break;
                        case ResourceParameters.CpuCoreFrequencyActualGHz:
                                // Divides by 1000, so 2400 becomes 2.4.
                                p.Value = Convert.ToDouble(GetWMIValue(source_, ResourceParameters.CpuCoreFrequencyActual)) / 1000.0;
                            break;
                        case ResourceParameters.FsAvailablePercent:
                            p.Value = 100 - Convert.ToDouble(GetWMIValue(source_, ResourceParameters.FreeSpace)) * 100.0 / Convert.ToDouble(GetWMIValue(source_, ResourceParameters.Size));
                            break;
                        case ResourceParameters.IPv4Address:
                            p.Value = GetWMIValue(source_, p.Name);
                            // Array-valued addresses keep only the entries without a colon, which
                            // drops IPv6 addresses.
                            if (p.Value is string[])
                                p.Value = ((string[])p.Value).Where(s => !s.Contains(":")).ToArray();
                            break;
                        case ResourceParameters.AppCpu:
                            lock (_cpuLocker)
                            {
                                // Average of the process CPU window, or 0 before the first sample.
                                p.Value = _processCpu.Count == 0 ? 0f : _processCpu.Sum(c => c) / _processCpu.Count;
                            }
                            break;
                        default:
                            p.Value = GetWMIValue(source_, p.Name);
                            break;
                    }
                }
                catch (Exception exc)
                {
                    Program.CatchException(exc);
                }
            }
        }

        /// <summary>
        /// Maps the parameter to its WMI property name through SourceAttribute and returns that
        /// property's value, or null when the lookup yields null.
        /// </summary>
        private object GetWMIValue(ManagementBaseObject source_, ResourceParameters par_)
        {
            var wmiProp = source_.Properties[SourceAttribute.Get<ResourceParameters>(par_).WmiSource];
            return wmiProp == null ? null : wmiProp.Value;
        }

        /// <summary>
        /// Clones the template and sets its Instance to name_. When the parameters are present, it
        /// also sets DriveCaption to the same name and FrameworkVersion to the parsed version.
        /// </summary>
        Resource FillFrameworkParameters(Resource res_, string name_, Version ver_)
        {
            Resource res = res_.Clone();

            res.Instance = name_;

            if (res.Parameters.Any(p => p.Name == ResourceParameters.DriveCaption))
                res.Parameters.First(p => p.Name == ResourceParameters.DriveCaption).Value = name_;

            if (res.Parameters.Any(p => p.Name == ResourceParameters.FrameworkVersion))
                res.Parameters.First(p => p.Name == ResourceParameters.FrameworkVersion).Value = ver_;

            return res;
        }

        /// <summary>
        /// Counts how many work units fit into about one second. For OS, a unit is a random
        /// 520-character string stored in two dictionaries; for HDD, it is a rewrite of a 1 MiB
        /// temporary file. Other kinds return 0. After an exception, the count reached so far is
        /// logged and returned.
        /// </summary>
        int GetBenchmarkValue(Resources res_, object destination_ = null)
        {
            DateTime started;
            int iter = 0;
            try
            {
                if (res_ == Resources.OS)
                {
                    Random rnd = new Random();
                    char[] chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
                    Dictionary<int, string> dic1 = new Dictionary<int, string>();
                    Dictionary<string, int> dic2 = new Dictionary<string, int>();
                    started = DateTime.Now;
                    // Seconds is the whole-seconds part of the elapsed span, which stays below 1
                    // during the first second.
                    while ((DateTime.Now - started).Seconds < 1)
                    {
                        int intStr = rnd.Next();
                        string str = new string(Enumerable.Repeat(chars, chars.Length * 10).Select(s => s[rnd.Next(s.Length)]).ToArray());
                        dic1[intStr] = str;
                        dic2[str] = intStr;
                        // Keeps the count from passing Int32.MaxValue.
                        if (iter < Int32.MaxValue)
                            iter++;
                    }
                }
                else if (res_ == Resources.HDD)
                {
                    // создание списка------------------
                    string meg = new string('0', 1048576);
                    // Uses the temp folder when it lies on the target drive, otherwise the drive
                    // root. For example, destination D: with the temp folder on C: writes under
                    // D:\.
                    string dir = Path.GetTempPath().StartsWith(destination_.ToString()) ? Path.GetTempPath() : destination_.ToString() + @"\";
                    string tmppath = Path.Combine(dir, Path.GetRandomFileName());

                    started = DateTime.Now;
                    while ((DateTime.Now - started).Seconds < 1)
                    {
                        // Each pass overwrites the same file with the 1,048,576-character string
                        // and closes it, so one iteration is one full rewrite.
                        StreamWriter writer = new StreamWriter(tmppath, false, Encoding.Default, meg.Length);
                        writer.Write(meg);
                        writer.Flush();
                        writer.Close();
                        iter++;
                    }
                    // The file is removed only when the loop ends without an exception.
                    File.Delete(tmppath);

                }
            }
            catch (Exception exc)
            {
                Program.CatchException(exc);
            }
            return iter;
        }

        /// <summary>
        /// Formats a value with its unit. It divides by 1024, or 1000 for GHz, and moves to the
        /// next enum member while the value is at least the factor and the last digit of the unit
        /// code is below 3. For example, 3,145,728 in a unit whose code ends in 0 becomes 3 after
        /// two steps, two members further on.
        /// </summary>
        static public string Normalize(ResourceParameter par_)
        {
            ParameterUnits parUnit = ParameterUnitAttribute.GetUnit<ResourceParameters>(par_.Name);
            object parValue = par_.Value;
            int factor = parUnit == ParameterUnits.GHz ? 1000 : 1024;

            // Percent and unitless values are printed as they are, and a value that cannot be
            // converted to double is printed unscaled.
            if (parUnit != ParameterUnits.Percent && parUnit != ParameterUnits.None)
            {
                try
                {
                    parValue = Convert.ToDouble(parValue);
                    while ((double)parValue >= factor && (int)parUnit % 10 < 3)
                    {
                        parValue = (double)parValue / factor;
                        parUnit += 1;
                    }
                }
                catch
                { }
            }
            // Unit codes of 20 and above get two decimals, unless the value is still a UInt64 or
            // UInt16 because it was never converted.
            string format = (int)parUnit >= 20 && !(parValue is UInt64) && !(parValue is UInt16) ? "{0,0:N2}{1}" : "{0}{1}";
            // The unit description follows after a space and is left out for None.
            return string.Format(format, parValue, parUnit == ParameterUnits.None ? string.Empty : " " + parUnit.findDescription());
        }
    }
}
