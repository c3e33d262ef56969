using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Datev.Tests
{
    /// <summary>
    /// Runs an action so that the tasks it starts with Task.Start (the default scheduler's place)
    /// run at once on the same thread: the test then reads their results only after they are done.
    /// </summary>
    public class InlineTasks : TaskScheduler
    {
        public static void Run(Action action)
        {
            Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, new InlineTasks()).Wait();
        }

        protected override void QueueTask(Task task)
        {
            TryExecuteTask(task);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return new Task[0];
        }
    }
}
