/*
 * Decides whether an exception means a cancelled operation. It looks for an exception type in the
 * exception itself, in its direct inner exception and, for aggregates, in every flattened inner
 * exception. A timeout found anywhere in that search overrides the cancelled verdict.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.NLog.Helpers
{
    public static class SkipExceptionsHelper
    {
        public static bool IgnoreAsCancelledOperation(Exception exception)
        {
            // TimeoutException is checked first, so an exception tree holding both a timeout and a
            // cancellation is not treated as cancelled.
            if (exception == null || ExceptionIs<TimeoutException>(exception))
            {
                return false;
            }

            return ExceptionIs<TaskCanceledException>(exception) || ExceptionIs<OperationCanceledException>(exception);
        }


        internal static bool ExceptionIs<T>(Exception exception) where T : Exception
        {
            // Only one level of InnerException is inspected here; deeper nesting is reached only
            // through the aggregate branch below.
            if (exception is T || exception.InnerException is T)
            {
                return true;
            }

            if (exception is AggregateException aggregatedException)
            {
                return aggregatedException.Flatten().InnerExceptions.Any(ExceptionIs<T>);
            }

            return false;
        }
    }
}
