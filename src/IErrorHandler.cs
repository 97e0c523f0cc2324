/*
 * A single callback that receives an exception to be handled.
 */
using System;

namespace SimFlightPath
{
    public interface IErrorHandler
    {
        void HandleError(Exception ex);
    }
}
