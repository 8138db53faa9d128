/*
 * Runs a background thread that uploads and deletes stored events at startup, every hour, and once
 * more on shutdown, and calls the callback with true while each pass runs and false after it. The
 * two wait handles are static, so every TelemetryManager in the process shares them.
 */
using System;
using System.Threading;
using System.Timers;

namespace TelemetryManagement
{
	public delegate void StatusCheck(bool status);
	public class TelemetryManager
	{
        const int scrapeInterval = 3600000; // a hour
        static AutoResetEvent exitEvent = new AutoResetEvent(false);
        static AutoResetEvent needScrapingThreadEvent = new AutoResetEvent(false);
        Thread scrapingThread = null;
        StatusCheck callBackWithStatus;
        DBManager dBManager = null;
        public TelemetryManager(StatusCheck callback, bool purgeDb)
        {
            dBManager = new DBManager();
            // Purging needs an open connection, so OpenDB runs first; the scraping thread's first
            // OpenDB then recreates the dropped table.
            if (purgeDb)
            {
                dBManager.OpenDB();
                dBManager.PurgeDB();
            }
            callBackWithStatus = callback;
            WaitHandle[] waitHandles = new WaitHandle[] { exitEvent, needScrapingThreadEvent };
            scrapingThread = new Thread(() => RunScrapingThread(waitHandles));
            scrapingThread.Start();
        }
        ~TelemetryManager()
        {
        }
        public DBManager DatabaseManager
        {
            get { return dBManager; }
        }
        private void RunScrapingThread(WaitHandle[] waitHandles)
        {
            System.Timers.Timer scrapeTimer = new System.Timers.Timer(scrapeInterval);
            scrapeTimer.Elapsed += new ElapsedEventHandler(ScrapeDB);
            scrapeTimer.AutoReset = true;
            scrapeTimer.Enabled = true;
            // Signals once at startup so the first pass runs right away instead of after an hour.
            needScrapingThreadEvent.Set();
            int waitHandleSignaled;
            do
            {
                // Index 0 is exitEvent, and the pass below still runs after it, so shutdown
                // uploads once more before the loop ends.
                waitHandleSignaled = WaitHandle.WaitAny(waitHandles);
                callBackWithStatus(true);
                dBManager.OpenDB();
                dBManager.DeleteEvent(dBManager.ReadEvent());
                callBackWithStatus(false);
            } while (waitHandleSignaled != 0);
            scrapeTimer.Dispose();
            callBackWithStatus(false);
            dBManager.CloseDB();
            Thread.Sleep(2000);
        }
        private static void ScrapeDB(Object source, ElapsedEventArgs e)
        {
            needScrapingThreadEvent.Set();
        }

        public void SystemShutDown()
        {
            exitEvent.Set();
            // Waits at most five seconds for that final pass and the close.
            scrapingThread.Join(5000);
        }
	}
}
