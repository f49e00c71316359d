/*
 * Timestamped text logger that batches entries in memory and appends them to a per-day file under
 * a Log folder. Each log call formats its entry, optionally echoes it to Debug output, and queues
 * it on a background task together with a per-entry event. That task raises OnLog or OnException
 * and then asks doFlush for a write. doFlush keeps at most one writer task, which waits a second
 * to gather entries, appends them all and sets their events, so the Task each log call returns
 * ends when its entry is written or after two seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace rallavio.utils
{
    public class cLog : ILogger
    {
        /// <summary>
        /// Read once per logger in the constructor; null means the process's current directory.
        /// </summary>
        public static String BasePath { get; set; }

        String _sPath = ""; // папка с файлом
        String _sName = ""; // имя журнала

        // элемент в очереди на запись в журнал
        class Entry
        {
            public String Text { get; set; }       // текст записи
            public EventWaitHandle Event { get; set; } // событие при записи
        }

        // список записей, ожидающих записи в журнал
        List<Entry> _lstEntries = new List<Entry>();

        // задача записи в файл
        Task _taskFlush = null;
        object _lockTaskFlush = new object();

        // вывод записи в Output
        public bool DumpExceptionsToOutput { get; set; }
        public bool ShowMilliseconds { get; set; }
        public bool DumpToOutput { get; set; }

        public delegate void dLogEntry(String sEntry_);
        public delegate void dLogException(Exception exc_);

        public cLog(String sName_)
        {
            _sName = sName_;
            _sPath = BasePath == null? Environment.CurrentDirectory: BasePath;
        }

        // write entry to log
        public Task log(String sFormat_, params Object[] arParams_)
        {
            // sFormat_ follows String.Format rules, so literal braces in a message must be
            // doubled.
            String sEntry = String.Format(sFormat_, arParams_);

            // Milliseconds mode uses a fixed HH:mm:ss.fff stamp; otherwise {0:T} gives the
            // culture's long time pattern.
            if (ShowMilliseconds)
                sEntry = string.Format("{0}\t{1}", DateTime.Now.ToString("HH:mm:ss.fff"), sEntry);
            else
                sEntry = String.Format("{0:T}\t{1}", DateTime.Now, sEntry);

            if (DumpToOutput) Debug.WriteLine(sEntry);

            ManualResetEvent evt = new ManualResetEvent(false);

            Task.Factory.StartNew(() =>
            {
                try
                {
                    lock (_lstEntries) { _lstEntries.Add(new Entry { Text = sEntry, Event = evt }); }
                    dLogEntry w = OnLog;
                    if (w != null)
                    {
                        w(sEntry);
                    }
                }
                catch (Exception) { }

                doFlush();
            }, TaskCreationOptions.PreferFairness);

            // The returned task waits up to 2000 ms for the entry's event and completes either
            // way, after a write or after the timeout.
            return Task.Factory.StartNew(() => evt.WaitOne(2000));
        }

        public Task log(Exception exc_, String sPrefix_ = null)
        {
            String sEntry = null;

            if (ShowMilliseconds)
                sEntry = String.Format("{0}\t[EXC] {1} {2}", DateTime.Now.ToString("HH:mm:ss.fff"), sPrefix_ ?? "", exc_);
            else
                sEntry = String.Format("{0:T}\t[EXC] {1} {2}", DateTime.Now, sPrefix_ ?? "", exc_);

            if (DumpToOutput || DumpExceptionsToOutput) Debug.WriteLine(sEntry);
            ManualResetEvent evt = new ManualResetEvent(false);

            Task.Factory.StartNew(() =>
            {
                try
                {
                    lock (_lstEntries) { _lstEntries.Add(new Entry { Text = sEntry, Event = evt }); }
                    dLogException w = OnException;
                    // The entry is logged even for a null exception, but OnException runs only for
                    // a non-null one.
                    if (w != null && exc_ != null)
                    {
                        w(exc_);
                    }
                }
                catch (Exception) { }

                doFlush();
            }, TaskCreationOptions.PreferFairness);

            return Task.Factory.StartNew(() => evt.WaitOne(2000));
        }

        public string Name
        {
            get { return _sName; }
        }

        public event dLogEntry OnLog;
        public event dLogException OnException;

        public string FilePath
        {
            get
            {
                // Recomputed on each access, so the file name follows the current day as
                // name_YYYYMMDD.log in the Log folder, which is created if absent.
                DateTime dtm = DateTime.Now;
                String sFile = String.Format("{0}_{1:D4}{2:D2}{3:D2}.log", _sName, dtm.Year, dtm.Month, dtm.Day);
                String sPath = Path.Combine(_sPath, "Log");
                Directory.CreateDirectory(sPath);
                return Path.Combine(sPath, sFile);
            }
        }

        void doFlush()
        {
            lock (_lockTaskFlush)
            {
                if (_taskFlush == null)
                {
                    // task saving entries to disk
                    _taskFlush = Task.Factory.StartNew(() =>
                    {
                        // The one-second sleep lets entries from several log calls go out in one
                        // append.
                        Thread.Sleep(1000);
                        lock (_lockTaskFlush)
                        {
                            try
                            {
                                lock (_lstEntries)
                                {
                                    if (_lstEntries.Count > 0)
                                    {
                                        using (StreamWriter wr = File.AppendText(FilePath))
                                        {
                                            _lstEntries.ForEach(e => wr.WriteLine(e.Text));
                                        }

                                        // If the append throws, Clear is skipped and the entries
                                        // stay for the next flush, while their waiters time out
                                        // after two seconds.
                                        _lstEntries.ForEach(e => e.Event.Set());
                                        _lstEntries.Clear();
                                    }
                                }
                            }
                            catch (Exception) { }
                            // Cleared while the lock is still held, so a doFlush waiting on that
                            // lock starts a new writer for entries added during this write.
                            _taskFlush = null;
                        }
                    }, TaskCreationOptions.LongRunning);
                }
            }
        }
    }
}
