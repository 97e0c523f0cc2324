/*
 * Runs a task without the caller waiting for it and passes any exception to an optional handler.
 */
namespace SimFlightPath
{
    using System;
    using System.Threading.Tasks;

    public static class TaskExtensions
    {
        /// <summary>
        /// async void returns to the caller at the first await. With no handler, the exception is
        /// dropped.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task, IErrorHandler handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                handler?.HandleError(ex);
            }
        }
    }
}
