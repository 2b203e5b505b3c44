using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NovelReconManagerBus
{
    /// <summary>
    /// Runs functions as tasks, at most TaskMaxRunNum at once, each on a thread of its own; the
    /// others wait in arrival order. Earlier tasks are never cancelled.
    /// </summary>
    public class CommonTaskManager
    {
        private readonly object lockObj = new object();
        private readonly Queue<Action> waitingTasks = new Queue<Action>();
        private int runningCount = 0;

        public bool AutoCancelPreviousTask { get; set; }
        public bool UseSingleThread { get; set; }
        public int TaskMaxRunNum { get; set; } = 1;

        public Task<T> Run<T>(Func<T> func)
        {
            TaskCompletionSource<T> source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action work = () =>
            {
                try
                {
                    source.SetResult(func());
                }
                catch (Exception ex)
                {
                    source.SetException(ex);
                }
                finally
                {
                    OnTaskFinished();
                }
            };

            lock (lockObj)
            {
                if (runningCount < TaskMaxRunNum)
                {
                    runningCount++;
                    StartThread(work);
                }
                else
                {
                    waitingTasks.Enqueue(work);
                }
            }
            return source.Task;
        }

        /// <summary>
        /// True while the tasks taken and not finished have reached TaskMaxRunNum.
        /// </summary>
        public bool CheckIsAppendMaxCount()
        {
            lock (lockObj)
            {
                return runningCount + waitingTasks.Count >= TaskMaxRunNum;
            }
        }

        /// <summary>
        /// True when no task is running or waiting.
        /// </summary>
        public bool CheckIsCanReInit()
        {
            lock (lockObj)
            {
                return runningCount == 0 && waitingTasks.Count == 0;
            }
        }

        private void OnTaskFinished()
        {
            lock (lockObj)
            {
                if (waitingTasks.Count > 0)
                {
                    StartThread(waitingTasks.Dequeue());
                }
                else
                {
                    runningCount--;
                }
            }
        }

        private static void StartThread(Action work)
        {
            new Thread(() => work()) { IsBackground = true }.Start();
        }
    }

    public class MPHReconTaskManager : CommonTaskManager
    {
    }

    public class TomoReconTaskManager : CommonTaskManager
    {
    }
}
