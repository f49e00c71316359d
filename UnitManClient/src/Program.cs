/*
 * Runs the client either as a Windows service or, when started interactively, as a console process
 * that can install or uninstall itself or run in test mode. In test mode it waits until no other
 * instance of the same executable is running, loads Config, builds the shared Unit and Router,
 * starts the logic threads, and stops them when Enter is pressed. Config, Unit, Router and Logics
 * are public static state, and CreateLogics reads Config, so Config.Load must come first.
 */
using rallavio.aip;
using rallavio.utils;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.unitman.client
{
	
	static class Program
	{

		public const string ServiceName = "UnitManClient";
		//--------------------------------------------------------------------------------------------------------------
		static ILogger Logger;

		//--------------------------------------------------------------------------------------------------------------
		static void Main(string[] arsArgs_)
		{
			// Relative paths then resolve against the executable's folder rather than the default
			// working directory of a service process.
			System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			Logger = new cDFLog(ServiceName);

			// Reflection-only resolver: it reuses an assembly already loaded with the same full
			// name, then tries a DLL named after the simple name (text before the first comma)
			// beside the requesting assembly, and otherwise loads by full name.
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += (s, e) =>
			{
				var a = AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies().FirstOrDefault(_ => _.FullName == e.Name);
				if (a == null)
				{
					var p = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(e.RequestingAssembly.Location), e.Name.Split(',')[0] + ".dll");
					if (System.IO.File.Exists(p))
						a = Assembly.ReflectionOnlyLoadFrom(p);
					else
						a = Assembly.ReflectionOnlyLoad(e.Name);
				}
				return a;
			};


            if (Environment.UserInteractive)
            {
                AppDomain.CurrentDomain.UnhandledException += onUnhandledException;
                try
                {
                    // The arguments are joined with no separator, so "--install" matches but "--i
                    // x" becomes "--ix" and falls through to test mode.
                    var arg = string.Concat(arsArgs_);
                    switch (arg)
                    {
                        case "--i":
                        case "--install":
                            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                            break;

                        case "--u":
                        case "--uninstall":
                            ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                            break;

                       case "--debug":
                            Debugger.Launch();
                            // After the debugger is attached, execution continues into the normal
                            // test-mode run.
                            goto default;

                        default:
                            var curProc = Process.GetCurrentProcess();
                            // Polls once a second until no other process has the same name and
                            // executable path, for example an old instance that Restart is still
                            // shutting down. Errors such as failing to read another process's
                            // MainModule are logged, and the loop retries.
                            while (true)
                            {
                                try
                                {
                                    var procs = Process.GetProcessesByName(curProc.ProcessName);
                                    if (!procs.Any(p => p.MainModule.FileName == curProc.MainModule.FileName && p.Id != curProc.Id))
                                        break;
                                }
                                catch (Exception ex)
                                {
                                    CatchException(ex);
                                }
                                Console.WriteLine("Waiting for old process to finish...");
                                Thread.Sleep(1000);
							}

							Config.Load();

							CreateLogics();
							Logics.ForEach(s => s.start());
							Console.Write("RALLAVIO Modules Manager Client{0}--------------------------{0}Command line options:{0}--------------------------{0}Install:         --install{0}Uninstall:     --uninstall{0}--------------------------{0}Working in test mode.{0}Hit ENTER to stop{0}{0}", Environment.NewLine);
                            // The task consumes key presses until Enter arrives, and Wait blocks
                            // the main thread until then.
                            Task.Factory.StartNew(() => { while (Console.ReadKey(true).Key != ConsoleKey.Enter) { } }, token.Token).Wait();
							FinishApplication();
							Environment.Exit(0);
							break;
					}
                }
                catch (Exception ex)
                {
                    CatchException(ex).Wait();
                }
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { new Service { CanPauseAndContinue = false, CanHandlePowerEvent = false, CanHandleSessionChangeEvent = false, CanShutdown = false } });
                // The stop has been reported: the process exits so no background tasks are left running.
                Environment.Exit(0);
            }
        }

        private static void onUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Waiting ensures the exception is written before the process exits.
            CatchException(e.ExceptionObject as Exception).Wait();
			FinishApplication();
			Environment.Exit(0);
		}

		static CancellationTokenSource token = new CancellationTokenSource();


		public const int MonitoringDelay = 60000;

        public const int PingDelay = 10000;

        public static readonly Config Config = new Config();

		public static Unit Unit;
		public static Router Router;

		public static readonly List<SmartThread> Logics = new List<SmartThread>();
		/// <summary>
		/// Unit and Router are created only when null, so repeated calls reuse them, while the
		/// Router's port and tracing come from Config.
		/// </summary>
		public static void CreateLogics()
		{
		 	if( Unit == null)
			 	Unit = new Unit();
			if( Router == null )
			{
				Router = new Router(Config.AIPport, false) { Log = new cDFLog("UnitManClientRouter")};
				if( Config.TraceLog ) Router.Trace = Router.Log;
			}

			Logics.Add(new UnitLogic());
			Logics.Add(new ResourceLogic());
		}
		public static void FinishApplication()
		{
			// Every logic is stopped in parallel and all must finish before the final log entry
			// and the token cancel.
			Task.WaitAll( Logics.Select(s => s.stop()).ToArray());
			LogMethod().Wait();
			token.Cancel();
		}


		public static void Restart()
		{
			// The work runs on a separate task so the caller returns at once. Interactively, the
			// same executable is relaunched with "--debug" if a debugger is attached, otherwise
			// with the first original argument. As a service, "&&" runs net start only if net stop
			// succeeded.
			Task.Factory.StartNew( () => {
				LogMethod();
				if (Environment.UserInteractive)
				{
					FinishApplication();
					var arsCmdLine = Environment.GetCommandLineArgs();
					var debug = Debugger.IsAttached ? "--debug" : arsCmdLine.Length > 1 ? arsCmdLine[1] : null;
					Process.Start(arsCmdLine[0], debug);
					Environment.Exit(0);
				}
				else
					Process.Start("cmd.exe", String.Format("/c net stop \"{0}\" && net start \"{0}\"", ServiceName));
			});
		}


		//--------------------------------------------------------------------------------------------------------------
		public static Task CatchException(Exception ex, string info_ = null)
		{
			try
			{
				if (Environment.UserInteractive)
				{
					Console.Write(info_);
					Console.WriteLine(ex.getDescription());
				}

				return Logger.log(ex);
			}
			catch
			{
				// Any failure while reporting is swallowed and a completed task is returned, so
				// callers that Wait on it are not thrown at by logging.
				return Task.Delay(0);
			}
		}

		/// <summary>
		/// CallerMemberName fills in the calling method's name, so a call from Restart logs
		/// "Restart".
		/// </summary>
		public static Task LogMethod([System.Runtime.CompilerServices.CallerMemberName]string name_ = "")
		{
			return Log(name_);
		}

		public static Task Log(string format_, params object[] args_)
		{
			try
			{
                // Console output happens whenever interactive, but the log only receives the
                // message when TraceLog is set.
                if( Environment.UserInteractive )
					Console.WriteLine(format_, args_);
				if( Config.TraceLog )
					return Logger.log(format_, args_);
				return Task.Delay(0);
			}
			catch
			{
				return Task.Delay(0);
			}
		}

    }
}
