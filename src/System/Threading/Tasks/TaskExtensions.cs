/*
 * Rewraps tasks under a wider result type, either a base type of the original result or object, by
 * awaiting the original task.
 */
using System.Collections.Generic;

namespace System.Threading.Tasks
{
    public static class TaskExtensions
    {
        public static async Task<T2> ConvertTask<T1,T2>( this Task<T1> listTask )
            where T1 : T2
        {
            return await listTask;
        }

        public static Task<IEnumerable<T>> AsEnumerableTask<T>(this Task<List<T>> listTask)
        {
             return ConvertTask<List<T>,IEnumerable<T>>(listTask);
        }

        public static async Task<object> AsObjectTask(this Task task)
        {
            // Awaiting first means a fault or cancellation is rethrown as the task's own exception
            // rather than wrapped by Result.
            await task.ConfigureAwait(false);
            // Task has no Result member, so Result is looked up at run time on the task's actual
            // type.
            dynamic dt = task;
            return dt.Result;
        }
    }
}
