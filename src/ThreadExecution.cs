/*
 * Runs a blocking call on a worker thread while the calling thread polls every 100 ms, pumps
 * messages, advances progress and watches for an abort. Exceptions from the worker are stored and
 * rethrown on the calling thread after it ends.
 */
using AutoMate.Plugins.Runtime;
using System;
using System.Threading;

namespace AutoMate.Plugins.Crm.Runtime
{
    public class ThreadExecution
    {
        public delegate void Function();

        public static void Execute( Function function, ActivityRuntime activityRuntime)
        {
            var threadEnded = false;
            Exception threadException = null;

            var th = new Thread(() =>
            {
                try
                {
                    function();
                }
                catch (Exception e)
                {
                    threadException = e;
                }
                finally
                {
                    threadEnded = true;
                }
            });

            th.Start();

            while (!threadEnded)
            {
                Thread.Sleep(100);
                activityRuntime.PumpMessages();
                // Progress climbs one step per poll and stops at 80. Starting from 30, it reaches
                // 80 after 50 polls, about five seconds.
                if (activityRuntime.Progress < 80)
                {
                    activityRuntime.Progress += 1;
                }
                if (activityRuntime.IsTaskAborting)
                {
                    // The worker is aborted and the caller gets AmAbortException, which the
                    // runtimes rethrow as is.
                    th.Abort();
                    throw new AmAbortException();
                }
            } // while

            if (threadException != null)
            {
                throw threadException;
            }

        }
    }
}
