/*
 * Windows service host for the client. Starting hooks a last-chance exception logger, loads the
 * configuration, builds the logic objects and starts each one. Stopping logs, calls
 * Program.FinishApplication and unhooks the logger.
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace rallavio.unitman.client
{
    public partial class Service : ServiceBase
    {
        bool _bStarted = false;

        public Service()
        {
            InitializeComponent();

            this.ServiceName = Program.ServiceName;
        }
        protected override void OnStart(string[] args)
        {
            // Subscribed before anything else, so any startup failure that escapes the try below
            // still reaches the last-chance logger.
            AppDomain.CurrentDomain.UnhandledException += onUnhandledException;
            try
            {
                Program.Config.Load();
                Program.Log("service started");
                Program.CreateLogics();
                Program.Logics.ForEach(s => s.start());
            }
            catch (Exception exc)
            {
                // The failure is fully logged before Program.Restart is called.
                Program.CatchException(exc).Wait();
                Program.Restart();
            }
            _bStarted = true;
        }
        //the last chance to log
        void onUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Program.CatchException(e.ExceptionObject as Exception).Wait();
            // Waits for every logic's stop task before the process goes down.
            Task.WaitAll(Program.Logics.Select(s => s.stop()).ToArray());
        }
        protected override void OnStop()
        {
            _bStarted = false;
            Program.Log("service stopped");
            Program.FinishApplication();
            AppDomain.CurrentDomain.UnhandledException -= onUnhandledException;
        }
    }
}
