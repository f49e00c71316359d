/*
 * Writes timestamped lines to a per-name daily log file through a TPL Dataflow pipeline. log
 * formats the line, optionally echoes it to Debug output, and sends it with a TaskCompletionSource
 * to a non-greedy BatchBlock linked to an ActionBlock. triggerBatch forces a batch about a second
 * later, so lines are appended in groups rather than one file open per line. doFlush appends each
 * batch and completes its entries' tasks, so a caller can await until its line is written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace rallavio.utils
{
    public class cDFLog : ILogger
    {
        #region Entry
        private class Entry
        {
            public string Text { get; set; }
            public TaskCompletionSource<object> Event { get; set; }
        }
        #endregion

        #region Properties
        public static string BasePath { get; set; }
        public bool DumpExceptionsToOutput { get; set; }
        public bool ShowMilliseconds { get; set; }
        public bool DumpToOutput { get; set; }
        public string Name { get { return _sName; } }
        /// <summary>
        /// Recomputed on each flush: a Log directory under _sPath is created if needed, and the
        /// file name is the logger name plus the local date as yyyyMMdd, so lines after midnight go
        /// to a new file.
        /// </summary>
        public string FilePath
        {
            get
            {
                var d = System.DateTime.Now;
                string sFile = $"{_sName}_{d.Year:D4}{d.Month:D2}{d.Day:D2}.log";
                var path = System.IO.Path.Combine(_sPath,"Log");

                System.IO.Directory.CreateDirectory(path);
                return System.IO.Path.Combine(path, sFile);
            }
        }
        #endregion

        #region Attributes

        private ActionBlock<Entry[]> _abFlush;
        private string _sPath = "";
        private string _sName = "";
        /// <summary>
        /// Being non-greedy, the block postpones offered entries and takes them only when 1024 can
        /// form a batch or TriggerBatch is called.
        /// </summary>
        private BatchBlock<Entry> _bbEntries = new BatchBlock<Entry>(1024, new GroupingDataflowBlockOptions { Greedy = false });
        private SemaphoreSlim _semTrigger = new SemaphoreSlim(1, 1);
        #endregion
        #region Constructors
        public cDFLog(string sName_)
        {
            _sName = sName_;
            // BasePath is read once here; setting it later affects only loggers created
            // afterwards.
            _sPath = BasePath == null ? Environment.CurrentDirectory : BasePath;
            // An ActionBlock runs one batch at a time by default, so this logger's appends do not
            // overlap.
            _abFlush = new ActionBlock<Entry[]>(doFlush);
            _bbEntries.LinkTo(_abFlush);
        }

        #endregion
        #region Methods
        public Task log(string sFormat_, params object[] arParams_)
        {
            // string.Format runs outside the try, so a bad format string throws to the caller.
            string sEntry = string.Format(sFormat_, arParams_);
            if (ShowMilliseconds)
                sEntry = $"{System.DateTime.Now.ToString("HH:mm:ss.fff")}\t{sEntry}";
            else
                sEntry = $"{System.DateTime.Now:T}\t{sEntry}";
            if (DumpToOutput)
                System.Diagnostics.Debug.WriteLine(sEntry);

            var task = new TaskCompletionSource<object>();
            try
            {
                // The SendAsync task is not awaited; if anything here throws, the catch drops it
                // and the returned task is left pending.
                _bbEntries.SendAsync(new Entry { Text = sEntry, Event = task });
                triggerBatch();
                OnLog?.Invoke(sEntry);
            }
            catch (Exception) { }
            return task.Task;
        }

        public Task log(Exception exc_, string sPrefix_ =null)
        {
            string sMessage = null;
            if (ShowMilliseconds)
                sMessage = $"{System.DateTime.Now.ToString("HH:mm:ss.fff")}\t[EXC] {sPrefix_ ?? ""} {exc_}";
            else
                sMessage = $"{System.DateTime.Now:T}\t[EXC] {sPrefix_??""} {exc_}";
            // Exceptions are echoed when either flag is set.
            if (DumpToOutput || DumpExceptionsToOutput)
                System.Diagnostics.Debug.WriteLine(sMessage);

            var task = new TaskCompletionSource<object>();
            try
            {
                _bbEntries.SendAsync(new Entry { Text = sMessage, Event = task });
                triggerBatch();
                // A null exc_ still writes a line, with an empty exception part, but raises no
                // OnException.
                if(exc_ != null)
                    OnException?.Invoke(exc_);
            }
            catch (Exception) { }
            return task.Task;
        }
        #endregion

        #region Events
        public delegate void dLogEntry(string sEntry_);
        public event dLogEntry OnLog;
        public delegate void dLogException(Exception exc_);
        public event dLogException OnException;
        #endregion
        #region Event Handlers
        private void doFlush(Entry[] entries_)
        {
            try
            {
                var list = entries_.ToList();

                using (StreamWriter wr = File.AppendText(FilePath))
                    list.ForEach(e => wr.WriteLine(e.Text));

                // Tasks complete only after the writer is disposed, so an awaited line has been
                // flushed to the file.
                list.ForEach(e => e.Event.SetResult(null));
            }
            catch (Exception exc)
            {
                // A failed write fails the entries' tasks, so no caller waits for lines never written.
                entries_.ToList().ForEach(e => e.Event.TrySetException(exc));
            }
        }

        /// <summary>
        /// Fires a batch if not triggered in last second
        /// </summary>
        /// <returns></returns>
        private async void triggerBatch()
        {
            // A zero timeout means only one pending trigger exists at a time. Calls made during
            // its one-second delay add entries but do not schedule another flush; released before
            // the flush, a call made after it schedules its own.
            if (await _semTrigger.WaitAsync(0))
            {
                await Task.Delay(1000);
                _semTrigger.Release();
                // TriggerBatch makes one batch of whatever entries are pending, even fewer than
                // 1024.
                _bbEntries.TriggerBatch();
            }
        }
        #endregion
    }
}
