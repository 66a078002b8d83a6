/*
 * Queues log messages and appends them to one file per day in the log directory. WriteToLog adds
 * an entry under a lock on the shared queue and flushes when the queue reaches queueSize or when
 * maxLogAge seconds have passed since the last periodic flush; FlushLog writes each entry to the
 * file for its own date. The first access through Instance sets the log directory and deletes log
 * files last written more than 30 days ago.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;

namespace FenbeTor.Logic.RCLibrary
{
    public class LogWriter
    {
        private static LogWriter instance;
        private static Queue<Log> logQueue;
        private static string logDir = "c:\\";
        private static string logFile = "dalreNor.log";
        /// <summary>
        /// 432000 seconds is five days.
        /// </summary>
        private static int maxLogAge = int.Parse("432000"); // Seconds
        /// <summary>
        /// With a size of 1, every call flushes at once.
        /// </summary>
        private static int queueSize = int.Parse("1"); // Number of log records before forcing flush (used to eliminate the need of a timer)
        private static DateTime LastFlushed = DateTime.Now;
        /// <summary>
        /// Limits failure message boxes to one per run of failed writes; a successful write rearms
        /// it.
        /// </summary>
        private static bool messageDisplayed = false;
        public static string logPath = "";

        private LogWriter()
        {
            // Replaces the default root path with the log directory before any entry is written.
            logDir = Utility.GetLogDir() + "\\";
            DeleteOldLogs();
        }

        public static LogWriter Instance
        {
            get
            {
                if (instance == null)
                {
                    logQueue = new Queue<Log>(); // before the instance is seen, so no caller locks a null queue
                    instance = new LogWriter();
                }
                return instance;
            }
        }

        public void WriteToLog(string message)
        {
            try
            {
                lock (logQueue)
                {
                    Log l = new Log(message);
                    logQueue.Enqueue(l);

                    // || short-circuits, so DoPeriodicFlush, which resets LastFlushed, runs only
                    // when the queue is below queueSize.
                    if (logQueue.Count >= queueSize || DoPeriodicFlush())
                    {
                        FlushLog();
                    }
                }
            }
            catch (Exception e)
            {
                // After any failure the queue is replaced, dropping entries not yet written.
                logQueue = new Queue<Log>();
            }
        }

        private bool DoPeriodicFlush()
        {
            TimeSpan logAge = DateTime.Now - LastFlushed;
            if (logAge.TotalSeconds >= maxLogAge)
            {
                LastFlushed = DateTime.Now;
                return true;
            }
            else
            {
                return false;
            }
        }

        private void FlushLog()
        {
            while (logQueue.Count > 0)
            {
                Log entry = logQueue.Dequeue();

                // The file name comes from each entry's own date, so an entry queued before
                // midnight goes into that day's file, named <yyyy-MM-dd>_ followed by logFile.
                logPath = logDir + entry.LogDate + "_" + logFile;
                try
                {
                    // The file is opened per entry in Append mode, which creates it when missing,
                    // and closed after each line.
                    using (FileStream fs = File.Open(logPath, FileMode.Append, FileAccess.Write))
                    using (StreamWriter log = new StreamWriter(fs))
                    {
                        log.WriteLine(string.Format("{0}\t{1}", entry.LogTime, entry.Message));
                        messageDisplayed = false;
                    }
                }
                catch (Exception e)
                {
                    if (!messageDisplayed)
                    {
                        string errMessage = e.Message;
                        if (entry!=null && entry.Message!=null)
                            errMessage = errMessage + "\n" + entry.Message;
                        MessageBox.Show(errMessage);
                        messageDisplayed = true;
                    }
                }
            }
        }

        private void DeleteOldLogs()
        {
            try
            {
                if (Directory.Exists(Utility.GetLogDir()))
                {
                    string[] files = Directory.GetFiles(Utility.GetLogDir(), "*", SearchOption.TopDirectoryOnly);
                    foreach (string f in files)
                    {
                        FileInfo fi = new FileInfo(f);
                        TimeSpan fileAge = DateTime.Now - fi.LastWriteTime;
                        // Age is judged by last write time; any failure, such as a locked file, is
                        // swallowed.
                        if (fileAge.TotalDays > 30)
                        {
                            Utility.DeleteLockedFile(f);
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
    }

    public class Log
    {
        public string Message { get; set; }
        public string LogTime { get; set; }
        public string LogDate { get; set; }

        public Log(string message)
        {
            Message = message;
            LogDate = DateTime.Now.ToString("yyyy-MM-dd");
            // A 12-hour clock with an AM/PM marker, so time stamps within one file don't sort as
            // text.
            LogTime = DateTime.Now.ToString("hh:mm:ss.fff tt");
        }
    }
}
