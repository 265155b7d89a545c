/*
 * Checks ThreadExecution through a minimal runtime whose only step runs a delegate taken from the
 * binder. The tests cover an exception thrown inside the work, an abort made before the step runs,
 * and the progress value left after slow work.
 */
using AutoMate.Plugins.Crm.Runtime;
using AutoMate.Plugins.Runtime;
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Tests
{
    // A task runtime of the tests' own, whose step hands its binder, the work, to ThreadExecution.
    public class WorkRuntime : AmRuntime
    {
    }

    public class WorkActivity
    {
    }

    /// <summary>
    /// The attribute routes runs of WorkActivity to this step runtime.
    /// </summary>
    [ActivityRuntime(Executes = typeof(WorkActivity))]
    public class WorkStepRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The binder must be an Action<ActivityRuntime>; the step passes itself so the work
            // can set its progress.
            ThreadExecution.Execute(() => ((Action<ActivityRuntime>)args.Binder)(this), this);
        }
    }

    public class ThreadExecutionTests
    {
        private readonly WorkRuntime runtime = new WorkRuntime();

        private void Run(Action<ActivityRuntime> work) => runtime.Run(typeof(WorkActivity), new ExecuteArgs { Binder = work });

        [Fact]
        public void WorkerExceptionReachesCaller()
        {
            var e = Assert.Throws<InvalidOperationException>(() => Run(step => throw new InvalidOperationException("boom")));
            Assert.Equal("boom", e.Message);
        }

        [Fact]
        public void AbortThrowsWithoutWaitingForWorker()
        {
            runtime.Abort();
            var clock = Stopwatch.StartNew();
            Assert.Throws<AmAbortException>(() => Run(step => Thread.Sleep(10000)));
            // The work sleeps 10 s, so returning within 3 s shows the abort does not wait for it.
            Assert.True(clock.ElapsedMilliseconds < 3000);
        }

        [Fact]
        public void ProgressStopsAt80WhileWaiting()
        {
            ActivityRuntime seen = null;
            Run(step =>
            {
                seen = step;
                step.Progress = 75;
                Thread.Sleep(1500);
            });
            // The work set 75, yet 80 is read afterwards.
            Assert.Equal(80, seen.Progress);
        }
    }
}
