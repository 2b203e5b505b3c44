/*
 * Checks CommonTaskManager's limit on concurrent tasks and its handling of failures, using only
 * Run, CheckIsCanReInit and CheckIsAppendMaxCount. The first test holds three task bodies on one
 * event. This lets the running count be watched at its peak, and shows that a task still waiting
 * for a place counts toward TaskMaxRunNum. The second test throws inside a task, expects that
 * exception to come out through the returned Task, and then expects the manager to accept new
 * work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NovelReconManagerBus.Tests
{
    public class CommonTaskManagerTests
    {
        [Fact]
        public void RunsAtMostTaskMaxRunNumAtOnceAndCountsWaitingTasksAsTaken()
        {
            // With AutoCancelPreviousTask off, each Run leaves the earlier tasks alive, so the
            // third call can only wait for one of the two places that TaskMaxRunNum 2 gives.
            CommonTaskManager manager = new CommonTaskManager { AutoCancelPreviousTask = false, UseSingleThread = true, TaskMaxRunNum = 2 };
            // Every body blocks on this event until Set, so the tasks pile up and both the peak
            // count and the flags can be checked while nothing has finished.
            ManualResetEventSlim release = new ManualResetEventSlim();
            int running = 0, maxRunning = 0;
            object lockObj = new object();
            // A fresh manager is expected to report true here, and false later while any task is
            // running or waiting.
            Assert.True(manager.CheckIsCanReInit());

            List<Task<int>> tasks = new List<Task<int>>();
            for (int i = 0; i < 3; i++)
            {
                // The copy is needed because a for loop shares one i across all iterations, so
                // without it every body could return 3 instead of 0, 1 and 2.
                int index = i;
                tasks.Add(manager.Run(() =>
                {
                    // The bodies run on other threads, so both counters change only under lockObj.
                    lock (lockObj) { running++; maxRunning = Math.Max(maxRunning, running); }
                    release.Wait();
                    lock (lockObj) { running--; }
                    return index;
                }));
                // After i = 0 one place of two is taken, so the limit is not reached and the flag
                // is false. After i = 1 both places are taken, so it is true. After i = 2 it must
                // stay true, which shows the waiting third task counts as taken.
                Assert.Equal(i >= 1, manager.CheckIsAppendMaxCount());
            }
            Assert.True(ServerFixture.WaitUntil(() => { lock (lockObj) { return running == 2; } }, 5000));
            // This pause gives the third task time to start wrongly before maxRunning is read, so
            // a breach of the limit would show as 3.
            Thread.Sleep(200);
            Assert.Equal(2, maxRunning);
            Assert.False(manager.CheckIsCanReInit());

            release.Set();
            Assert.True(Task.WaitAll(tasks.ToArray(), 5000));
            // The results in order show that each body ran once, including the one that had to
            // wait.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { tasks[0].Result, tasks[1].Result, tasks[2].Result });
            // Places may be freed a little after the tasks report their results, so this is polled
            // rather than asserted at once.
            Assert.True(ServerFixture.WaitUntil(() => manager.CheckIsCanReInit(), 5000));
            Assert.False(manager.CheckIsAppendMaxCount());
        }

        [Fact]
        public void AFailingTaskFaultsItsTaskAndFreesItsPlace()
        {
            CommonTaskManager manager = new CommonTaskManager { TaskMaxRunNum = 1 };
            // The type argument is explicit because a lambda that only throws has no return value
            // from which T could be inferred.
            Task<int> failing = manager.Run<int>(() => { throw new InvalidOperationException("engine failed"); });
            // Task.Wait wraps the failure in an AggregateException whose InnerException is the
            // exception the body threw.
            AggregateException error = Assert.Throws<AggregateException>(() => failing.Wait(5000));
            Assert.IsType<InvalidOperationException>(error.InnerException);
            Assert.True(ServerFixture.WaitUntil(() => manager.CheckIsCanReInit(), 5000));
            // With TaskMaxRunNum 1, getting 7 back here shows that the failed task released its
            // only place.
            Assert.Equal(7, manager.Run(() => 7).Result);
        }
    }
}
