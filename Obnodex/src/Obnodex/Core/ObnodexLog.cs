/*
 * Queues timestamped log lines from any thread in a bounded in-memory list, and one background
 * worker writes them to rolling files in a folder read from the registry. Start loads the folder,
 * creates a fresh wake event and worker thread, and the two-argument Log adds an entry and signals
 * that event. The worker's Run takes entries oldest first and hands each to the private Log, which
 * chooses the file, zips it once it passes 10,000,000 bytes and prunes old files. Problems met
 * while writing are queued back as ordinary entries. Stop wakes the worker, waits up to ten
 * seconds and drops whatever is still queued.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using Microsoft.Win32;

namespace Obnodex.Core
{
    class ObnodexLog
    {
        /// <summary>
        /// Makes Start and Stop swap the running flag, event and worker thread as one step; Log
        /// reads m_running without taking it.
        /// </summary>
        private static object m_startStopMutex = new object();
        private static bool m_running = false;
        /// <summary>
        /// The worker checks this only when the queue is empty, so it writes every queued entry
        /// before it exits.
        /// </summary>
        private static bool m_mustStop = false;
        /// <summary>
        /// Queue shared by callers and the worker; every access locks the list itself.
        /// </summary>
        private static List<string> m_entries = new List<string>();
        private static int m_entries_capacity = 200;
        /// <summary>
        /// A new thread is created at each Start, since a finished thread cannot start again.
        /// </summary>
        private static Thread m_thread = new Thread(Run);
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne of the worker; each Start creates it anew
        /// and Stop disposes it.
        /// </summary>
        private static AutoResetEvent m_threadUnlockEvent;
        private static bool m_logToFile = true;
        private static String m_logDir = null;
        private static string m_logFile = null;
        /// <summary>
        /// Null means a file must be chosen before the next write.
        /// </summary>
        private static string m_currentLogFile = null;
        /// <summary>
        /// Length of the current file after the last write; it is 0 after Start, so an existing
        /// file that is reused is only measured after its first new line.
        /// </summary>
        private static long m_logSize = 0;
        /// <summary>
        /// Nothing here clears it again, so only the first naming or write error is reported.
        /// </summary>
        private static bool bShow = false;

        public static void Start()
        {
            lock (m_startStopMutex)
            {
                if (!m_running)
                {
                    lock (m_entries)
                    {
                        m_entries.Clear();
                    }
                    // Set before LoadLogConfiguration so that its error messages are queued rather
                    // than lost. The event is then still null or the disposed one, and the try in
                    // Log absorbs that; the entries stay queued and the new worker writes them
                    // first.
                    m_running = true;
                    // The log file is chosen again in the folder that the registry now names.
                    m_currentLogFile = null;
                    LoadLogConfiguration();
                    m_mustStop = false;
                    m_threadUnlockEvent = new AutoResetEvent(false);
                    m_thread = new Thread(Run);
                    m_thread.Start();
                }
            }
        }

        public static void Stop()
        {
            lock (m_startStopMutex)
            {
                if (m_running)
                {
                    m_running = false;
                    m_mustStop = true;
                    m_threadUnlockEvent.Set();
                    // Waits at most ten seconds for the worker to empty the queue; entries still
                    // left are discarded by the Clear below.
                    m_thread.Join(10000);
                    m_threadUnlockEvent.Dispose();
                    lock (m_entries)
                    {
                        m_entries.Clear();
                    }
                }
            }
        }

        private static object m_debugMutex = new object();
        public static void LogForDebug(String msg)
        {
        }
        public static void Log(String where, String msg)
        {
            LogForDebug("New log entry: " + where + " " + msg + " running ? " + m_running);
            if (m_running)
            {
                // An empty where gives the bare message; otherwise the two are joined by a space.
                if (where.Count() > 0)
                {
                    where += " " + msg;
                }
                else
                {
                    where = msg;
                }
                lock (m_entries)
                {
                    // When 200 entries are waiting, all of them are dropped and replaced by one
                    // notice, so the 201st call leaves two entries: the notice and the new line.
                    if (m_entries.Count() >= m_entries_capacity)
                    {
                        m_entries.Clear();
                        m_entries.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz") + " " + m_entries_capacity+" log messages lost");
                    }
                    m_entries.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz") + " " + where);
                }
                try
                {
                    // Set can fail when no event exists yet or the one present has been disposed;
                    // the entry then waits for the next signal.
                    m_threadUnlockEvent.Set();
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Worker body, taking one entry per pass under the list lock and writing it outside the
        /// lock so callers are not blocked by file I/O.
        /// </summary>
        private static void Run()
        {
            do
            {
                string entry = null;
                lock (m_entries)
                {
                    if (m_entries.Count() > 0)
                    {
                        entry = m_entries[0];
                        m_entries.RemoveAt(0);
                    }
                }
                if (entry != null)
                {
                    Log(entry);
                }
                else
                {
                    if (m_mustStop)
                    {
                        break;
                    }
                    m_threadUnlockEvent.WaitOne();
                }
            } while (true);
            LogForDebug("End of run thread");
        }
        private static List<string> GetLogFiles()
        {
            List<string> logs = new List<string>();
            List<string> files = new List<string>(Directory.EnumerateFiles(m_logDir));
            foreach (string file in files)
            {
                string basename = Path.GetFileName(file);
                // Keeps only names with the length of prefix, 22-character timestamp and
                // four-character extension, 44 in all, so .log and .zip names both pass.
                if (basename.Count() == ("VideoXpertService-" + DateTime.Now.ToUniversalTime().ToString("yyyyMMddTHHmmssffffffZ") + ".log").Count())
                {
                    if (DateTime.TryParseExact(basename.Substring("VideoXpertService-".Count(), "yyyyMMddTHHmmssffffffZ".Count()), "yyyyMMddTHHmmssffffffZ", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime file_time))
                    {
                        if (basename.Substring(basename.Count() - 4) == ".log" || basename.Substring(basename.Count() - 4) == ".zip")
                        {
                            logs.Add(file);
                        }
                    }
                }
            }
            // The fixed-width timestamp makes name order match creation time, so the last item is
            // the newest and the first the oldest.
            logs.Sort();
            return logs;
        }
        /// <summary>
        /// Writes one line to the current file, or to the console when no folder was configured.
        /// </summary>
        private static void Log(String msg)
        {
            if (m_logToFile && m_logFile != null)
            {
                if (m_currentLogFile == null)
                {
                    try
                    {
                        List<String> logs = GetLogFiles();
                        if (logs.Count() > 0)
                        {
                            // When the newest file has a zipped copy, or is itself a .zip, a new
                            // file is started; otherwise writing continues in the newest .log.
                            if (File.Exists(logs.Last().Substring(0, logs.Last().Count() - 4) + ".zip"))
                            {
                                m_currentLogFile = m_logDir + "VideoXpertService-" + DateTime.Now.ToUniversalTime().ToString("yyyyMMddTHHmmssffffffZ") + ".log";
                            }
                            else
                            {
                                m_currentLogFile = logs.Last();
                            }
                        }
                        else
                        {
                            m_currentLogFile = m_logDir + "VideoXpertService-" + DateTime.Now.ToUniversalTime().ToString("yyyyMMddTHHmmssffffffZ") + ".log";
                        }
                    }
                    catch (Exception ex)
                    {
                        // The first error of the log itself is queued through the public Log, to
                        // be written on a later pass of the worker; later ones are not, so that an
                        // unusable folder does not feed the queue forever.
                        if (!bShow)
                        {
                            bShow = true;
                            Log("Log", "Unable to choose a log filename: " + ex.Message);
                        }
                    }
                    // With no file chosen, this entry is dropped and naming is tried again on the
                    // next one.
                    if (m_currentLogFile == null)
                    {
                        return;
                    }
                }
                // Rotation happens before writing the line that follows a write that took the file
                // past the limit.
                if (m_logSize > 10000000)
                {
                    // zip log
                    try
                    {
                        using (ZipFile z = new ZipFile())
                        {
                            z.AddFiles(new List<string>() { m_currentLogFile }, false, "");
                            z.Save(m_currentLogFile.Substring(0, m_currentLogFile.Count() - 4) + ".zip");
                            File.Delete(m_currentLogFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Log", "Unable to zip the current log file " + m_currentLogFile + ": " + ex.Message);
                    }

                    // delete deprecrated log
                    int nb = 0;
                    try
                    {
                        List<String> logs = GetLogFiles();
                        // The list already holds the new zip; with 105 files nb is 6, the six
                        // oldest are removed, and 99 remain plus the log created next, giving 100.
                        nb = Math.Max(0, logs.Count() + 1 - 100); // 100 allowed log files including the zip one not deleted
                        foreach (string file in logs)
                        {
                            if (nb <= 0)
                            {
                                break;
                            }
                            bool error = false;
                            try
                            {
                                if (File.Exists(file))
                                {
                                    File.Delete(file);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log("Log", "Could not delete log file " + file + ": " + ex.Message);
                                error = true;
                            }
                            // A failed delete is not counted, so the loop moves on to the next
                            // oldest file while nb is still positive.
                            if (!error)
                            {
                                nb--;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Log", "Could not recycle log files: " + ex.Message);
                    }
                    if (nb > 0)
                    {
                        Log("Log", "Could not delete " + nb + " files");
                    }

                    // create new log
                    m_currentLogFile = m_logDir + "VideoXpertService-" + DateTime.Now.ToUniversalTime().ToString("yyyyMMddTHHmmssffffffZ") + ".log";
                }
                try
                {
                    // After a rotation m_logSize is still above the limit, so the new file is
                    // opened without append; otherwise lines are appended.
                    using (StreamWriter w = new StreamWriter(m_currentLogFile, m_logSize > 10000000 ? false : true))
                    {
                        w.WriteLine(msg);
                        // In append mode the stream length is the whole file, so this also picks
                        // up the size of a reused file.
                        m_logSize = w.BaseStream.Length;
                    }
                }
                catch (Exception ex)
                {
                    m_logSize = 0;
                    if (!bShow)
                    {
                        bShow = true;
                        Log("Log", "Could not write to log file " + m_currentLogFile + ": " + ex.Message);
                    }
                    // After a failed write the next line goes to a new file with a fresh timestamp
                    // and a size count of 0.
                    m_currentLogFile = m_logDir + "VideoXpertService-" + DateTime.Now.ToUniversalTime().ToString("yyyyMMddTHHmmssffffffZ") + ".log";
                }
            }
            else
            {
                Console.WriteLine(msg);
            }
        }
        private static void LoadLogConfiguration()
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                rk = rk.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\OBNODEX VideoXpert Service");
                if (rk == null)
                {
                    Log("", "Unable to open registry key for OBNODEX VideoXpert Service");
                    return;
                }
                object oLogDir = rk.GetValue("LogsPath");
                if (oLogDir == null)
                {
                    Log("", "Could not find logs path for VideoXpert Service");
                    return;
                }
                // File names are built by plain concatenation, so they land inside the folder only
                // when LogsPath ends with a directory separator. On any early return these fields
                // keep what an earlier Start loaded; if nothing was loaded, lines go to the
                // console.
                m_logDir = oLogDir.ToString();
                m_logFile = oLogDir.ToString() + "VideoXpertService.log";
            }
            catch (Exception)
            {
                Log("", "An error occured while reading registry");
                return;
            }
        }
    }


    /// <summary>
    /// Carries an arbitrary State object with no other data.
    /// </summary>
    public class TransactionTerminatedEventArgs
    {
        public object State { get; set; }
    }

    public class TransactionErrorEventArgs
    {
        public object State { get; set; }
    }
}
