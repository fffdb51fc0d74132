/*
 * Collects timestamped log messages in a thread-safe queue and appends them in batches to the
 * events file whose path comes from the server registry. Callers add messages through AddEvent or
 * AddDebugEvent, and WriteToFile drains the queue under a static lock. AddEventAndWriteNow queues
 * and writes in one call. When a write fails, the drained messages go back on the queue and the
 * failure is reported to the Windows event log.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace LicenceServer
{
    public class LicenceEventLog
    {
        /// <summary>
        /// Size limit in bytes. Once the file is larger than 10,240,000 bytes it is deleted before
        /// the next append, so the log starts again from empty rather than being trimmed.
        /// </summary>
        const int MAX_FILE_SIZE = 10240000; // 10 Mb
        static object fileSync = new Object();


        /// <summary>
        /// When false, AddDebugEvent drops its message without queueing it.
        /// </summary>
        public static bool verboseLogging = false;

        static string dateTimeFormat = "dd-MM-yyyy HH:mm:ss:fff";

        static ConcurrentQueue<string> eventQueue = new ConcurrentQueue<string>();

        static void AddToQueue(string msg)
        {
            // The timestamp is local time taken when the message is queued, not when it is
            // written, so the times in the file follow queue order.
            eventQueue.Enqueue(DateTime.Now.ToString(dateTimeFormat) + " >> " + msg);
        }

        public static void AddEvent(string msg)
        {
            AddToQueue(msg);
        }

        public static void AddDebugEvent(string msg)
        {
            if (verboseLogging)
                AddEvent(msg);
        }

        public static void AddEventAndWriteNow(string msg)
        {
            // use AddEvent for normal operation to reduce disk IO
            // use AddEventAndWrite if this function is being called in contexts
            // where the event must be written - i.e. just before an exception
            AddEvent(msg);

            // Write to the file as well
            WriteToFile();
        }

        public static void WriteToFile()
        {
            // Checked outside the lock, so a message queued just after this check waits for the
            // next call.
            if (eventQueue.Count == 0)
            {
                return;
            }

            string file = ServerRegistry.GetEventsFilePath();

            List<string> dq = new List<string>();

            try
            {
                lock (fileSync)
                {
                    if (System.IO.File.Exists(file))
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(file);
                        if (fi.Length > MAX_FILE_SIZE)
                            fi.Delete();
                    }
                    using (System.IO.StreamWriter sw = System.IO.File.AppendText(file))
                    {
                        string msg;
                        while (eventQueue.TryDequeue(out msg) && msg != null)
                        {
                            dq.Add(msg);
                            sw.WriteLine(msg);
                        }
                        sw.Flush();
                        sw.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Requeue dequeued items
                foreach (string item in dq)
                {
                    // Requeued messages go behind any that were queued in the meantime, which is
                    // why the event log entry warns that the order may be off.
                    eventQueue.Enqueue(item);
                }

                Salamander.Common.WindowsEventLog.Log.TryAddEntry(Salamander.Common.WindowsEventLog.Sources.LicenceServer, "WriteEventLog Exception : " + e.Message + "\nLicence Event log (" + file + ") will not be in perfect order.", System.Diagnostics.EventLogEntryType.Error, typeof(LicenceEventLog));
            }
        }
    }
}
